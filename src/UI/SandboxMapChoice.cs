namespace ValteBex.UI;

/// <summary>
/// One sandbox map offered in the map chooser: its display name and its res:// path.
/// </summary>
public sealed record SandboxMapChoice(string Name, string Path);
