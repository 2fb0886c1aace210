using Xunit;

namespace WebForge.Tests;

/// <summary>Tests that touch the static SettingsService run one at a time.</summary>
[CollectionDefinition("Settings")]
public sealed class SettingsCollection
{
}
