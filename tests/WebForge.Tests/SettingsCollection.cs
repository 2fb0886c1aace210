using Xunit;

namespace WebForge.Tests;

/// <summary>Tests touching the static SettingsService run one after another.</summary>
[CollectionDefinition("Settings")]
public class SettingsCollection {}
