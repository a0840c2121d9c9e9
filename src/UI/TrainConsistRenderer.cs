/*
 * Draws a train consist on a Godot CanvasItem: a locomotive at the origin, followed by a row of
 * carriages to its right, using immediate drawing calls. Draw sizes the cars with the same formula
 * GetConsistWidth uses, then sets a scaling transform and, when asked, a mirroring one. Next it
 * draws the locomotive, whose era picks the body and running gear, and then each carriage,
 * recording every car's rectangle. The unmirrored transform is then restored so the load letters
 * read normally, and the transform is reset at the end. Fill indicators on the cars use each car's
 * Quantity against its Capacity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValteBex.Trains;
using Godot;

namespace ValteBex.UI;

public static class TrainConsistRenderer
{
    public static void Draw(
        CanvasItem canvas,
        Vector2 origin,
        float availableWidth,
        IReadOnlyList<TrainConsistCar> cars,
        Color accent,
        TrainEra locomotiveEra,
        bool isSpecialEdition = false,
        bool faceRight = false,
        float illustrationScale = 1f)
    {
        // Cars are drawn in list order. With no cars, only the locomotive is drawn and no labels
        // follow.
        int displayedCarCount = Math.Max(0, cars.Count);
        // The first 72 units belong to the locomotive, and each car gives up 8 units of that
        // share. For example, a width of 250 with 5 cars gives 178/5 − 8 = 27.6. Width 300 with 4
        // cars gives 49, which is clamped to 42. This formula must stay the same as the one in
        // GetConsistWidth, or mirroring will misplace the consist.
        float carWidth = displayedCarCount <= 0
            ? 0f
            : Mathf.Clamp((availableWidth - 72f) / displayedCarCount - 8f, 26f, 42f);
        float carGap = displayedCarCount > 4 ? 5f : 8f;
        List<(Rect2 Rect, TrainConsistCar Car)> carLayouts = new();
        float originalOriginX = origin.X;
        float consistWidth = GetConsistWidth(availableWidth, displayedCarCount);
        // A point p then lands at origin + scale·(p − origin), so the origin stays fixed while
        // everything else scales around it. For example, origin (100,50) at scale 0.5 gives an
        // offset of (50,25), and the point (100,50) still maps to x = 50 + 50 = 100.
        Vector2 transformOrigin = origin * (1f - illustrationScale);

        canvas.DrawSetTransform(transformOrigin, 0f, Vector2.One * illustrationScale);
        if (faceRight)
        {
            // A negative X scale mirrors the drawing. Local x then maps to origin.X +
            // scale·(consistWidth − x), so the locomotive lands at the right end and the whole
            // consist covers the same span it would unmirrored. Y is mapped exactly as in the
            // plain transform.
            canvas.DrawSetTransform(
                new Vector2(origin.X + consistWidth * illustrationScale, transformOrigin.Y),
                0f,
                new Vector2(-illustrationScale, illustrationScale));
            // The translation above already holds origin.X, so local drawing starts from x = 0.
            // Leaving origin.X in place would shift the mirrored consist by it a second time.
            origin = new Vector2(0f, origin.Y);
        }

        // The locomotive covers roughly x−2 to x+66, so the first car, at +72, leaves a small
        // coupling gap.
        DrawLocomotive(canvas, origin.X, origin.Y, accent, locomotiveEra, isSpecialEdition);

        for (int index = 0; index < displayedCarCount; index++)
        {
            // Each car advances by carWidth + carGap. For example, with width 42 and gap 8, car 0
            // starts at +72 and car 1 at +122.
            float x = origin.X + 72f + index * (carWidth + carGap);
            // The car's bottom sits 2 units above the baseline. Its wheels at bottom + 5 therefore
            // land at baseline + 3, level with the steam locomotive's wheels.
            Rect2 carRect = new(x, origin.Y - 27f, carWidth, 25f);
            DrawCarriage(canvas, carRect, cars[index], accent);
            // These rectangles are in local drawing coordinates, so in mirrored mode they still
            // have to be converted before the labels are placed.
            carLayouts.Add((carRect, cars[index]));
        }

        if (faceRight)
        {
            // Labels are drawn under the plain scaled transform, so the text is never drawn back
            // to front.
            canvas.DrawSetTransform(transformOrigin, 0f, Vector2.One * illustrationScale);
        }

        foreach ((Rect2 carRect, TrainConsistCar car) in carLayouts)
        {
            // This converts a mirrored car's local rectangle into unmirrored coordinates. The
            // car's right edge End.X ends up at a distance of consistWidth − End.X from the
            // origin. For example, with consistWidth 200, a car spanning 72 to 114 gets its label
            // at originalOriginX + 86.
            Rect2 labelRect = faceRight
                ? new Rect2(
                    originalOriginX + consistWidth - carRect.End.X,
                    carRect.Position.Y,
                    carRect.Size.X,
                    carRect.Size.Y)
                : carRect;
            // Labels are drawn after every car, so no later carriage can paint over them.
            DrawCarriageLoadLabel(canvas, labelRect, car);
        }

        // Resetting the transform keeps any later drawing on this canvas from being scaled or
        // mirrored.
        canvas.DrawSetTransform(Vector2.Zero, 0f, null);
    }

    /// <summary>
    /// Returns the horizontal span of the consist before scaling. For example, width 300 with 4
    /// cars gives car width 42 and gap 8, so 72 + 3·50 + 42 = 264. With no cars it returns a fixed
    /// 66, which is about the locomotive's own length.
    /// </summary>
    public static float GetConsistWidth(float availableWidth, int carCount)
    {
        if (carCount <= 0)
        {
            return 66f;
        }

        float carWidth = Mathf.Clamp((availableWidth - 72f) / carCount - 8f, 26f, 42f);
        float gap = carCount > 4 ? 5f : 8f;
        return 72f + (carCount - 1) * (carWidth + gap) + carWidth;
    }

    /// <summary>
    /// Any era other than Diesel or Electric falls through to the Steam profile.
    /// </summary>
    internal static TrainLocomotiveProfile GetLocomotiveProfile(TrainEra era)
    {
        return era switch
        {
            TrainEra.Diesel => TrainLocomotiveProfile.Diesel,
            TrainEra.Electric => TrainLocomotiveProfile.Electric,
            _ => TrainLocomotiveProfile.Steam
        };
    }

    /// <summary>
    /// Layers go from back to front: the underframe, the body for the profile, the optional livery,
    /// the baseline rail line, and finally the wheels. The wheels come last so they sit over the
    /// line.
    /// </summary>
    private static void DrawLocomotive(
        CanvasItem canvas,
        float x,
        float baseline,
        Color accent,
        TrainEra era,
        bool isSpecialEdition)
    {
        // This strip spans baseline−10 to baseline−2 and is shared by all three profiles, under
        // their bodies.
        canvas.DrawRect(new Rect2(x + 2, baseline - 10, 61, 8), new Color("#252B2D"), true);
        canvas.DrawRect(new Rect2(x - 2, baseline - 11, 7, 5), new Color("#78402F"), true);

        // The profile is computed once here and used twice: once to pick the body, and once to
        // choose steam or modern running gear.
        TrainLocomotiveProfile profile = GetLocomotiveProfile(era);
        switch (profile)
        {
            case TrainLocomotiveProfile.Diesel:
                DrawDieselLocomotive(canvas, x, baseline, accent);
                break;
            case TrainLocomotiveProfile.Electric:
                DrawElectricLocomotive(canvas, x, baseline, accent);
                break;
            default:
                DrawSteamLocomotive(canvas, x, baseline, accent);
                break;
        }

        if (isSpecialEdition)
        {
            DrawSpecialEditionLivery(canvas, x, baseline);
        }

        // The rail line runs from x−2 to x+66, which matches the extent of the locomotive.
        canvas.DrawLine(new Vector2(x - 2, baseline), new Vector2(x + 66, baseline), new Color("#050505"), 2.0f);
        if (profile == TrainLocomotiveProfile.Steam)
        {
            DrawSteamRunningGear(canvas, x, baseline, accent);
        }
        else
        {
            DrawModernRunningGear(canvas, x, baseline, accent);
        }
    }

    private static void DrawSteamLocomotive(CanvasItem canvas, float x, float baseline, Color accent)
    {
        // Body colours are derived from the accent, so the locomotive is tinted to match the
        // carriages it pulls.
        Color body = accent.Darkened(0.06f);
        Color accentLight = accent.Lightened(0.10f);
        Color ironDark = new("#252B2D");
        Color ironSoft = new("#353334");
        Color brass = new("#D0A65A");
        Color glass = new("#1B292E");

        // The main body spans x+10 to x+42. The circle at x+10 rounds off its leading end, which
        // is on the low-x side, away from the cars.
        canvas.DrawRect(new Rect2(x + 10, baseline - 30, 32, 18), body, true);
        canvas.DrawCircle(new Vector2(x + 10, baseline - 21), 9, ironDark);
        canvas.DrawLine(
            new Vector2(x + 12, baseline - 14),
            new Vector2(x + 39, baseline - 14),
            accent.Lightened(0.22f),
            1.5f,
            true);
        canvas.DrawRect(new Rect2(x + 39, baseline - 36, 22, 27), accentLight, true);
        canvas.DrawRect(new Rect2(x + 36, baseline - 41, 28, 5), ironSoft, true);
        canvas.DrawRect(new Rect2(x + 43, baseline - 32, 13, 11), brass, true);
        canvas.DrawRect(new Rect2(x + 46, baseline - 30, 7, 7), glass, true);
        canvas.DrawRect(new Rect2(x + 12, baseline - 43, 7, 14), ironDark, true);
        // The cap is 13 units wide at the top and narrows to 7 at the bottom. That matches the
        // width of the stack drawn just before it at x+12 to x+19.
        canvas.DrawPolygon(
            new[]
            {
                new Vector2(x + 9, baseline - 44),
                new Vector2(x + 22, baseline - 44),
                new Vector2(x + 19, baseline - 39),
                new Vector2(x + 12, baseline - 39)
            },
            new[] { ironDark });
        canvas.DrawRect(new Rect2(x + 27, baseline - 35, 7, 6), brass, true);
        canvas.DrawCircle(new Vector2(x + 30.5f, baseline - 35), 3.5f, brass);
        // Two concentric circles form a small ring at the leading end. The diesel and electric
        // bodies draw the same pair at baseline−22 and baseline−20.
        canvas.DrawCircle(new Vector2(x + 5.5f, baseline - 25), 3.2f, brass);
        canvas.DrawCircle(new Vector2(x + 5.5f, baseline - 25), 1.8f, new Color("#F4D67D"));
    }

    private static void DrawDieselLocomotive(CanvasItem canvas, float x, float baseline, Color accent)
    {
        Color body = accent.Darkened(0.07f);
        Color accentLight = accent.Lightened(0.12f);
        Color ironDark = new("#252B2D");
        Color ironSoft = new("#34383A");
        Color brass = new("#D0A65A");
        Color glass = new("#17262D");

        // The five points give a body that is raised at the leading end and slopes back to x+47 at
        // baseline−12, where the cab block at x+43 overlaps it.
        canvas.DrawPolygon(
            new[]
            {
                new Vector2(x + 3, baseline - 13),
                new Vector2(x + 3, baseline - 24),
                new Vector2(x + 9, baseline - 30),
                new Vector2(x + 44, baseline - 30),
                new Vector2(x + 47, baseline - 12)
            },
            new[] { body });
        canvas.DrawLine(new Vector2(x + 9, baseline - 27), new Vector2(x + 42, baseline - 27), accentLight, 1.5f, true);
        canvas.DrawRect(new Rect2(x + 43, baseline - 37, 19, 27), accentLight, true);
        canvas.DrawRect(new Rect2(x + 40, baseline - 41, 24, 5), ironSoft, true);
        canvas.DrawRect(new Rect2(x + 47, baseline - 33, 11, 10), brass, true);
        canvas.DrawRect(new Rect2(x + 49, baseline - 31, 7, 6), glass, true);
        canvas.DrawRect(new Rect2(x + 34, baseline - 35, 5, 6), ironDark, true);

        // This draws four vertical strokes at x+14, +20, +26 and +32, each running from
        // baseline−23 to baseline−15.
        for (int exhaust = 0; exhaust < 4; exhaust++)
        {
            float exhaustX = x + 14 + exhaust * 6;
            canvas.DrawLine(new Vector2(exhaustX, baseline - 23), new Vector2(exhaustX, baseline - 15), ironDark, 1.2f);
        }

        canvas.DrawCircle(new Vector2(x + 5.5f, baseline - 22), 3.2f, brass);
        canvas.DrawCircle(new Vector2(x + 5.5f, baseline - 22), 1.8f, new Color("#F4D67D"));
    }

    private static void DrawElectricLocomotive(CanvasItem canvas, float x, float baseline, Color accent)
    {
        Color body = accent.Darkened(0.04f);
        Color trim = accent.Lightened(0.15f);
        Color darkIron = new("#252B2D");
        Color brightTrim = new("#E0C16E");
        Color cab = new("#17313B");

        // This seven-point outline spans x+3 to x+62, with the roof edge rising from x+9 to x+49.
        // The trim line at 240 traces that same roof edge.
        canvas.DrawPolygon(
            new[]
            {
                new Vector2(x + 3, baseline - 13),
                new Vector2(x + 3, baseline - 21),
                new Vector2(x + 9, baseline - 33),
                new Vector2(x + 49, baseline - 35),
                new Vector2(x + 62, baseline - 27),
                new Vector2(x + 62, baseline - 10),
                new Vector2(x + 10, baseline - 10)
            },
            new[] { body });
        canvas.DrawPolygon(
            new[]
            {
                new Vector2(x + 7, baseline - 22),
                new Vector2(x + 11, baseline - 30),
                new Vector2(x + 20, baseline - 31),
                new Vector2(x + 19, baseline - 22)
            },
            new[] { cab });
        canvas.DrawRect(new Rect2(x + 48, baseline - 31, 10, 10), cab, true);
        canvas.DrawLine(new Vector2(x + 10, baseline - 15), new Vector2(x + 59, baseline - 15), brightTrim, 2.0f, true);
        canvas.DrawLine(new Vector2(x + 9, baseline - 33), new Vector2(x + 49, baseline - 35), trim, 1.5f, true);

        Color poleShadow = new("#111719");
        Vector2 lowerLeft = new(x + 27, baseline - 36);
        Vector2 lowerRight = new(x + 46, baseline - 36);
        Vector2 upperLeft = new(x + 32, baseline - 47);
        Vector2 upperRight = new(x + 43, baseline - 47);
        // The crossed arms are drawn twice: first wide and dark, then thinner in the trim colour.
        // Drawing the shadow first leaves it visible as an outline around the trim.
        canvas.DrawLine(lowerLeft, upperRight, poleShadow, 3.4f, true);
        canvas.DrawLine(lowerRight, upperLeft, poleShadow, 3.4f, true);
        canvas.DrawLine(lowerLeft, upperRight, brightTrim, 1.5f, true);
        canvas.DrawLine(lowerRight, upperLeft, brightTrim, 1.5f, true);
        canvas.DrawLine(upperLeft, upperRight, darkIron, 2.0f, true);
        canvas.DrawCircle(lowerLeft, 2.0f, brightTrim);
        canvas.DrawCircle(lowerRight, 2.0f, brightTrim);
        canvas.DrawCircle(new Vector2(x + 5.5f, baseline - 20), 3.2f, brightTrim);
        canvas.DrawCircle(new Vector2(x + 5.5f, baseline - 20), 1.8f, new Color("#F4D67D"));
    }

    private static void DrawSpecialEditionLivery(CanvasItem canvas, float x, float baseline)
    {
        Color star = new("#60E0E5");
        // The stripe uses the same wide-then-narrow pair so it shows a dark border.
        canvas.DrawLine(new Vector2(x + 12, baseline - 28), new Vector2(x + 38, baseline - 14), new Color("#0A1114"), 5.0f, true);
        canvas.DrawLine(new Vector2(x + 12, baseline - 28), new Vector2(x + 38, baseline - 14), star, 2.5f, true);

        Vector2 starCenter = new(x + 48, baseline - 18);
        // Ten points alternate between radius 5 and 2.2 and step by π/5, so outer and inner points
        // alternate to form five tips. Index 0 is at −π/2, which puts the first tip straight up,
        // at centre − (0,5), because Y grows downward.
        Vector2[] points = Enumerable.Range(0, 10)
            .Select(index =>
            {
                float radius = index % 2 == 0 ? 5.0f : 2.2f;
                float angle = -Mathf.Pi / 2f + index * Mathf.Pi / 5f;
                return starCenter + new Vector2(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius);
            })
            .ToArray();
        canvas.DrawPolygon(points, new[] { GameTheme.BrassBright });
        // The first point is appended again so the outline closes.
        canvas.DrawPolyline(points.Append(points[0]).ToArray(), new Color("#15191C"), 1.0f, true);
    }

    private static void DrawSteamRunningGear(CanvasItem canvas, float x, float baseline, Color accent)
    {
        // Three wheels sit at x+12, +31 and +50. The rod drawn after them joins the first and last
        // wheel and covers their faces, dark and wide first, then narrower in the rim colour.
        DrawWheelSet(
            canvas,
            new[]
            {
                new Vector2(x + 12, baseline + 3),
                new Vector2(x + 31, baseline + 3),
                new Vector2(x + 50, baseline + 3)
            },
            4.3f,
            accent.Lightened(0.28f));
        canvas.DrawLine(new Vector2(x + 12, baseline + 3), new Vector2(x + 50, baseline + 3), new Color("#111719"), 3.4f, true);
        canvas.DrawLine(new Vector2(x + 12, baseline + 3), new Vector2(x + 50, baseline + 3), accent.Lightened(0.28f), 1.6f, true);
    }

    private static void DrawModernRunningGear(CanvasItem canvas, float x, float baseline, Color accent)
    {
        Color rimColor = accent.Lightened(0.28f);
        // Four wheels sit in two pairs, at x+11/+21 and at x+45/+55. Each dark bar runs 4 units
        // past its pair on both sides.
        DrawWheelSet(
            canvas,
            new[]
            {
                new Vector2(x + 11, baseline + 2.5f),
                new Vector2(x + 21, baseline + 2.5f),
                new Vector2(x + 45, baseline + 2.5f),
                new Vector2(x + 55, baseline + 2.5f)
            },
            3.5f,
            rimColor);
        canvas.DrawLine(new Vector2(x + 7, baseline + 2.5f), new Vector2(x + 25, baseline + 2.5f), new Color("#111719"), 2.2f, true);
        canvas.DrawLine(new Vector2(x + 41, baseline + 2.5f), new Vector2(x + 59, baseline + 2.5f), new Color("#111719"), 2.2f, true);
    }

    private static void DrawCarriage(CanvasItem canvas, Rect2 rect, TrainConsistCar car, Color accent)
    {
        if (car.Kind == CarriageKind.Passenger)
        {
            DrawPassengerCarriage(canvas, rect, car, accent);
            return;
        }

        // Mail and Freight get their own wall colours. Any other non-passenger kind takes the
        // dark wall, with accent-based detail like a mail van.
        Color wall = car.Kind == CarriageKind.Mail ? new Color("#556A8F") : new Color("#252A2D");
        // Freight detail follows the load colour, so a freight car with no load type gets
        // GetLoadColor's fallback colour.
        Color detail = car.Kind == CarriageKind.Freight
            ? GetLoadColor(car.LoadType)
            : accent.Lightened(0.1f);

        canvas.DrawRect(rect, wall, true);
        // The detail colour outlines the car. It also drives the marks, the load slots and the
        // wheel rims, so freight cars show their load colour throughout.
        canvas.DrawRect(rect, detail, false, 1.5f);

        if (car.Kind == CarriageKind.Mail)
        {
            // The two lines go from the top corners down to the middle at a depth of 13, forming a
            // V.
            canvas.DrawLine(
                rect.Position + new Vector2(6, 6),
                rect.Position + new Vector2(rect.Size.X / 2, 13),
                GameTheme.Text);
            canvas.DrawLine(
                rect.Position + new Vector2(rect.Size.X - 6, 6),
                rect.Position + new Vector2(rect.Size.X / 2, 13),
                GameTheme.Text);
        }
        else
        {
            // Cars that are not mail get an X from corner to corner, inset 4 units horizontally
            // and 5 vertically.
            canvas.DrawLine(
                rect.Position + new Vector2(4, 5),
                rect.Position + new Vector2(rect.Size.X - 4, rect.Size.Y - 5),
                detail.Darkened(0.1f),
                1.2f);
            canvas.DrawLine(
                rect.Position + new Vector2(rect.Size.X - 4, 5),
                rect.Position + new Vector2(4, rect.Size.Y - 5),
                detail.Darkened(0.1f),
                1.2f);
        }

        DrawCarriageLoadSlots(canvas, rect, car, detail);
        DrawWheelSet(
            canvas,
            new[]
            {
                new Vector2(rect.Position.X + 7, rect.Position.Y + rect.Size.Y + 5),
                new Vector2(rect.Position.X + rect.Size.X - 7, rect.Position.Y + rect.Size.Y + 5)
            },
            3.4f,
            detail.Lightened(0.18f));
    }

    /// <summary>
    /// Passenger cars use seat blocks instead of load slots, and they have their own roof and wheel
    /// radius of 3.7.
    /// </summary>
    private static void DrawPassengerCarriage(CanvasItem canvas, Rect2 rect, TrainConsistCar car, Color accent)
    {
        Color wood = new("#8D4B35");
        Color roof = new("#373536");
        Color brass = new("#C99C51");
        canvas.DrawRect(rect, wood, true);
        // The roof juts 1 unit past each side and rises 3 units above the car.
        canvas.DrawPolygon(
            new[]
            {
                new Vector2(rect.Position.X - 1, rect.Position.Y + 3),
                new Vector2(rect.Position.X + 3, rect.Position.Y - 3),
                new Vector2(rect.End.X - 3, rect.Position.Y - 3),
                new Vector2(rect.End.X + 1, rect.Position.Y + 3)
            },
            new[] { roof });
        canvas.DrawRect(new Rect2(rect.Position.X + 1, rect.End.Y - 6, rect.Size.X - 2, 3), accent.Lightened(0.08f), true);

        // For example, a width of 42 gives floor(4.67) = 4 seats, and a width of 26 gives 2.
        int segments = Mathf.Clamp(Mathf.FloorToInt(rect.Size.X / 9), 2, 4);
        float ratio = car.Capacity <= 0 ? 0f : Mathf.Clamp(car.Quantity / (float)car.Capacity, 0f, 1f);
        // Rounding up means any nonzero load lights at least one seat. For example, 11 of 40
        // across 4 seats gives 1.1, which rounds up to 2. A capacity of zero or less leaves every
        // seat dark.
        int filled = Mathf.CeilToInt(ratio * segments);
        // There are 2-unit gaps between seats and at both ends. For example, width 42 with 4 seats
        // gives (42 − 10)/4 = 8 per seat.
        float segmentWidth = (rect.Size.X - (segments + 1) * 2f) / segments;
        for (int index = 0; index < segments; index++)
        {
            Rect2 seat = new(rect.Position.X + 2 + index * (segmentWidth + 2), rect.Position.Y + 5, segmentWidth, 9);
            canvas.DrawRect(seat, brass, true);
            // Grow(−1.4) insets the fill so the brass shows as a rim around each seat.
            canvas.DrawRect(seat.Grow(-1.4f), index < filled ? new Color("#F0C66B") : new Color("#20292B"), true);
        }

        canvas.DrawRect(rect, brass.Darkened(0.2f), false, 1.2f);
        DrawWheelSet(
            canvas,
            new[] { new Vector2(rect.Position.X + 7, rect.End.Y + 5), new Vector2(rect.End.X - 7, rect.End.Y + 5) },
            3.7f,
            accent.Lightened(0.2f));
    }

    private static void DrawCarriageLoadLabel(CanvasItem canvas, Rect2 rect, TrainConsistCar car)
    {
        // Empty cars get no label.
        if (car.Quantity <= 0)
        {
            return;
        }

        // Passenger loads always read "P". Products use "P" as well, so the two share a letter.
        string label = car.LoadType == CarriageLoadType.Passenger ? "P" : GetLoadLabel(car.LoadType);
        // The text starts 6 units left of the car's centre and is centred in a 12-unit box, so the
        // letter sits over the middle of the car. Its baseline is 3 units above the top of the
        // car, and the font size is 9.
        canvas.DrawString(
            ThemeDB.FallbackFont,
            rect.Position + new Vector2(rect.Size.X / 2 - 6, -3),
            label,
            HorizontalAlignment.Center,
            12,
            9,
            GameTheme.Text);
    }

    private static void DrawCarriageLoadSlots(CanvasItem canvas, Rect2 rect, TrainConsistCar car, Color fillColor)
    {
        // With car widths of 26 to 42 from Draw, this gives 2 to 4 slots, so the upper clamp of 5
        // is reached only by wider rectangles.
        int slotCount = Mathf.Clamp((int)(rect.Size.X / 9), 2, 5);
        // This uses the same round-up fill rule as the passenger seats, so any cargo fills at
        // least one slot.
        int filledSlots = Mathf.CeilToInt(
            (car.Capacity <= 0 ? 0 : Mathf.Clamp(car.Quantity / (float)car.Capacity, 0f, 1f)) * slotCount);
        float slotSize = 5f;
        // The leftover width is split evenly across slotCount + 1 gaps. For example, width 42 with
        // 4 slots gives (42 − 20)/5 = 4.4.
        float gap = (rect.Size.X - slotCount * slotSize) / (slotCount + 1);
        float y = rect.Position.Y + 5;
        for (int index = 0; index < slotCount; index++)
        {
            Rect2 slot = new(rect.Position.X + gap + index * (slotSize + gap), y, slotSize, slotSize);
            bool filled = index < filledSlots;
            canvas.DrawRect(slot, filled ? fillColor.Lightened(0.18f) : new Color("#12171A"), true);
            canvas.DrawRect(slot, filled ? fillColor.Lightened(0.38f) : new Color("#4B565C"), false, 0.8f);
        }
    }

    private static void DrawWheelSet(
        CanvasItem canvas,
        IEnumerable<Vector2> centers,
        float radius,
        Color rimColor)
    {
        // The centres are copied to a list once, because they are read several times below.
        List<Vector2> wheelCenters = centers.ToList();
        if (wheelCenters.Count == 0)
        {
            return;
        }

        // The axle runs at the average height of the wheels, from the outer edge of the leftmost
        // wheel to the outer edge of the rightmost. It is drawn first so the wheels cover it.
        float axleY = wheelCenters.Average(center => center.Y);
        canvas.DrawLine(
            new Vector2(wheelCenters.Min(center => center.X) - radius, axleY),
            new Vector2(wheelCenters.Max(center => center.X) + radius, axleY),
            new Color("#171B1F"),
            1.3f,
            true);

        Color tire = new("#050505");
        Color rubber = new("#1D2327");
        Color hub = rimColor.Lightened(0.15f);
        foreach (Vector2 center in wheelCenters)
        {
            // The shadow is offset 0.7 units down and is 1.1 units wider than the wheel, at 55%
            // opacity.
            canvas.DrawCircle(center + new Vector2(0, 0.7f), radius + 1.1f, new Color(0, 0, 0, 0.55f));
            canvas.DrawCircle(center, radius, tire);
            canvas.DrawCircle(center, radius - 1.1f, rubber);
            canvas.DrawArc(center, radius - 0.6f, 0, Mathf.Tau, 18, rimColor, 0.9f, true);
            // The hub never shrinks below 1.1. For example, radius 3.4 gives 1.088, which is
            // raised to 1.1, while radius 4.3 gives 1.376.
            canvas.DrawCircle(center, Mathf.Max(1.1f, radius * 0.32f), hub);
        }
    }

    /// <summary>
    /// A null or unlisted load type gives an empty string, so the label draws nothing visible.
    /// </summary>
    private static string GetLoadLabel(CarriageLoadType? loadType)
    {
        return loadType switch
        {
            CarriageLoadType.Coal => "C",
            CarriageLoadType.Goods => "G",
            CarriageLoadType.Oil => "O",
            CarriageLoadType.Steel => "S",
            CarriageLoadType.Mail => "M",
            CarriageLoadType.Products => "P",
            _ => ""
        };
    }

    /// <summary>
    /// The colour of a load, shared by the depot's consist drawings and the map's train markers.
    /// </summary>
    public static Color GetLoadColor(CarriageLoadType? loadType)
    {
        // A null or unlisted load type falls back to GameTheme.RailBlue.
        return loadType switch
        {
            CarriageLoadType.Coal => new Color("#777A7D"),
            CarriageLoadType.Goods => new Color("#D18B47"),
            CarriageLoadType.Oil => new Color("#8F78C8"),
            CarriageLoadType.Steel => new Color("#C0C8CE"),
            CarriageLoadType.Mail => new Color("#E8C45B"),
            CarriageLoadType.Products => new Color("#7EA1D8"),
            _ => GameTheme.RailBlue
        };
    }
}
