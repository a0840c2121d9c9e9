namespace ValteBex.UI;

/// <summary>How the main window is shown; stored as its number in user://settings.cfg.</summary>
public enum MainWindowMode
{
    Windowed,
    Borderless,
    Fullscreen
}
