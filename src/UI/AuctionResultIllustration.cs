/*
 * Draws a still picture for the end of an auction inside a Godot Control: a panelled room with a
 * floor, two light cones, a board showing the lot, an auctioneer at a rostrum, a gavel and an
 * outcome mark. SetResult stores the lot kind, the passed flag and the local-win flag, then queues
 * a redraw. _Draw reads those three fields on every paint, so SetResult is the only way the
 * picture changes. The passed flag dims the whole palette, swapping the wall, floor and brass
 * colours and lowering the alpha of the panels and light. Every figure is placed by fixed pixel
 * offsets from the horizontal centre, and by fractions of the height.
 */
using Godot;
using ValteBex.Auctions;

namespace ValteBex.UI;

/// <summary>
/// The final auction frame: a small brass spotlight, the lot behind it, and the
/// gavel that ends the sale.
/// </summary>
public partial class AuctionResultIllustration : Control
{
    /// <summary>
    /// Until SetResult runs, these hold their defaults: the zero value of the enum and false for
    /// both flags, so the unpassed palette is drawn.
    /// </summary>
    private AuctionLotKind _kind;
    private bool _passed;
    private bool _localCompanyWon;

    public AuctionResultIllustration()
    {
        // Width 0 leaves the width to the parent container, while 174 keeps the height above the
        // 100 px floor that _Draw requires.
        CustomMinimumSize = new Vector2(0, 174);
        // Ignore keeps this purely decorative control from taking mouse events meant for the
        // controls around it.
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public void SetResult(AuctionLotKind kind, bool passed, bool localCompanyWon)
    {
        _kind = kind;
        _passed = passed;
        _localCompanyWon = localCompanyWon;
        // Godot only calls _Draw when a redraw is requested, so without this call the previous
        // result would stay on screen.
        QueueRedraw();
    }

    public override void _Draw()
    {
        // Below 160 px wide or 100 px tall, nothing is drawn at all, not even the background.
        if (Size.X < 160 || Size.Y < 100)
            return;

        var rect = new Rect2(0, 0, Size.X, Size.Y);
        var wall = _passed ? new Color("#252A2D") : new Color("#173047");
        var floor = _passed ? new Color("#494641") : new Color("#514535");
        var brass = _passed ? new Color("#786F5A") : GameTheme.Brass;
        DrawRect(rect, wall);
        // The floor covers the bottom 28% of the height. At the minimum height of 174 it starts at
        // y = 125.28.
        DrawRect(new Rect2(0, Size.Y * 0.72f, Size.X, Size.Y * 0.28f), floor);

        // Restrained wall panels and a floor rail make ordinary and failed
        // auctions share the same room while signalling the scene's seriousness.
        var panel = new Color(brass, _passed ? 0.10f : 0.16f);
        // Panel lines are spaced 46 px apart, starting at x = 0 and stopping at the floor line. A
        // 300 px width gives lines at 0, 46, …, 276, which is seven lines.
        for (float x = 0; x < Size.X; x += 46)
            DrawLine(new Vector2(x, 0), new Vector2(x, Size.Y * 0.72f), panel, 1);
        DrawLine(new Vector2(0, Size.Y * 0.72f), new Vector2(Size.X, Size.Y * 0.72f),
            new Color(brass, 0.52f), 2);

        var center = Size.X * 0.5f;
        // The two cones start 115 px either side of centre at the top and lean inward to 80 px at
        // 74% of the height, just below the floor rail.
        DrawSpotlight(new Vector2(center - 115, 0), new Vector2(center - 80, Size.Y * 0.74f));
        DrawSpotlight(new Vector2(center + 115, 0), new Vector2(center + 80, Size.Y * 0.74f));
        // The board spans centre−145 to centre−23, and the rostrum spans centre−22 to centre+102,
        // so the two sit side by side with a 1 px gap. The outcome mark (at centre−111) sits under
        // the board, and the gavel (at centre+126) sits right of the rostrum.
        DrawLotBoard(new Vector2(center - 145, Size.Y * 0.19f), brass);
        DrawAuctioneer(new Vector2(center + 40, Size.Y * 0.21f), brass);
        DrawGavel(new Vector2(center + 126, Size.Y * 0.69f), brass);
        DrawOutcomeMark(new Vector2(center - 111, Size.Y * 0.69f), brass);
    }

    private void DrawSpotlight(Vector2 top, Vector2 bottom)
    {
        // The wash is nearly transparent, with alpha 0.055, or 0.025 when the lot passed, so the
        // overlapping cones only tint the room.
        var wash = new Color(0.95f, 0.82f, 0.54f, _passed ? 0.025f : 0.055f);
        // The corners run in order around a trapezoid that is 26 px wide at the top and 108 px
        // wide at the bottom.
        DrawColoredPolygon([
            top + new Vector2(-13, 0), top + new Vector2(13, 0),
            bottom + new Vector2(54, 0), bottom + new Vector2(-54, 0)
        ], wash);
    }

    private void DrawLotBoard(Vector2 position, Color brass)
    {
        var board = new Rect2(position, new Vector2(122, 86));
        // The shadow is offset by (4, 5) and drawn before the board, so only its right and lower
        // edges show.
        DrawRect(new Rect2(board.Position + new Vector2(4, 5), board.Size), new Color(0, 0, 0, 0.24f));
        DrawRect(board, new Color("#192126"));
        DrawRect(board, brass, filled: false, width: 2);
        DrawLine(board.Position + new Vector2(10, 17), board.Position + new Vector2(112, 17),
            new Color(brass, 0.6f));

        // The artwork is centred 8 px below the board's middle, which keeps it clear of the header
        // rule drawn 17 px from the top.
        var middle = board.GetCenter() + new Vector2(0, 8);
        switch (_kind)
        {
            case AuctionLotKind.Blueprint: DrawBlueprint(middle, brass); break;
            case AuctionLotKind.Cargo:
            // Haulage contracts reuse the cargo crates.
            case AuctionLotKind.HaulageContract: DrawCargo(middle, brass); break;
            case AuctionLotKind.GovernmentConcession: DrawConcessionSeal(middle, brass); break;
            case AuctionLotKind.Receivership: DrawRailwayEstate(middle, brass); break;
            // UsedTrain and any kind without its own case fall through to the train drawing.
            default: DrawTrain(middle, brass); break;
        }
    }

    private void DrawConcessionSeal(Vector2 centre, Color brass)
    {
        // The dark disc, outer brass ring and faint inner ring are drawn first. The two thick
        // lines below them hang as ribbons, and the last two lines form a tick across the face.
        DrawCircle(centre, 24, new Color("#26343A"));
        DrawCircle(centre, 24, brass, filled: false, width: 3);
        DrawCircle(centre, 17, new Color(brass, 0.35f), filled: false, width: 2);
        DrawLine(centre + new Vector2(-13, 22), centre + new Vector2(-21, 37), brass, 6);
        DrawLine(centre + new Vector2(13, 22), centre + new Vector2(21, 37), brass, 6);
        DrawLine(centre + new Vector2(-11, 0), centre + new Vector2(-3, 9), brass, 3);
        DrawLine(centre + new Vector2(-3, 9), centre + new Vector2(13, -9), brass, 3);
    }

    private void DrawBlueprint(Vector2 centre, Color brass)
    {
        var sheet = new Rect2(centre - new Vector2(35, 23), new Vector2(70, 47));
        DrawRect(sheet, new Color("#24465C"));
        DrawRect(sheet, brass, filled: false, width: 2);
        DrawLine(centre + new Vector2(-27, 11), centre + new Vector2(26, 11), new Color("#70BDE2"), 2);
        DrawCircle(centre + new Vector2(-21, 11), 5, new Color("#70BDE2"), filled: false, width: 2);
        DrawCircle(centre + new Vector2(21, 11), 5, new Color("#70BDE2"), filled: false, width: 2);
        DrawLine(centre + new Vector2(-25, -10), centre + new Vector2(24, -10),
            new Color(brass, 0.65f));
        DrawLine(centre + new Vector2(-25, -3), centre + new Vector2(9, -3),
            new Color(brass, 0.65f));
    }

    private void DrawCargo(Vector2 centre, Color brass)
    {
        // Each crate is 28×27. Two crates form the bottom row, and the third sits centred on top
        // of them, overlapping them by 1 px.
        foreach (var offset in new[] { new Vector2(-29, -1), new Vector2(1, -1), new Vector2(-14, -27) })
        {
            var box = new Rect2(centre + offset, new Vector2(28, 27));
            DrawRect(box, new Color("#8C5B37"));
            DrawRect(box, brass, filled: false, width: 2);
            // This diagonal and the next one form an X across each crate face.
            DrawLine(box.Position, box.End, new Color(brass, 0.58f));
            DrawLine(new Vector2(box.End.X, box.Position.Y),
                new Vector2(box.Position.X, box.End.Y), new Color(brass, 0.58f));
        }
    }

    private void DrawRailwayEstate(Vector2 centre, Color brass)
    {
        DrawRect(new Rect2(centre - new Vector2(34, 15), new Vector2(68, 35)), new Color("#794B35"));
        // The five points trace a double-peaked roof above the 68×35 building, and the narrow
        // rectangle after it is a chimney.
        DrawPolyline(new[]
        {
            centre + new Vector2(-39, -15), centre + new Vector2(-20, -32),
            centre + new Vector2(0, -15), centre + new Vector2(20, -32),
            centre + new Vector2(39, -15)
        }, brass, 3);
        DrawRect(new Rect2(centre + new Vector2(15, -43), new Vector2(9, 28)), new Color("#59433A"));
        DrawLine(centre + new Vector2(-45, 27), centre + new Vector2(45, 27), brass, 2);
    }

    private void DrawTrain(Vector2 centre, Color brass)
    {
        // Only UsedTrain gets the grey body. Any other kind that reaches the default case is drawn
        // in blue.
        var bodyColour = _kind == AuctionLotKind.UsedTrain
            ? new Color("#657077")
            : new Color("#2D8EA5");
        DrawRect(new Rect2(centre - new Vector2(39, 17), new Vector2(62, 30)), bodyColour);
        DrawRect(new Rect2(centre + new Vector2(11, -29), new Vector2(25, 42)), bodyColour);
        DrawRect(new Rect2(centre + new Vector2(17, -23), new Vector2(13, 10)), new Color("#11191D"));
        DrawRect(new Rect2(centre - new Vector2(31, 27), new Vector2(18, 10)), brass);
        DrawLine(centre + new Vector2(-42, 18), centre + new Vector2(41, 18), brass, 2);

        foreach (var wheel in new[] { centre + new Vector2(-25, 18), centre + new Vector2(22, 18) })
        {
            DrawCircle(wheel, 7, new Color("#13191C"));
            DrawCircle(wheel, 3, brass);
        }
    }

    private void DrawAuctioneer(Vector2 position, Color brass)
    {
        DrawCircle(position + new Vector2(0, 12), 12, new Color("#C9AA86"));
        DrawColoredPolygon([
            position + new Vector2(-24, 69), position + new Vector2(-17, 28),
            position + new Vector2(17, 28), position + new Vector2(25, 69)
        ], new Color("#252B2F"));
        DrawLine(position + new Vector2(0, 30), position + new Vector2(0, 54), brass, 2);

        var rostrum = new Rect2(position + new Vector2(-62, 58), new Vector2(124, 56));
        DrawRect(new Rect2(rostrum.Position + new Vector2(4, 5), rostrum.Size),
            new Color(0, 0, 0, 0.28f));
        DrawRect(rostrum, new Color("#7A4C31"));
        DrawRect(rostrum, new Color("#3B2C25"), filled: false, width: 2);
        DrawLine(rostrum.Position + new Vector2(5, 7), new Vector2(rostrum.End.X - 5, rostrum.Position.Y + 7),
            brass, 3);
        DrawCircle(rostrum.GetCenter() + new Vector2(0, 8), 12, new Color("#31251F"));
        DrawCircle(rostrum.GetCenter() + new Vector2(0, 8), 9, brass, filled: false, width: 2);
    }

    private void DrawGavel(Vector2 centre, Color brass)
    {
        // Everything after this point and before the reset is drawn in local coordinates, rotated
        // by −0.58 radians about the gavel centre. The head and handle are therefore written
        // around the origin.
        DrawSetTransform(centre, -0.58f, Vector2.One);
        DrawLine(new Vector2(-3, 2), new Vector2(42, 2), new Color("#6E432D"), 8, antialiased: true);
        DrawRect(new Rect2(-18, -10, 27, 23), new Color("#8D5937"));
        DrawRect(new Rect2(-23, -13, 8, 29), brass);
        DrawRect(new Rect2(7, -13, 8, 29), brass);
        // The transform must be reset here. Otherwise the base block below, and the outcome mark
        // drawn afterwards, would also be shifted and rotated.
        DrawSetTransform(Vector2.Zero, 0, Vector2.One);
        DrawLine(centre + new Vector2(-22, 22), centre + new Vector2(31, 22),
            new Color("#2C211C"), 8, antialiased: true);
        DrawLine(centre + new Vector2(-20, 19), centre + new Vector2(29, 19), brass, 2, antialiased: true);
    }

    private void DrawOutcomeMark(Vector2 centre, Color brass)
    {
        // A passed lot always shows the red cross, whatever the local-win flag says.
        if (_passed)
        {
            var mark = new Color("#B85952");
            DrawCircle(centre, 19, new Color(mark, 0.12f));
            DrawCircle(centre, 19, mark, filled: false, width: 3);
            DrawLine(centre + new Vector2(-8, -8), centre + new Vector2(8, 8), mark, 4, antialiased: true);
            DrawLine(centre + new Vector2(8, -8), centre + new Vector2(-8, 8), mark, 4, antialiased: true);
            return;
        }

        // The success colour appears only when the sale went through and the local company won.
        // Any other sale shows the tick in brass.
        var accent = _localCompanyWon ? GameTheme.Success : brass;
        DrawCircle(centre, 21, new Color(accent, 0.13f));
        DrawCircle(centre, 21, accent, filled: false, width: 3);
        DrawLine(centre + new Vector2(-9, 0), centre + new Vector2(-2, 8), accent, 4, antialiased: true);
        DrawLine(centre + new Vector2(-2, 8), centre + new Vector2(11, -9), accent, 4, antialiased: true);
    }
}
