using System.Windows.Media;

namespace WebForge.Models;

/// <summary>A recent file or folder on the start page.</summary>
public sealed record RecentItem(string Path, string Name, string Folder, string Badge, Brush BadgeBrush);
