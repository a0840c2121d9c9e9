/*
 * Gives a confirmation dialog the same per-frame DialogPresentation refresh, created in _Ready
 * from this dialog.
 */
using Godot;

namespace ValteBex.UI;

public partial class RailConfirmationDialog : ConfirmationDialog
{
    private DialogPresentation _presentation;

    public RichTextLabel MessageBody => _presentation.Body;

    public override void _Ready()
    {
        _presentation = new DialogPresentation(this);
    }

    public override void _Process(double delta)
    {
        // Skips refreshing until _Ready has built the presentation.
        _presentation?.Refresh();
    }
}
