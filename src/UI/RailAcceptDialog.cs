/*
 * Wraps an accept dialog in a DialogPresentation, built once the node is ready and refreshed every
 * frame.
 */
using Godot;

namespace ValteBex.UI;

public partial class RailAcceptDialog : AcceptDialog
{
    private DialogPresentation _presentation;

    /// <summary>
    /// Valid only after _Ready has run.
    /// </summary>
    public RichTextLabel MessageBody => _presentation.Body;

    public override void _Ready()
    {
        _presentation = new DialogPresentation(this);
    }

    public override void _Process(double delta)
    {
        _presentation?.Refresh();
    }
}
