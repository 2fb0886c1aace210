using Xunit;

namespace WebForge.Tests;

/// <summary>Tests that touch the static SettingsService.Current run one at a time.</summary>
[CollectionDefinition("Settings")]
public class SettingsCollection
{
}
