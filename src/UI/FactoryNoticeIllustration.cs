/*
 * Draws a fixed factory scene whose palette and corner mark depend on one stored notice kind.
 * SetKind stores the kind and queues a redraw, and Godot then calls _Draw, which rebuilds the
 * whole picture from the current Size and that kind. For Funded, _Draw also calls
 * DrawApprovedStamp, which rotates the canvas for a localized stamp and then resets the transform.
 */
using Godot;
using ValteBex.Economy;
using ValteBex.Localization;

namespace ValteBex.UI;

/// <summary>
/// Godot-drawn illustration for factory investment notices.
/// It draws only neutral artwork whose colours and marks follow the notice kind;
/// the notice itself supplies the facts, choices and outcome.
/// </summary>
public partial class FactoryNoticeIllustration : Control
{
    FactoryInvestmentNoticeKind _kind = FactoryInvestmentNoticeKind.Proposal;

    public FactoryNoticeIllustration()
    {
        // A zero minimum width leaves the width to the parent container, while the height never
        // drops below 128 pixels.
        CustomMinimumSize = new Vector2(0, 128);
        // Ignore lets mouse events pass through to the controls underneath.
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public void SetKind(FactoryInvestmentNoticeKind kind)
    {
        _kind = kind;
        QueueRedraw();
    }

    public override void _Draw()
    {
        var size = Size;
        // If either side is under 10 pixels, nothing is drawn, not even the background.
        if (size.X < 10 || size.Y < 10) return;
        // Only Failed sets clerk and only Proposal sets request, so the other kinds share the
        // third paper colour and the non-failed accent.
        bool clerk = _kind == FactoryInvestmentNoticeKind.Failed;
        bool request = _kind == FactoryInvestmentNoticeKind.Proposal;
        var paper = request ? new Color("#173047") : clerk ? new Color("#26292D") : new Color("#273D43");
        var accent = clerk ? new Color("#4B4B47") : new Color("#526548");
        DrawRect(new Rect2(Vector2.Zero, size), paper);
        DrawRect(new Rect2(0, size.Y * .72f, size.X, size.Y * .28f), accent);
        if (request)
        {
            var grid = new Color(.34f, .67f, .83f, .16f);
            for (float x = 0; x < size.X; x += 24) DrawLine(new Vector2(x, 0), new Vector2(x, size.Y), grid);
            for (float y = 0; y < size.Y; y += 18) DrawLine(new Vector2(0, y), new Vector2(size.X, y), grid);
        }
        // Horizontal positions are fixed pixel offsets from the centre and only vertical positions
        // scale with height, so the marks at cx - 150 and beyond extend past the edges of narrow
        // controls.
        float cx = size.X * .5f;
        var factory = clerk ? new Color("#66645F") : new Color("#A8673E");
        var detail = request ? new Color("#70BDE2") : new Color("#211F1D");
        // At a height of 128, the body runs from y 55.04 to 100.04 and so overlaps the accent
        // band, which starts at 92.16.
        DrawRect(new Rect2(cx - 126, size.Y * .43f, 252, 45), factory);
        Vector2[] roof = {
            new(cx - 132, size.Y * .43f), new(cx - 96, size.Y * .25f),
            new(cx - 58, size.Y * .43f), new(cx - 18, size.Y * .25f),
            new(cx + 22, size.Y * .43f), new(cx + 62, size.Y * .25f),
            new(cx + 103, size.Y * .43f), new(cx + 132, size.Y * .43f)
        };
        DrawPolyline(roof, detail, 5, true);
        for (int i = 0; i < 4; i++)
        {
            // The windows start at cx - 94, cx - 36, cx + 22 and cx + 80, and each is 28 wide.
            float x = cx - 94 + i * 58;
            DrawRect(new Rect2(x, size.Y * .52f, 28, 20), clerk ? new Color("#343536") : new Color("#E7B85D"));
        }
        DrawRect(new Rect2(cx + 105, size.Y * .13f, 15, size.Y * .31f), clerk ? new Color("#535353") : new Color("#765047"));
        DrawRect(new Rect2(cx + 100, size.Y * .11f, 25, 7), detail);
        if (!clerk)
            for (int i = 0; i < 4; i++)
            {
                // Each puff moves 8 right and 8 up, its radius grows from 10 to 16 and its alpha
                // falls from .28 to .16.
                var pos = new Vector2(cx + 108 + i * 8, size.Y * .08f - i * 8);
                DrawCircle(pos, 10 + i * 2, new Color(.82f, .83f, .79f, .28f - i * .04f));
            }
        // Proposal matches none of these branches, so it gets no mark.
        if (_kind == FactoryInvestmentNoticeKind.Funded)
            DrawApprovedStamp(new Vector2(cx - 150, size.Y * .48f));
        else if (_kind is FactoryInvestmentNoticeKind.Opened or FactoryInvestmentNoticeKind.Upgraded)
        {
            DrawCircle(new Vector2(cx - 150, size.Y * .34f), 18, new Color("#6FCB78"));
            DrawLine(new Vector2(cx - 158, size.Y * .34f), new Vector2(cx - 151, size.Y * .42f), Colors.White, 4);
            DrawLine(new Vector2(cx - 151, size.Y * .42f), new Vector2(cx - 139, size.Y * .27f), Colors.White, 4);
        }
        else if (clerk)
        {
            DrawLine(new Vector2(cx - 154, size.Y * .24f), new Vector2(cx - 126, size.Y * .48f), new Color("#D35F58"), 6);
            DrawLine(new Vector2(cx - 126, size.Y * .24f), new Vector2(cx - 154, size.Y * .48f), new Color("#D35F58"), 6);
        }
    }

    void DrawApprovedStamp(Vector2 centre)
    {
        var stamp = new Color("#C83E3E");
        var stampRect = new Rect2(-71, -19, 142, 38);
        string label = GameLocalization.Text("FACTORY_NOTICE_APPROVED_STAMP");
        // The stamp rectangle is centred on the origin, so moving the origin to centre and
        // rotating by -0.12 radians draws it tilted around that point.
        DrawSetTransform(centre, -.12f, Vector2.One);
        DrawRect(stampRect, new Color(stamp, .1f));
        DrawRect(stampRect, stamp, false, 3);
        DrawRect(stampRect.Grow(-4), stamp, false, 1.5f);
        // The text is centred across the stamp's 142-pixel width at font size 21, with its
        // baseline 7 pixels below the centre.
        DrawString(ThemeDB.FallbackFont, new Vector2(stampRect.Position.X, 7), label,
            HorizontalAlignment.Center, 142, 21, stamp);
        // The identity transform is restored so that later drawing is not shifted or rotated.
        DrawSetTransform(Vector2.Zero, 0, Vector2.One);
    }
}
