namespace ValteBex.UI;

/// <summary>
/// The input the player last used, so tutorial steps name the matching controls. MouseAndKeyboard is
/// 0 and the default.
/// </summary>
public enum TutorialInputMode
{
    MouseAndKeyboard,
    Controller,
    MacTrackpad
}
