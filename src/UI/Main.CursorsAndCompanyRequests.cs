/*
 * Builds the 32×32 RGBA cursor textures for the track, tunnel, bridge, warehouse and station tools
 * by stacking filled polygons, rectangles and thick lines, and handles the company, share and loan
 * requests raised by the UI. Each share-issue and loan handler first records a snapshot of the
 * relevant cash, balances and unit counts in a pending field, then applies a game command. Its
 * TryShow method then compares the new state with that snapshot and opens the celebration panel
 * only when the expected change really happened. The pending field is cleared once shown, when its
 * subject has disappeared, or when the command throws InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using ValteBex.Commands;
using ValteBex.Core;
using ValteBex.Economy;
using ValteBex.Map;
using ValteBex.Scenarios;

namespace ValteBex.UI;

public partial class Main : Godot.Control
{
    /// <summary>
    /// Draws a near-black arrow and then a smaller white arrow inset inside it, so a dark border
    /// stays around the white. Five ties and two rails are drawn on the right-hand side of the
    /// image.
    /// </summary>
    private static Godot.ImageTexture CreateTrackLayingCursor()
    {
        using Image image = Image.CreateEmpty(32, 32, false, Image.Format.Rgba8);
        // Starting from fully transparent pixels means only the shapes drawn below are visible in
        // the cursor.
        image.Fill(Colors.Transparent);

        FillCursorPolygon(image, [new Godot.Vector2I(2, 1), new Godot.Vector2I(2, 22), new Godot.Vector2I(7, 17), new Godot.Vector2I(12, 28), new Godot.Vector2I(17, 25), new Godot.Vector2I(12, 15), new Godot.Vector2I(21, 15)], new Godot.Color("#07090A"));
        FillCursorPolygon(image, [new Godot.Vector2I(4, 5), new Godot.Vector2I(4, 18), new Godot.Vector2I(7, 14), new Godot.Vector2I(13, 24), new Godot.Vector2I(14, 23), new Godot.Vector2I(9, 13), new Godot.Vector2I(17, 13)], Godot.Colors.White);

        // Runs for y = 5, 10, 15, 20 and 25, giving five ties; the next value, 30, fails the test.
        // Each tie is a dark band covering rows y-1..y+1 and columns 21..31, with a one-pixel
        // bright brass line through its middle row.
        for (int y = 5; y <= 27; y += 5)
        {
            image.FillRect(new Godot.Rect2I(21, y - 1, 11, 3), new Godot.Color("#111417"));
            image.FillRect(new Godot.Rect2I(22, y, 10, 1), GameTheme.BrassBright);
        }

        // The rails are drawn after the ties so they cross over them. Each rail is a dark strip
        // spanning rows 3..29 with a narrower brass core inset one pixel, at columns 23..26 and
        // 29..31.
        image.FillRect(new Godot.Rect2I(23, 3, 4, 27), new Godot.Color("#111417"));
        image.FillRect(new Godot.Rect2I(29, 3, 3, 27), new Godot.Color("#111417"));
        image.FillRect(new Godot.Rect2I(24, 3, 2, 27), GameTheme.Brass);
        image.FillRect(new Godot.Rect2I(30, 3, 1, 27), GameTheme.Brass);
        return Godot.ImageTexture.CreateFromImage(image);
    }

    /// <summary>
    /// Shares its arrow with the bridge cursor through DrawConstructionCursorPointer. Three nested
    /// arch polygons follow, each inset from the last: the outline, then the tan fill, then the
    /// dark opening. What shows of each earlier layer is a border around the next.
    /// </summary>
    private static Godot.ImageTexture CreateTunnelConstructionCursor()
    {
        using Image image = Image.CreateEmpty(32, 32, false, Image.Format.Rgba8);
        image.Fill(Colors.Transparent);
        DrawConstructionCursorPointer(image);

        Godot.Color outline = new Godot.Color("#080A0B");
        Godot.Color tunnelGray = new Godot.Color("#9B8564");
        FillCursorPolygon(image, [new Godot.Vector2I(15, 31), new Godot.Vector2I(15, 21), new Godot.Vector2I(17, 15), new Godot.Vector2I(21, 11), new Godot.Vector2I(26, 11), new Godot.Vector2I(30, 15), new Godot.Vector2I(31, 21), new Godot.Vector2I(31, 31)], outline);
        FillCursorPolygon(image, [new Godot.Vector2I(17, 30), new Godot.Vector2I(17, 21), new Godot.Vector2I(19, 16), new Godot.Vector2I(22, 13), new Godot.Vector2I(25, 13), new Godot.Vector2I(29, 17), new Godot.Vector2I(30, 21), new Godot.Vector2I(30, 30)], tunnelGray);
        FillCursorPolygon(image, [new Godot.Vector2I(20, 30), new Godot.Vector2I(20, 22), new Godot.Vector2I(21, 18), new Godot.Vector2I(23, 16), new Godot.Vector2I(25, 16), new Godot.Vector2I(28, 19), new Godot.Vector2I(29, 22), new Godot.Vector2I(29, 30)], new Godot.Color("#15191B"));
        // Two short bright uprights stand at columns 22..23 and 27..28 in the bottom rows. The
        // dark bar drawn next across rows 29..30 cuts over both of them.
        image.FillRect(new Godot.Rect2I(22, 27, 2, 5), GameTheme.BrassBright);
        image.FillRect(new Godot.Rect2I(27, 27, 2, 5), GameTheme.BrassBright);
        image.FillRect(new Godot.Rect2I(19, 29, 12, 2), outline);
        return Godot.ImageTexture.CreateFromImage(image);
    }

    /// <summary>
    /// Every bridge stroke is drawn twice: a wider dark version first and the brass version over
    /// it. The deck is a 4-row dark bar with a 2-row brass core, and each tower is 4 columns of
    /// dark around 2 of brass. The diagonals use DrawCursorLine at width 3 and then width 1.
    /// </summary>
    private static Godot.ImageTexture CreateMajorBridgeConstructionCursor()
    {
        using Image image = Image.CreateEmpty(32, 32, false, Image.Format.Rgba8);
        image.Fill(Colors.Transparent);
        DrawConstructionCursorPointer(image);

        Godot.Color outline = new Godot.Color("#080A0B");
        Godot.Color bridgeBrass = GameTheme.BrassBright;
        image.FillRect(new Godot.Rect2I(16, 21, 16, 4), outline);
        image.FillRect(new Godot.Rect2I(16, 22, 16, 2), bridgeBrass);
        image.FillRect(new Godot.Rect2I(18, 11, 4, 16), outline);
        image.FillRect(new Godot.Rect2I(19, 12, 2, 14), bridgeBrass);
        image.FillRect(new Godot.Rect2I(28, 11, 4, 16), outline);
        image.FillRect(new Godot.Rect2I(29, 12, 2, 14), bridgeBrass);
        DrawCursorLine(image, new Godot.Vector2I(20, 13), new Godot.Vector2I(29, 22), outline, 3);
        DrawCursorLine(image, new Godot.Vector2I(20, 13), new Godot.Vector2I(16, 22), outline, 3);
        DrawCursorLine(image, new Godot.Vector2I(30, 13), new Godot.Vector2I(22, 22), outline, 3);
        DrawCursorLine(image, new Godot.Vector2I(20, 13), new Godot.Vector2I(29, 22), bridgeBrass);
        DrawCursorLine(image, new Godot.Vector2I(20, 13), new Godot.Vector2I(16, 22), bridgeBrass);
        DrawCursorLine(image, new Godot.Vector2I(30, 13), new Godot.Vector2I(22, 22), bridgeBrass);
        // The two blue bands sit below the deck and towers and are drawn last, after all brass
        // strokes.
        image.FillRect(new Godot.Rect2I(16, 27, 16, 2), new Godot.Color("#2C7A99"));
        image.FillRect(new Godot.Rect2I(19, 30, 13, 1), new Godot.Color("#66B6D1"));
        return Godot.ImageTexture.CreateFromImage(image);
    }

    /// <summary>
    /// Uses the same two arrow polygons as the track cursor, except that the outline's last vertex
    /// is (19,15) instead of (21,15). This leaves the right side of the image free for the tool
    /// picture. The warehouse and station cursors repeat these same two polygons inline.
    /// </summary>
    private static void DrawConstructionCursorPointer(Image image)
    {
        FillCursorPolygon(image, [new Godot.Vector2I(2, 1), new Godot.Vector2I(2, 22), new Godot.Vector2I(7, 17), new Godot.Vector2I(12, 28), new Godot.Vector2I(17, 25), new Godot.Vector2I(12, 15), new Godot.Vector2I(19, 15)], new Godot.Color("#07090A"));
        FillCursorPolygon(image, [new Godot.Vector2I(4, 5), new Godot.Vector2I(4, 18), new Godot.Vector2I(7, 14), new Godot.Vector2I(13, 24), new Godot.Vector2I(14, 23), new Godot.Vector2I(9, 13), new Godot.Vector2I(17, 13)], Godot.Colors.White);
    }

    /// <summary>
    /// Samples steps + 1 evenly spaced points between the endpoints and rounds each one to a pixel.
    /// At every point it stamps a width×width square whose top-left corner is half = width/2 pixels
    /// up and left of the point. For example, (20,13) to (29,22) has delta (9,9), so steps = 9 and
    /// the points are (20,13), (21,14) … (29,22). At width 3, half = 1, so each square covers the
    /// point ±1.
    /// </summary>
    private static void DrawCursorLine(Image image, Godot.Vector2I from, Godot.Vector2I to, Godot.Color color, int width = 1)
    {
        Godot.Vector2I delta = to - from;
        // The step count is the larger axis distance, so consecutive samples move at most one
        // pixel on either axis and the line has no gaps.
        int steps = Math.Max(Math.Abs(delta.X), Math.Abs(delta.Y));
        for (int step = 0; step <= steps; step++)
        {
            // When from equals to, steps is 0; using amount 0 avoids a division by zero and stamps
            // a single square at from.
            float amount = steps == 0 ? 0 : step / (float)steps;
            Godot.Vector2I point = new(
                Godot.Mathf.RoundToInt(Godot.Mathf.Lerp(from.X, to.X, amount)),
                Godot.Mathf.RoundToInt(Godot.Mathf.Lerp(from.Y, to.Y, amount)));
            int half = width / 2;
            // The origin is clamped at 0, and the size is trimmed so the square ends at the
            // image's right and bottom edges.
            image.FillRect(new Godot.Rect2I(
                Math.Max(0, point.X - half),
                Math.Max(0, point.Y - half),
                Math.Min(width, image.GetWidth() - Math.Max(0, point.X - half)),
                Math.Min(width, image.GetHeight() - Math.Max(0, point.Y - half))), color);
        }
    }

    /// <summary>
    /// After the shared arrow, draws a dark roof outline and a bright brass roof inset inside it. A
    /// dark body block spans columns 16..31 and rows 17..30, with a lighter fill, a dark door and
    /// two small accent bars drawn over it in that order.
    /// </summary>
    private static Godot.ImageTexture CreateWarehouseConstructionCursor()
    {
        using Image image = Image.CreateEmpty(32, 32, false, Image.Format.Rgba8);
        image.Fill(Colors.Transparent);
        FillCursorPolygon(image, [new Godot.Vector2I(2, 1), new Godot.Vector2I(2, 22), new Godot.Vector2I(7, 17), new Godot.Vector2I(12, 28), new Godot.Vector2I(17, 25), new Godot.Vector2I(12, 15), new Godot.Vector2I(19, 15)], new Godot.Color("#07090A"));
        FillCursorPolygon(image, [new Godot.Vector2I(4, 5), new Godot.Vector2I(4, 18), new Godot.Vector2I(7, 14), new Godot.Vector2I(13, 24), new Godot.Vector2I(14, 23), new Godot.Vector2I(9, 13), new Godot.Vector2I(17, 13)], Godot.Colors.White);

        Godot.Color outline = new Godot.Color("#111417");
        FillCursorPolygon(image, [new Godot.Vector2I(16, 15), new Godot.Vector2I(24, 9), new Godot.Vector2I(31, 15), new Godot.Vector2I(31, 18), new Godot.Vector2I(16, 18)], outline);
        FillCursorPolygon(image, [new Godot.Vector2I(18, 15), new Godot.Vector2I(24, 11), new Godot.Vector2I(30, 15), new Godot.Vector2I(30, 16), new Godot.Vector2I(18, 16)], GameTheme.BrassBright);
        image.FillRect(new Godot.Rect2I(16, 17, 16, 14), outline);
        image.FillRect(new Godot.Rect2I(18, 18, 12, 11), new Godot.Color("#B88A38"));
        image.FillRect(new Godot.Rect2I(21, 21, 7, 8), new Godot.Color("#30383B"));
        image.FillRect(new Godot.Rect2I(22, 22, 5, 2), new Godot.Color("#D9B85E"));
        image.FillRect(new Godot.Rect2I(22, 26, 5, 1), new Godot.Color("#171B1D"));
        return Godot.ImageTexture.CreateFromImage(image);
    }

    /// <summary>
    /// After the shared arrow, draws a roofed building like the warehouse cursor but with a pale
    /// wall and a dark window. Below it sit a platform band at rows 27..30, drawn dark first and
    /// then overlaid with a brown strip and a brass edge.
    /// </summary>
    private static Godot.ImageTexture CreateStationConstructionCursor()
    {
        using Image image = Image.CreateEmpty(32, 32, false, Image.Format.Rgba8);
        image.Fill(Colors.Transparent);
        FillCursorPolygon(image, [new Godot.Vector2I(2, 1), new Godot.Vector2I(2, 22), new Godot.Vector2I(7, 17), new Godot.Vector2I(12, 28), new Godot.Vector2I(17, 25), new Godot.Vector2I(12, 15), new Godot.Vector2I(19, 15)], new Godot.Color("#07090A"));
        FillCursorPolygon(image, [new Godot.Vector2I(4, 5), new Godot.Vector2I(4, 18), new Godot.Vector2I(7, 14), new Godot.Vector2I(13, 24), new Godot.Vector2I(14, 23), new Godot.Vector2I(9, 13), new Godot.Vector2I(17, 13)], Godot.Colors.White);

        Godot.Color outline = new Godot.Color("#111417");
        FillCursorPolygon(image, [new Godot.Vector2I(16, 16), new Godot.Vector2I(23, 10), new Godot.Vector2I(31, 16), new Godot.Vector2I(31, 19), new Godot.Vector2I(16, 19)], outline);
        FillCursorPolygon(image, [new Godot.Vector2I(18, 16), new Godot.Vector2I(23, 12), new Godot.Vector2I(29, 16), new Godot.Vector2I(29, 17), new Godot.Vector2I(18, 17)], GameTheme.BrassBright);
        image.FillRect(new Godot.Rect2I(17, 18, 13, 10), outline);
        image.FillRect(new Godot.Rect2I(19, 19, 9, 7), new Godot.Color("#E5D5A8"));
        image.FillRect(new Godot.Rect2I(21, 21, 4, 5), new Godot.Color("#34434A"));
        image.FillRect(new Godot.Rect2I(15, 27, 17, 4), outline);
        image.FillRect(new Godot.Rect2I(16, 27, 16, 2), new Godot.Color("#A76F3D"));
        image.FillRect(new Godot.Rect2I(17, 29, 15, 1), GameTheme.Brass);
        return Godot.ImageTexture.CreateFromImage(image);
    }

    /// <summary>
    /// Fills a polygon with the even-odd rule. For each integer pixel inside the points' bounding
    /// box, a ray is cast from the pixel towards +X and the polygon edges it crosses are counted;
    /// an odd count means the pixel is inside. Pixels are tested at their integer coordinates, not
    /// their centres. An empty point list makes Min throw. Every caller passes points within 0..31,
    /// so each SetPixel stays inside the 32×32 image.
    /// </summary>
    private static void FillCursorPolygon(Image image, IReadOnlyList<Godot.Vector2I> points, Godot.Color color)
    {
        int minX = points.Min(point => point.X);
        int maxX = points.Max(point => point.X);
        int minY = points.Min(point => point.Y);
        int maxY = points.Max(point => point.Y);
        for (int y = minY; y <= maxY; y++)
        {
            for (int x = minX; x <= maxX; x++)
            {
                bool inside = false;
                // previousIndex starts at the last point, so the first edge checked is the closing
                // edge from the last vertex back to the first. After that, each edge runs from the
                // previous vertex to the current one.
                for (int index = 0, previousIndex = points.Count - 1; index < points.Count; previousIndex = index++)
                {
                    Godot.Vector2I point = points[index];
                    Godot.Vector2I previous = points[previousIndex];
                    // The half-open test (point.Y > y) counts a vertex lying exactly on row y for
                    // only one of its two edges, so it never toggles twice. Horizontal edges fail
                    // it entirely. The test passes only when the two Y values differ, so the
                    // division is never by zero. The right-hand side is the X where the edge meets
                    // row y; the pixel counts a crossing only if it lies left of that X.
                    if ((point.Y > y) != (previous.Y > y) && x < (float)(previous.X - point.X) * (y - point.Y) / (previous.Y - point.Y) + point.X)
                    {
                        inside = !inside;
                    }
                }

                if (inside)
                {
                    image.SetPixel(x, y, color);
                }
            }
        }
    }
    /// <summary>
    /// Counts an edge if the company appears as its owner, its building company or its queued
    /// company.
    /// </summary>
    private bool CompanyHasTrackNetwork(Guid companyId) { return _simulation.State.World.Edges.Any(edge => edge.OwnerCompanyId == companyId || edge.BuildingCompanyId == companyId || edge.QueuedCompanyId == companyId); }
    /// <summary>
    /// Guid.Parse throws on text that is not a GUID, whereas the takeover handler below uses
    /// TryParse. An unknown id returns before anything is selected. The scenario signal carries the
    /// id in "N" format, which is 32 hex digits without hyphens. Tutorial progress is recomputed
    /// after that signal and before the presentation is redrawn.
    /// </summary>
    private void OnCompanyInfoRequested(string companyIdText)
    {
        Guid companyId = Guid.Parse(companyIdText);
        Company? company = _simulation.State.Companies.FirstOrDefault(c => c.Id == companyId);
        if (company is null)
        {
            return;
        }

        SelectCompany(companyId);
        ScenarioScriptRuntime.Signal(_simulation.State, "company.inspected", companyId.ToString("N"));
        OpenCompanyOverview(company);
        _simulation.RefreshTutorialProgress();
        RefreshTutorialPresentation();
    }

    /// <summary>
    /// Text that does not parse as a GUID is ignored, with no message shown.
    /// </summary>
    private void OnCompanyTakeoverWarningAcknowledged(string companyIdText)
    {
        if (Guid.TryParse(companyIdText, out Guid companyId))
        {
            OnTakeoverWarningAcknowledged(companyId);
        }
    }

    /// <summary>
    /// Sends the acknowledgement to the scenario script and then refreshes tutorial progress and
    /// presentation in the same order as the company-info handler.
    /// </summary>
    private void OnTakeoverWarningAcknowledged(Guid companyId)
    {
        ScenarioScriptRuntime.Signal(_simulation.State, "warning.acknowledged", companyId.ToString("N"));
        _simulation.RefreshTutorialProgress();
        RefreshTutorialPresentation();
    }

    /// <summary>
    /// Unlike the company-info handler, there is no check that the company exists. Guid.Parse
    /// throws on malformed text.
    /// </summary>
    private void OnCompanyTrainsRequested(string companyIdText)
    {
        Guid companyId = Guid.Parse(companyIdText);
        SelectCompany(companyId);
        RefreshCompanies();
        RefreshSelectedCompanyServices();
        OpenTrainOverview(companyId);
        RefreshTutorialPresentation();
    }

    /// <summary>
    /// Floating a company is a treasury issue of 10 units.
    /// </summary>
    private void OnCompanyFloatRequested(System.Guid companyId) => OnCompanyTreasuryIssueRequested(companyId, 10);

    /// <summary>
    /// First throws if no company has the id; this happens outside the try, so it is not caught.
    /// The snapshot is taken before the command so TryShowPendingCapitalCelebration can compare
    /// against it afterwards. The success message uses "unit" only when units is 1.
    /// </summary>
    private void OnCompanyTreasuryIssueRequested(System.Guid companyId, int units)
    {
        Company company = _simulation.State.Companies.First(c => c.Id == companyId);
        if (!HumanPlayerIsPresident(company))
        {
            AddGameMessage("Only " + company.Name + "'s president can issue shares.");
            return;
        }

        Player? player = GetHumanPlayer();
        // Even when the president check passes, a missing human player ends the request without
        // any message.
        if (player is null) return;
        try
        {
            _pendingCapitalCelebration = CaptureCapitalCelebration(CapitalCelebrationKind.TreasuryIssue, company, player, units);
            ApplyGameCommand(new FloatCompanyCommand(companyId, units));
            TryShowPendingCapitalCelebration();
            AddGameMessage($"{company.Name} issued {units} treasury share {(units == 1 ? "unit" : "units")} for direct subscription.");
        }
        catch (InvalidOperationException ex)
        {
            _pendingCapitalCelebration = null;
            AddGameMessage("Could not issue shares in " + company.Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// The president check is done inline here by comparing the human player's id with PresidentId.
    /// A missing human player gets the same refusal message. On success the whole UI is refreshed
    /// instead of posting a message.
    /// </summary>
    private void OnCompanyMarketIssueRequested(System.Guid companyId, int units)
    {
        Company company = _simulation.State.Companies.First(c => c.Id == companyId);
        Player? player = GetHumanPlayer();
        if (player is null || player.Id != company.PresidentId)
        {
            AddGameMessage("Only " + company.Name + "'s president can sell shares to the market.");
            return;
        }
        try
        {
            _pendingCapitalCelebration = CaptureCapitalCelebration(CapitalCelebrationKind.MarketIssue, company, player, units);
            ApplyGameCommand(new IssueCompanySharesCommand(player.Id, companyId, units));
            TryShowPendingCapitalCelebration();
            Refresh();
        }
        catch (InvalidOperationException ex)
        {
            _pendingCapitalCelebration = null;
            AddGameMessage("Could not sell shares to market: " + ex.Message);
        }
    }
    private void OnCompanyTradeSharesRequested(string companyIdText) => OnCompanyTradeSharesRequested(Guid.Parse(companyIdText));

    /// <summary>
    /// An unknown player id does nothing. The snapshot of cash and outstanding balance is taken
    /// before the command, so the celebration can measure how much was borrowed. If the command
    /// throws, the snapshot is discarded and the error text is shown.
    /// </summary>
    private void OnPlayerLoanRequested(Guid playerId, decimal principal)
    {
        Player? player = _simulation.State.Players.FirstOrDefault(candidate => candidate.Id == playerId);
        if (player is null)
        {
            return;
        }

        _pendingLoanCelebration = new PendingLoanCelebration(playerId, Borrowing: true, player.Cash, player.OutstandingLoanBalance);
        try
        {
            ApplyGameCommand(new TakePlayerLoanCommand(playerId, principal));
            TryShowPendingLoanCelebration();
            Refresh();
        }
        catch (InvalidOperationException ex)
        {
            _pendingLoanCelebration = null;
            AddGameMessage("Could not take loan: " + ex.Message);
        }
    }

    /// <summary>
    /// Mirrors the loan handler but records Borrowing: false. The celebration therefore checks for
    /// a drop in balance instead of a rise.
    /// </summary>
    private void OnPlayerLoanRepaymentRequested(Guid playerId, decimal amount)
    {
        Player? player = _simulation.State.Players.FirstOrDefault(candidate => candidate.Id == playerId);
        if (player is null)
        {
            return;
        }

        _pendingLoanCelebration = new PendingLoanCelebration(playerId, Borrowing: false, player.Cash, player.OutstandingLoanBalance);
        try
        {
            ApplyGameCommand(new RepayPlayerLoanCommand(playerId, amount));
            TryShowPendingLoanCelebration();
            Refresh();
        }
        catch (InvalidOperationException ex)
        {
            _pendingLoanCelebration = null;
            AddGameMessage("Could not repay loan: " + ex.Message);
        }
    }

    /// <summary>
    /// Returning early while the panel is missing or invalid keeps the pending value for a later
    /// call. If the player no longer exists, the pending value is dropped.
    /// </summary>
    private void TryShowPendingLoanCelebration()
    {
        PendingLoanCelebration? pending = _pendingLoanCelebration;
        if (pending is null || _celebrationPanel is null || !GodotObject.IsInstanceValid(_celebrationPanel))
        {
            return;
        }

        Player? player = _simulation.State.Players.FirstOrDefault(candidate => candidate.Id == pending.PlayerId);
        if (player is null)
        {
            _pendingLoanCelebration = null;
            return;
        }

        if (pending.Borrowing)
        {
            // A borrow counts only if both cash and balance rose. For example, cash going from
            // 1000 to 1500 with the balance going from 0 to 500 shows 500 borrowed. If nothing
            // changed, the method returns without clearing the pending value.
            decimal borrowed = player.Cash - pending.CashBefore;
            if (borrowed <= 0m || player.OutstandingLoanBalance <= pending.BalanceBefore)
            {
                return;
            }

            _celebrationPanel.ShowLoanBorrowed(
                player.Name,
                borrowed,
                pending.CashBefore,
                player.Cash,
                player.OutstandingLoanBalance,
                player.AnnualLoanPayment);
        }
        else
        {
            // A repayment counts only if the balance fell and cash fell too. For example, a
            // balance going from 500 to 200 with cash going from 1500 to 1200 shows 300 repaid.
            decimal repaid = pending.BalanceBefore - player.OutstandingLoanBalance;
            if (repaid <= 0m || player.Cash >= pending.CashBefore)
            {
                return;
            }

            _celebrationPanel.ShowLoanRepaid(player.Name, repaid, player.Cash, player.OutstandingLoanBalance);
        }

        _pendingLoanCelebration = null;
    }

    /// <summary>
    /// Snapshots everything any capital celebration later compares or displays. With no player,
    /// cash and holding are recorded as 0.
    /// </summary>
    private PendingCapitalCelebration CaptureCapitalCelebration(
        CapitalCelebrationKind kind,
        Company company,
        Player? player,
        int units)
    {
        return new PendingCapitalCelebration(
            kind,
            company.Id,
            player?.Id,
            units,
            player?.Cash ?? 0m,
            company.Treasury,
            player is null ? 0 : _simulation.State.GetPlayerHeldUnits(player.Id, company.Id),
            _simulation.State.GetPublicMarketUnits(company),
            company.TreasuryUnits,
            company.UnitPrice,
            company.Operations,
            company.PresidentId);
    }

    /// <summary>
    /// Shows a celebration only if the field that matches the kind moved the expected way. If it
    /// did not, the pending value stays set so a later call can still show it. An unknown kind
    /// never counts as changed.
    /// </summary>
    private void TryShowPendingCapitalCelebration()
    {
        PendingCapitalCelebration? pending = _pendingCapitalCelebration;
        if (pending is null || _celebrationPanel is null || !GodotObject.IsInstanceValid(_celebrationPanel))
        {
            return;
        }
        Company? company = _simulation.State.Companies.FirstOrDefault(candidate => candidate.Id == pending.CompanyId);
        Player? player = pending.PlayerId is { } playerId
            ? _simulation.State.Players.FirstOrDefault(candidate => candidate.Id == playerId)
            : null;
        if (company is null || (pending.PlayerId is not null && player is null))
        {
            _pendingCapitalCelebration = null;
            return;
        }

        // Without a player, the recorded holding is reused, so holding-based kinds see no change.
        int playerHolding = player is null ? pending.PlayerHoldingBefore : _simulation.State.GetPlayerHeldUnits(player.Id, company.Id);
        int publicMarketUnits = _simulation.State.GetPublicMarketUnits(company);
        bool stateChanged = pending.Kind switch
        {
            CapitalCelebrationKind.TradeBuyPublic or CapitalCelebrationKind.TradeBuyCompany => playerHolding > pending.PlayerHoldingBefore,
            CapitalCelebrationKind.TradeSellPublic => playerHolding < pending.PlayerHoldingBefore,
            CapitalCelebrationKind.TreasuryIssue => company.TreasuryUnits > pending.TreasuryUnitsBefore,
            CapitalCelebrationKind.MarketIssue => publicMarketUnits > pending.PublicUnitsBefore,
            CapitalCelebrationKind.MarketBuyback => publicMarketUnits < pending.PublicUnitsBefore,
            CapitalCelebrationKind.ImproveOperations => company.Operations > pending.OperationsBefore,
            _ => false
        };
        if (!stateChanged)
        {
            return;
        }
        // If a share trade changed who is president, the celebration is discarded instead of being
        // shown.
        if (pending.Kind is CapitalCelebrationKind.TradeBuyPublic or CapitalCelebrationKind.TradeBuyCompany or CapitalCelebrationKind.TradeSellPublic
            && company.PresidentId != pending.PresidentBefore)
        {
            _pendingCapitalCelebration = null;
            return;
        }

        Godot.Color color = GameTheme.CompanyColor(company.Color);
        switch (pending.Kind)
        {
            case CapitalCelebrationKind.TradeBuyPublic:
            case CapitalCelebrationKind.TradeBuyCompany:
            case CapitalCelebrationKind.TradeSellPublic:
                // Every trade kind other than the two buy kinds maps to SellPublic.
                ShareTradeAction action = pending.Kind switch
                {
                    CapitalCelebrationKind.TradeBuyPublic => ShareTradeAction.BuyPublic,
                    CapitalCelebrationKind.TradeBuyCompany => ShareTradeAction.BuyCompany,
                    _ => ShareTradeAction.SellPublic
                };
                // The unit count is the absolute change in holding, so buys and sells both show a
                // positive number. The null-forgiving operator relies on the PlayerId check above:
                // trade snapshots come with a player.
                _celebrationPanel.ShowShareTrade(
                    action,
                    player!.Name,
                    company.Name,
                    Math.Abs(playerHolding - pending.PlayerHoldingBefore),
                    pending.PlayerCashBefore,
                    player.Cash,
                    pending.PlayerHoldingBefore,
                    playerHolding,
                    pending.UnitPriceBefore,
                    company.UnitPrice,
                    color);
                break;
            case CapitalCelebrationKind.MarketIssue:
            case CapitalCelebrationKind.MarketBuyback:
                bool issued = pending.Kind == CapitalCelebrationKind.MarketIssue;
                _celebrationPanel.ShowShareCapitalChanged(
                    company.Name,
                    issued,
                    Math.Abs(publicMarketUnits - pending.PublicUnitsBefore),
                    pending.CompanyTreasuryBefore,
                    company.Treasury,
                    pending.PublicUnitsBefore,
                    publicMarketUnits,
                    pending.UnitPriceBefore,
                    company.UnitPrice,
                    color);
                break;
            case CapitalCelebrationKind.TreasuryIssue:
                _celebrationPanel.ShowTreasurySharesIssued(
                    company.Name,
                    company.TreasuryUnits - pending.TreasuryUnitsBefore,
                    company.TreasuryUnits,
                    color);
                break;
            case CapitalCelebrationKind.ImproveOperations:
                // The amount spent is the drop in treasury since the snapshot.
                _celebrationPanel.ShowOperationsImproved(
                    company.Name,
                    pending.OperationsBefore,
                    company.Operations,
                    pending.CompanyTreasuryBefore - company.Treasury,
                    company.Treasury,
                    color);
                break;
        }

        _pendingCapitalCelebration = null;
    }

    /// <summary>
    /// Finds the new company by its founder being president and an exact ordinal name match. Until
    /// such a company exists, the pending value is kept. The founder's name and the city name fall
    /// back to generic text if they are not found. The pending value is cleared before the panel is
    /// shown.
    /// </summary>
    private void TryShowPendingCompanyFoundingCelebration()
    {
        PendingCompanyFoundingCelebration? pending = _pendingCompanyFoundingCelebration;
        if (pending is null || _celebrationPanel is null || !GodotObject.IsInstanceValid(_celebrationPanel))
        {
            return;
        }
        Company? company = _simulation.State.Companies.FirstOrDefault(candidate =>
            candidate.PresidentId == pending.FounderId &&
            string.Equals(candidate.Name, pending.CompanyName, StringComparison.Ordinal));
        if (company is null)
        {
            return;
        }

        string founder = _simulation.State.Players.FirstOrDefault(player => player.Id == pending.FounderId)?.Name ?? "The founder";
        string cityName = _simulation.State.World.Cities.FirstOrDefault(city => city.Id == pending.HeadquartersCityId)?.Name ?? "its new headquarters";
        _pendingCompanyFoundingCelebration = null;
        _celebrationPanel.ShowCompanyFounded(company.Name, founder, cityName, GameTheme.CompanyColor(company.Color));
    }
}
