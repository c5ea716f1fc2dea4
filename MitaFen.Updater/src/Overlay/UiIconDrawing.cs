/*
 * Renders a fixed set of line icons into a WPF DrawingContext on a 20-unit square plane, and
 * scales that plane to whatever bounds the caller passes. Canonical first turns glyph strings into
 * icon names. Draw then picks a hand-coded branch for the name, falls back to a path from the
 * Paths table, and draws a circled mark for anything still unknown. Strokes share one round-capped
 * pen of width Stroke, so line weight scales with the icon. UiVectorIcon wraps Draw as a layout
 * element whose inheritable Foreground supplies the brush.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace MitaFen.Overlay;

internal static class UiIconDrawing
{
    /// <summary>
    /// Side length of the design plane that every coordinate below uses; Draw divides the target
    /// bounds by it, so 40x40 bounds give a 2x scale.
    /// </summary>
    internal const double Size = 20;
    /// <summary>
    /// Pen width in plane units; it is applied under the scale push, so it grows with the icon,
    /// e.g. 3 units at 40x40 bounds.
    /// </summary>
    internal const double Stroke = 1.5;
    /// <summary>
    /// Built and frozen once, so every single-hand draw reuses the same parsed and scaled geometry
    /// instead of parsing the path again.
    /// </summary>
    private static readonly Geometry SingleHandGeometry = CreateSingleHandGeometry();

    private static Geometry CreateSingleHandGeometry()
    {
        // Clone yields a modifiable copy, so its Transform can still be set before Freeze.
        var geometry = Geometry
            .Parse(
                "M18 11V6a2 2 0 0 0-2-2a2 2 0 0 0-2 2 M14 10V4a2 2 0 0 0-2-2a2 2 0 0 0-2 2v2 M10 10.5V6a2 2 0 0 0-2-2a2 2 0 0 0-2 2v8 M18 8a2 2 0 1 1 4 0v6a8 8 0 0 1-8 8h-2c-2.8 0-4.5-.86-5.99-2.34l-3.6-3.6a2 2 0 0 1 2.83-2.82L7 15"
            )
            .Clone();
        // Tabler's native 24px path has a 22px content box; keep that optical
        // weight within the same 20px Overlay contract instead of scaling it up.
        geometry.Transform = new ScaleTransform(20 / 24d, 20 / 24d);
        // Freezing after the transform is set locks both the figures and the scale into the shared
        // static instance.
        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// Path markup looked up by name only after every explicit branch in Draw has missed, so a new
    /// entry here needs no code as long as its name has no branch of its own.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Paths = new Dictionary<string, string>
    {
        // Every value below is drawn on the 20px UI plane.
        ["world-pin"] =
            "M 6,2 L 14,2 M 7,2 L 7,7.5 L 4,11.5 L 16,11.5 L 13,7.5 L 13,2 M 10,11.5 L 10,18.5",
        ["pop-out"] =
            "M 11,2 L 18,2 L 18,9 M 18,2 L 9,11 M 8,3 L 4,3 A 2,2 0 0 0 2,5 L 2,16 A 2,2 0 0 0 4,18 L 15,18 A 2,2 0 0 0 17,16 L 17,12",
        ["settings-expand"] = "M 10.5,3 L 3.5,10 L 10.5,17 M 16.5,3 L 9.5,10 L 16.5,17",
        ["settings-collapse"] = "M 3.5,3 L 10.5,10 L 3.5,17 M 9.5,3 L 16.5,10 L 9.5,17",
        ["settings-expand-vertical"] = "M 3,10.5 L 10,3.5 L 17,10.5 M 3,16.5 L 10,9.5 L 17,16.5",
        ["settings-collapse-vertical"] = "M 3,3.5 L 10,10.5 L 17,3.5 M 3,9.5 L 10,16.5 L 17,9.5",
        ["check"] = "M 3.5,10.5 L 8,15 L 16.5,5",
        ["done"] = "M 3.5,10.5 L 8,15 L 16.5,5",
        ["view"] =
            "M 1,10 Q 10,-1 19,10 Q 10,21 1,10 M 13,10 A 3,3 0 1 1 7,10 A 3,3 0 1 1 13,10",
        ["edit"] =
            "M 3,17 L 4.2,12.5 L 13.5,3.2 A 1.8,1.8 0 0 1 16,3.2 L 16.8,4 A 1.8,1.8 0 0 1 16.8,6.5 L 7.5,15.8 Z M 12,4.8 L 15.2,8 M 12,17 L 17.5,17",
        ["home"] = "M 2,9 L 10,2 L 18,9 M 4,8 L 4,18 L 8,18 L 8,12 L 12,12 L 12,18 L 16,18 L 16,8",
        ["note"] =
            "M 6,1.5 L 12.5,1.5 L 16.5,5.5 L 16.5,16.5 A 2,2 0 0 1 14.5,18.5 L 6,18.5 A 2,2 0 0 1 4,16.5 L 4,3.5 A 2,2 0 0 1 6,1.5 Z M 12,1.5 L 12,6 L 16.5,6 M 7,10.5 L 13.5,10.5 M 7,14 L 12,14",
        ["menu"] = "M 2,4 L 18,4 M 2,10 L 18,10 M 2,16 L 18,16",
        ["tray"] =
            "M 3,12.5 L 3,16 A 1.5,1.5 0 0 0 4.5,17.5 L 15.5,17.5 A 1.5,1.5 0 0 0 17,16 L 17,12.5 M 10,3 L 10,13 M 6.5,9.5 L 10,13 L 13.5,9.5",
        ["power"] = "M 10,1 L 10,10 M 5,4 A 8,8 0 1 0 15,4",
        ["shield"] =
            "M 10,1.5 L 17.5,4.2 L 16.8,11.2 Q 15.2,16.5 10,18.5 Q 4.8,16.5 3.2,11.2 L 2.5,4.2 Z M 7.2,10.2 L 9.2,12.2 L 13.2,7.8",
        ["user"] = "M 14,6 A 4,4 0 1 1 6,6 A 4,4 0 1 1 14,6 M 2,19 Q 2,12 10,12 Q 18,12 18,19",
        ["diagnostics"] = "M 1,10 L 5,10 L 8,3 L 12,17 L 15,10 L 19,10",
    };

    /// <summary>
    /// Maps glyph-character strings, and the alias back, onto names Draw recognises; any other
    /// string, including an already canonical name, passes through unchanged, so applying it twice
    /// gives the same result as once.
    /// </summary>
    internal static string Canonical(string icon) =>
        icon switch
        {
            "\uE700" => "menu",
            "\uE710" => "add",
            "\uE74C" => "extensions",
            "\uE713" => "settings",
            "\uE70B" => "edit",
            "\uE80F" => "home",
            "\uE77B" => "user",
            "\uE921" => "tray",
            "\uE7E8" => "power",
            "\uE9D9" => "diagnostics",
            "\uE8C8" => "copy",
            "\uE8A5" => "note",
            "\uE72E" => "shield",
            "back" => "left",
            "\uE70D" => "down",
            "\uE76C" => "right",
            "\uE7F4" => "screen",
            _ => icon,
        };

    /// <summary>
    /// Each call builds its own pen and transforms; only SingleHandGeometry and the Paths strings
    /// are shared between calls, and all other path markup is parsed again on every draw.
    /// </summary>
    internal static void Draw(
        DrawingContext draw,
        string name,
        Rect bounds,
        Brush foreground,
        Brush background
    )
    {
        var icon = Canonical(name);
        // Returns before any transform is pushed, so the two Pops at the end are not needed on
        // this path; nothing is drawn for this name.
        if (icon == "extension-image")
            return;
        // Pushed in this order, the later scale applies first to plane coordinates and the
        // translate then moves the result: with bounds (100, 50, 40, 40), plane point (10, 10)
        // scales to (20, 20) and lands at (120, 70); unequal width and height stretch the icon.
        draw.PushTransform(new TranslateTransform(bounds.X, bounds.Y));
        draw.PushTransform(new ScaleTransform(bounds.Width / Size, bounds.Height / Size));
        // Every stroked shape in the branches below uses this one pen with round caps and joins.
        var pen = new Pen(foreground, Stroke)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round,
        };
        // Explicit branches are tested in order ahead of the Paths lookup, and each draws in plane
        // coordinates between the pushes and the final Pops.
        if (icon == "single-hand")
        {
            draw.DrawGeometry(null, pen, SingleHandGeometry);
        }
        else if (icon == "settings")
        {
            // Gear outline of 32 points at 11.25-degree steps around (10, 10).
            var gear = new StreamGeometry();
            using (var context = gear.Open())
                for (var step = 0; step < 32; step += 1)
                {
                    var angle = (step * Math.PI) / 16;
                    // Steps whose index mod 4 is 1 or 2 sit at radius 9 and the rest at 7, so each
                    // group of four points forms one tooth, eight in all; step 1 is at 11.25
                    // degrees on radius 9 and step 3 at 33.75 degrees on radius 7.
                    var radius = step % 4 is 1 or 2 ? 9.0 : 7.0;
                    var point = new Point(
                        10 + Math.Cos(angle) * radius,
                        10 + Math.Sin(angle) * radius
                    );
                    // The figure is opened unfilled and closed, so the last point joins back to
                    // the first; the LineTo segments are stroked without smooth joins.
                    if (step == 0)
                        context.BeginFigure(point, false, true);
                    else
                        context.LineTo(point, true, false);
                }
            draw.DrawGeometry(null, pen, gear);
            // Hub circle of radius 3 inside the teeth.
            draw.DrawEllipse(null, pen, new Point(10, 10), 3, 3);
        }
        else if (icon == "stage")
        {
            draw.DrawRoundedRectangle(null, pen, new Rect(1, 2, 12, 16), 2, 2);
            draw.DrawRoundedRectangle(null, pen, new Rect(16, 3, 3, 5), 1, 1);
            draw.DrawRoundedRectangle(null, pen, new Rect(16, 12, 3, 5), 1, 1);
        }
        else if (icon == "screen")
        {
            draw.DrawRoundedRectangle(null, pen, new Rect(1.5, 2.5, 17, 11.5), 2, 2);
            draw.DrawGeometry(
                null,
                pen,
                Geometry.Parse("M 10,14 L 10,18 M 5.5,18 L 14.5,18")
            );
        }
        else if (icon == "extensions")
        {
            // Four 6.2-unit squares in a 2x2 grid with a 3.6-unit gutter between them.
            draw.DrawRoundedRectangle(null, pen, new Rect(2, 2, 6.2, 6.2), 1.5, 1.5);
            draw.DrawRoundedRectangle(null, pen, new Rect(11.8, 2, 6.2, 6.2), 1.5, 1.5);
            draw.DrawRoundedRectangle(null, pen, new Rect(2, 11.8, 6.2, 6.2), 1.5, 1.5);
            draw.DrawRoundedRectangle(null, pen, new Rect(11.8, 11.8, 6.2, 6.2), 1.5, 1.5);
        }
        else if (icon is "microphone" or "microphone-muted")
        {
            draw.DrawRoundedRectangle(null, pen, new Rect(7, 1, 6, 11), 3, 3);
            draw.DrawGeometry(
                null,
                pen,
                Geometry.Parse("M 4,8 L 4,10 C 4,18 16,18 16,10 L 16,8 M 10,16 L 10,19 M 6,19 L 14,19")
            );
            // The muted form reuses the whole microphone and adds a diagonal slash across it.
            if (icon == "microphone-muted")
                draw.DrawLine(pen, new Point(3, 3), new Point(17, 17));
        }
        else if (icon is "volume" or "volume-muted")
        {
            draw.DrawGeometry(
                null,
                pen,
                Geometry.Parse("M 2,7.5 L 5.5,7.5 L 10.5,3.5 L 10.5,16.5 L 5.5,12.5 L 2,12.5 Z")
            );
            // The same speaker body gets two curved waves when sound is on and an X when muted.
            if (icon == "volume")
                draw.DrawGeometry(
                    null,
                    pen,
                    Geometry.Parse("M 13.5,7 Q 16.5,10 13.5,13 M 16,4.5 Q 20.5,10 16,15.5")
                );
            else
                draw.DrawGeometry(
                    null,
                    pen,
                    Geometry.Parse("M 13.8,7.5 L 18.8,12.5 M 18.8,7.5 L 13.8,12.5")
                );
        }
        else if (icon == "brightness")
        {
            draw.DrawEllipse(null, pen, new Point(10, 10), 3.8, 3.8);
            draw.DrawGeometry(
                null,
                pen,
                Geometry.Parse(
                    "M 10,1.5 L 10,3.8 M 10,16.2 L 10,18.5 M 1.5,10 L 3.8,10 M 16.2,10 L 18.5,10 M 4,4 L 5.6,5.6 M 14.4,14.4 L 16,16 M 16,4 L 14.4,5.6 M 5.6,14.4 L 4,16"
                )
            );
        }
        else if (icon == "sleep")
        {
            draw.DrawGeometry(
                null,
                pen,
                Geometry.Parse("M 14.5,3.2 A 6.8,6.8 0 1 0 16.8,14.5 A 5.4,5.4 0 1 1 14.5,3.2 Z")
            );
        }
        else if (icon == "media-play")
        {
            draw.DrawGeometry(null, pen, Geometry.Parse("M 5,2 L 18,10 L 5,18 Z"));
        }
        else if (icon == "media-pause")
        {
            draw.DrawRoundedRectangle(null, pen, new Rect(5, 2, 3, 16), 0.7, 0.7);
            draw.DrawRoundedRectangle(null, pen, new Rect(12, 2, 3, 16), 0.7, 0.7);
        }
        else if (icon is "media-previous" or "media-next")
        {
            // The previous icon is the next icon mirrored about the vertical line x = 10; this
            // push must be matched by the Pop below before the two outer Pops run.
            if (icon == "media-previous")
                draw.PushTransform(new ScaleTransform(-1, 1, 10, 10));
            draw.DrawGeometry(null, pen, Geometry.Parse("M 3,3 L 14,10 L 3,17 Z"));
            draw.DrawLine(pen, new Point(16, 3), new Point(16, 17));
            if (icon == "media-previous")
                draw.Pop();
        }
        else if (icon == "keyboard")
        {
            draw.DrawRoundedRectangle(null, pen, new Rect(1, 3, 18, 14), 2, 2);
            // Two rows of four solid keys, filled with the foreground brush and no pen, at x = 4,
            // 7.5, 11 and 14.5 and y = 6 and 9.
            for (var row = 0; row < 2; row += 1)
                for (var column = 0; column < 4; column += 1)
                    draw.DrawRectangle(
                        foreground,
                        null,
                        new Rect(4 + column * 3.5, 6 + row * 3, 1.5, 1.5)
                    );
            draw.DrawLine(pen, new Point(6, 14), new Point(14, 14));
        }
        else if (icon == "auto-hide")
        {
            draw.DrawGeometry(
                null,
                pen,
                Geometry.Parse("M 1,10 Q 10,-1 19,10 Q 10,21 1,10 M 3,18 L 17,2")
            );
            draw.DrawEllipse(null, pen, new Point(10, 10), 3, 3);
        }
        else if (icon == "opacity")
        {
            draw.DrawEllipse(null, pen, new Point(10, 10), 8, 8);
            // The arc sweeps clockwise from top to bottom through the right side, so only the
            // right half of the ring is filled.
            draw.DrawGeometry(foreground, null, Geometry.Parse("M 10,2 A 8,8 0 0 1 10,18 Z"));
        }
        else if (icon == "more")
        {
            // Three solid dots centred at x = 4, 10 and 16.
            for (var dot = 0; dot < 3; dot += 1)
                draw.DrawEllipse(foreground, null, new Point(4 + dot * 6, 10), 1.5, 1.5);
        }
        else if (icon == "wrist")
        {
            draw.DrawRoundedRectangle(null, pen, new Rect(4, 5, 12, 10), 3, 3);
            draw.DrawGeometry(
                null,
                pen,
                Geometry.Parse(
                    "M 7,5 L 7,1 L 13,1 L 13,5 M 7,15 L 7,19 L 13,19 L 13,15 M 10,8 L 10,10 L 12,11"
                )
            );
        }
        else if (icon == "size-reset")
        {
            draw.DrawRoundedRectangle(null, pen, new Rect(6, 6, 8, 8), 1, 1);
            draw.DrawGeometry(
                null,
                pen,
                Geometry.Parse("M 1,1 L 6,6 M 2,6 L 6,6 L 6,2 M 19,19 L 14,14 M 14,18 L 14,14 L 18,14")
            );
        }
        else if (icon == "restore")
        {
            draw.DrawRoundedRectangle(null, pen, new Rect(2, 2, 16, 16), 2, 2);
            draw.DrawGeometry(null, pen, Geometry.Parse("M 5,15 L 15,5 M 9,5 L 15,5 L 15,11"));
        }
        else if (icon == "hide")
        {
            draw.DrawGeometry(null, pen, Geometry.Parse("M 3,5 L 10,12 L 17,5 M 3,17 L 17,17"));
        }
        else if (icon is "lock" or "unlock")
        {
            draw.DrawRoundedRectangle(null, pen, new Rect(3, 9, 14, 10), 2, 2);
            // Unlock drops the final segment down to y = 9, leaving the shackle's right leg short
            // of the body.
            draw.DrawGeometry(
                null,
                pen,
                Geometry.Parse(
                    icon == "lock"
                        ? "M 6,9 L 6,5 C 6,0 14,0 14,5 L 14,9"
                        : "M 6,9 L 6,5 C 6,0 14,0 14,5"
                )
            );
            // Short vertical keyhole stroke in the middle of the lock body.
            draw.DrawLine(pen, new Point(10, 13), new Point(10, 15));
        }
        else if (icon == "mouse")
        {
            draw.DrawRoundedRectangle(null, pen, new Rect(4.5, 1.5, 11, 17), 5.5, 5.5);
            draw.DrawRoundedRectangle(null, pen, new Rect(8.8, 4.5, 2.4, 4.2), 1.2, 1.2);
        }
        else if (icon == "touch")
        {
            draw.DrawGeometry(
                null,
                pen,
                Geometry.Parse(
                    "M 6.2,4.5 A 3.8,3.8 0 0 1 12.8,4.5 M 8,11.5 L 8,5.5 A 1.5,1.5 0 0 1 11,5.5 L 11,10 L 14.8,10.8 A 2,2 0 0 1 16.5,13.2 L 15.5,16.8 A 2,2 0 0 1 13.6,18.5 L 8.2,18.5 A 2,2 0 0 1 6.5,17.5 L 3.8,13.5 A 1.4,1.4 0 0 1 5.8,11.6 L 8,13"
                )
            );
        }
        else if (icon == "switch")
        {
            draw.DrawGeometry(
                null,
                pen,
                Geometry.Parse("M 2,6 L 18,6 L 14,2 M 18,6 L 14,10 M 18,14 L 2,14 L 6,10 M 2,14 L 6,18")
            );
        }
        else if (icon == "left")
        {
            draw.DrawGeometry(null, pen, Geometry.Parse("M 13,3 L 6,10 L 13,17"));
        }
        else if (icon == "right")
        {
            draw.DrawGeometry(null, pen, Geometry.Parse("M 7,3 L 14,10 L 7,17"));
        }
        else if (icon == "up")
        {
            draw.DrawGeometry(null, pen, Geometry.Parse("M 3,13 L 10,6 L 17,13"));
        }
        else if (icon == "down")
        {
            draw.DrawGeometry(null, pen, Geometry.Parse("M 3,7 L 10,14 L 17,7"));
        }
        else if (icon == "copy")
        {
            // The front sheet is a full rectangle; the back sheet path stops where it meets the
            // front sheet's edges at x = 7 and y = 6.5.
            draw.DrawRoundedRectangle(null, pen, new Rect(7, 6.5, 10, 11.5), 2, 2);
            draw.DrawGeometry(
                null,
                pen,
                Geometry.Parse("M 13,6.5 L 13,4 A 2,2 0 0 0 11,2 L 5,2 A 2,2 0 0 0 3,4 L 3,13.5 A 2,2 0 0 0 5,15.5 L 7,15.5")
            );
        }
        else if (icon == "paste")
        {
            draw.DrawRoundedRectangle(null, pen, new Rect(6.5, 1.5, 7, 4), 1.2, 1.2);
            draw.DrawGeometry(
                null,
                pen,
                Geometry.Parse(
                    "M 6.5,3.5 L 5,3.5 A 2,2 0 0 0 3,5.5 L 3,16.5 A 2,2 0 0 0 5,18.5 L 15,18.5 A 2,2 0 0 0 17,16.5 L 17,5.5 A 2,2 0 0 0 15,3.5 L 13.5,3.5"
                )
            );
        }
        else if (icon == "add")
        {
            draw.DrawGeometry(null, pen, Geometry.Parse("M 10,3 L 10,17 M 3,10 L 17,10"));
        }
        else if (icon == "delete")
        {
            draw.DrawGeometry(
                null,
                pen,
                Geometry.Parse("M 3,5 L 17,5 M 7.5,5 L 7.5,3 A 1,1 0 0 1 8.5,2 L 11.5,2 A 1,1 0 0 1 12.5,3 L 12.5,5 M 5,5 L 5.8,16.5 A 1.8,1.8 0 0 0 7.6,18.2 L 12.4,18.2 A 1.8,1.8 0 0 0 14.2,16.5 L 15,5 M 8.2,8.5 L 8.5,14.8 M 11.8,8.5 L 11.5,14.8")
            );
        }
        else if (icon is "undo" or "redo")
        {
            // Redo is the undo arrow mirrored about x = 10, with its own Pop so the outer
            // transform stack stays balanced.
            if (icon == "redo") draw.PushTransform(new ScaleTransform(-1, 1, 10, 10));
            draw.DrawGeometry(
                null,
                pen,
                Geometry.Parse("M 7,3 L 2,8 L 7,13 M 2,8 L 12,8 Q 18,8 18,15 L 18,18")
            );
            if (icon == "redo") draw.Pop();
        }
        else if (icon == "refresh")
        {
            draw.DrawGeometry(
                null,
                pen,
                Geometry.Parse("M 16,5 A 7,7 0 1 0 17,13 M 16,1 L 16,6 L 11,6")
            );
        }
        else if (icon == "close")
        {
            draw.DrawGeometry(null, pen, Geometry.Parse("M 5,5 L 15,15 M 15,5 L 5,15"));
        }
        else if (Paths.TryGetValue(icon, out var path))
        {
            draw.DrawGeometry(null, pen, Geometry.Parse(path));
        }
        else
        {
            // Fallback for names with neither a branch nor a Paths entry, including info: a circle
            // with a vertical bar and a dot above it.
            draw.DrawEllipse(null, pen, new Point(10, 10), 8, 8);
            draw.DrawLine(pen, new Point(10, 9.5), new Point(10, 14.5));
            draw.DrawEllipse(foreground, null, new Point(10, 5.8), 1.2, 1.2);
        }
        // These two Pops undo the scale and the translate pushed at the start; a branch that
        // pushes its own transform pops it before reaching here.
        draw.Pop();
        draw.Pop();
    }

    /// <summary>
    /// Names Draw handles, in alphabetical order; info has no branch of its own and draws the
    /// fallback mark, and the vertical settings variants in Paths are drawable but not listed.
    /// </summary>
    internal static IReadOnlyList<string> SemanticIcons { get; } = [
        "add",
        "auto-hide",
        "brightness",
        "check",
        "close",
        "copy",
        "delete",
        "diagnostics",
        "done",
        "down",
        "edit",
        "extensions",
        "hide",
        "home",
        "info",
        "keyboard",
        "left",
        "lock",
        "media-next",
        "media-pause",
        "media-play",
        "media-previous",
        "menu",
        "microphone",
        "microphone-muted",
        "more",
        "mouse",
        "note",
        "opacity",
        "paste",
        "pop-out",
        "power",
        "redo",
        "refresh",
        "restore",
        "right",
        "screen",
        "settings",
        "settings-collapse",
        "settings-expand",
        "shield",
        "single-hand",
        "size-reset",
        "sleep",
        "stage",
        "switch",
        "touch",
        "tray",
        "undo",
        "unlock",
        "up",
        "user",
        "view",
        "volume",
        "volume-muted",
        "world-pin",
        "wrist",
    ];
}

internal sealed class UiVectorIcon : FrameworkElement
{
    /// <summary>
    /// Shares the text foreground property, so a brush set on an ancestor is inherited here;
    /// AffectsRender reruns OnRender when it changes, and white applies when nothing is set.
    /// </summary>
    internal static readonly DependencyProperty ForegroundProperty =
        TextElement.ForegroundProperty.AddOwner(
            typeof(UiVectorIcon),
            new FrameworkPropertyMetadata(
                Brushes.White,
                FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits
            )
        );

    /// <summary>
    /// Init-only and not a dependency property, so it is fixed once the element is created; the
    /// default info draws the fallback mark.
    /// </summary>
    internal string Icon { get; init; } = "info";

    internal Brush Foreground
    {
        get => (Brush)GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }

    /// <summary>
    /// Bounds start at (0, 0) with the arranged size; the element measures nothing itself, so
    /// without Width, Height or a stretching parent the size, and with it the icon, can be zero.
    /// </summary>
    protected override void OnRender(DrawingContext drawing) =>
        UiIconDrawing.Draw(drawing, Icon, new Rect(RenderSize), Foreground, Brushes.Transparent);
}
