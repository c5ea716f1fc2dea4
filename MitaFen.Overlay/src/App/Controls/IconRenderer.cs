/*
 * Draws a set of named icons with WPF drawing calls, designed on a 20 by 20 unit grid, and shows
 * them through an element. DrawIcon first turns a glyph string into a name through
 * ResolveIconName. It then scales the 20-unit design box onto the target rectangle and picks a
 * drawing branch by name. A name with no branch of its own falls back to the Paths outline table,
 * and failing that to a placeholder mark. IconControl calls DrawIcon from OnRender with its
 * inherited foreground brush.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using UiStrings = Localization.UiStrings;

namespace App.Controls;

internal static class IconRenderer
{
    /// <summary>Size of a button icon's viewing area, in device-independent units.</summary>
    internal const double Size = 20, Stroke = 1.5;

    /// <summary>The single-hand outline, scaled to the icon's viewing area.</summary>
    private static Geometry SingleHand()
    {
        Geometry hand = ParseGeometry(UiStrings.Nn()).Clone();

        // The hand's path data is laid out on a 24-unit grid, so scaling by 20/24 (about 0.833)
        // maps a 24-unit extent onto the 20-unit icon box; the Clone gives a modifiable copy whose
        // Transform can be set.
        hand.Transform = new ScaleTransform(Size / 24, Size / 24);

        // Freezing makes the shared static geometry read-only, so every DrawIcon call can reuse it
        // without copying.
        hand.Freeze();

        return hand;
    }

    /// <summary>
    /// Built once when the type initializes; the hand branch of DrawIcon draws this instance
    /// instead of parsing path data on each call.
    /// </summary>
    private static readonly Geometry SingleHandGeometry = SingleHand();

    /// <summary>Path data that can't be parsed gives an empty geometry, a blank icon.</summary>
    internal static Geometry ParseGeometry(string data)
    {
        try
        {
            return Geometry.Parse(data);
        }
        catch (FormatException)
        {
            // Only FormatException is caught, so a malformed string draws nothing and the rest of
            // the icon's shapes are still drawn.
            return Geometry.Empty;
        }
    }

    /// <summary>Path data of the icons drawn as a single outline.</summary>
    private static readonly IReadOnlyDictionary<string, string> Paths = new Dictionary<string, string>
    {
        [UiStrings.ns()] = UiStrings.nT(),
        [UiStrings.nR()] = UiStrings.nt(),
        [UiStrings.nS()] = UiStrings.nU(),
        [UiStrings.nr()] = UiStrings.nu(),
        [UiStrings.nV()] = UiStrings.nv(),
        [UiStrings.nW()] = UiStrings.nw(),
        [UiStrings.Ed()] = UiStrings.nX(),
        [UiStrings.nq()] = UiStrings.nX(),
        [UiStrings.kY()] = UiStrings.nx(),
        [UiStrings.NQ()] = UiStrings.nY(),
        [UiStrings.NR()] = UiStrings.ny(),
        [UiStrings.eq()] = UiStrings.nZ(),
        [UiStrings.NP()] = UiStrings.nz(),
        [UiStrings.Nr()] = UiStrings.OA(),
        [UiStrings.Cf()] = UiStrings.Oa(),
        [UiStrings.ED()] = UiStrings.OB(),
        [UiStrings.Ec()] = UiStrings.Ob(),
        [UiStrings.eH()] = UiStrings.OC(),
    };

    /// <summary>Names of the icons that can be drawn, in ordinal order.</summary>
    internal static IReadOnlyList<string> SemanticIcons { get; } = new[]
    {
        UiStrings.Np(), UiStrings.nA(), UiStrings.Mv(), UiStrings.Ed(), UiStrings.kp(), UiStrings.KA(),
        UiStrings.ia(), UiStrings.eH(), UiStrings.nq(), UiStrings.kf(), UiStrings.NQ(), UiStrings.Cd(),
        UiStrings.nF(), UiStrings.NR(), UiStrings.ky(), UiStrings.KeyboardWindow(), UiStrings.No(), UiStrings.Kf(),
        UiStrings.NZ(), UiStrings.NY(), UiStrings.NX(), UiStrings.Ny(), UiStrings.NP(), UiStrings.MV(),
        UiStrings.MT(), UiStrings.nC(), UiStrings.nh(), UiStrings.eq(), UiStrings.nB(), UiStrings.eE(),
        UiStrings.nR(), UiStrings.Cf(), UiStrings.no(), UiStrings.eG(), UiStrings.nE(), UiStrings.Nq(),
        UiStrings.kx(), UiStrings.SettingsWindow(), UiStrings.nr(), UiStrings.nS(), UiStrings.ED(), UiStrings.Ns(),
        UiStrings.nD(), UiStrings.Cg(), UiStrings.NT(), UiStrings.nJ(), UiStrings.nI(), UiStrings.Nr(),
        UiStrings.nO(), UiStrings.nG(), UiStrings.kF(), UiStrings.Ec(), UiStrings.kY(), UiStrings.MU(),
        UiStrings.Mu(), UiStrings.ns(), UiStrings.WristWindow(),
    }.Order(StringComparer.Ordinal).ToArray().AsReadOnly();

    /// <summary>Name of the icon that the specified Segoe glyph stands for, or the name itself.</summary>
    internal static string ResolveIconName(string icon) => icon switch
    {
        "\uE700" => UiStrings.NP(),
        "\uE70B" => UiStrings.NQ(),
        "\uE70D" => UiStrings.kf(),
        "\uE710" => UiStrings.Np(),
        "\uE713" => UiStrings.SettingsWindow(),
        "\uE72E" => UiStrings.ED(),
        "\uE74C" => UiStrings.Cd(),
        "\uE76C" => UiStrings.Nq(),
        "\uE77B" => UiStrings.Ec(),
        "\uE7E8" => UiStrings.Cf(),
        "\uE7F4" => UiStrings.kx(),
        "\uE80F" => UiStrings.NR(),
        "\uE8A5" => UiStrings.eq(),
        "\uE8C8" => UiStrings.KA(),
        "\uE921" => UiStrings.Nr(),
        "\uE9D9" => UiStrings.eH(),
        _ when icon == UiStrings.NO() => UiStrings.No(),
        _ => icon,
    };

    /// <summary>Draws the named icon onto the specified drawing context.</summary>
    internal static void DrawIcon(DrawingContext drawing, string icon, Rect area, Brush brush, Brush fill)
    {
        // Glyph strings and plain names both go through ResolveIconName, so every branch below
        // compares against names only.
        string name = ResolveIconName(icon);

        // This name is a deliberately empty icon; returning before the two PushTransform calls
        // keeps the push and pop counts balanced.
        if (name == UiStrings.NS())

            return;

        // The translate is pushed first and the scale second, so the scale applies in icon
        // coordinates and the translate then moves the result to the area's origin; for a 40 by 40
        // area the scale is 2 and a point at (10, 10) lands at area.X + 20, area.Y + 20.
        drawing.PushTransform(new TranslateTransform(area.X, area.Y));
        drawing.PushTransform(new ScaleTransform(area.Width / Size, area.Height / Size));

        // One pen serves all outline branches; its stroke is in icon units, so it thickens along
        // with the scale, for example from 1.5 to 3 at twice the size.
        Pen pen = new(brush, Stroke)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round,
        };

        if (name == UiStrings.Ns())
        {
            drawing.DrawGeometry(null!, pen, SingleHandGeometry);
        }
        else if (name == UiStrings.SettingsWindow())
        {
            // Builds a gear outline: 32 points, one every π/16 radians (11.25°), cover the full
            // circle around the center (10, 10).
            StreamGeometry spinner = new();

            using (var points = spinner.Open())

                for (int spoke = 0; spoke < 32; spoke++)
                {
                    double angle = (spoke * Math.PI) / 16;
                    // Spokes 1 and 2 of every group of four sit on radius 9 and spokes 0 and 3 on
                    // radius 7; for example spoke 5 (5 % 4 = 1) lies out at 9 and spoke 4 lies in
                    // at 7, giving eight raised teeth.
                    double length = (spoke % 4) is >= 1 and <= 2 ? 9 : 7;
                    Point point = new(10 + (Math.Cos(angle) * length), 10 + (Math.Sin(angle) * length));

                    // The first point opens an unfilled figure marked closed, so the last LineTo
                    // is joined back to the start and the outline has no gap.
                    if (spoke is 0)

                        points.BeginFigure(point, false, true);

                    else

                        points.LineTo(point, true, false);
                }

            drawing.DrawGeometry(null!, pen, spinner);
            // A 3-unit circle at the center completes the gear.
            drawing.DrawEllipse(null, pen, new(10, 10), 3, 3);
        }
        else if (name == UiStrings.NT())
        {
            drawing.DrawRoundedRectangle(null, pen, new(1, 2, 12, 16), 2, 2);
            drawing.DrawRoundedRectangle(null, pen, new(16, 3, 3, 5), 1, 1);
            drawing.DrawRoundedRectangle(null, pen, new(16, 12, 3, 5), 1, 1);
        }
        else if (name == UiStrings.kx())
        {
            drawing.DrawRoundedRectangle(null, pen, new(Stroke, 2.5, 17, 11.5), 2, 2);
            drawing.DrawGeometry(null!, pen, ParseGeometry(UiStrings.Nt()));
        }
        else if (name == UiStrings.Cd())
        {
            drawing.DrawRoundedRectangle(null, pen, new(2, 2, 6.2, 6.2), Stroke, Stroke);
            drawing.DrawRoundedRectangle(null, pen, new(11.8, 2, 6.2, 6.2), Stroke, Stroke);
            drawing.DrawRoundedRectangle(null, pen, new(2, 11.8, 6.2, 6.2), Stroke, Stroke);
            drawing.DrawRoundedRectangle(null, pen, new(11.8, 11.8, 6.2, 6.2), Stroke, Stroke);
        }
        else if (name == UiStrings.MV() || name == UiStrings.MT())
        {
            drawing.DrawRoundedRectangle(null, pen, new(7, 1, 6, 11), 3, 3);
            drawing.DrawGeometry(null!, pen, ParseGeometry(UiStrings.NU()));

            // The second of the two names shares the outline and adds a diagonal slash across the
            // whole box.
            if (name == UiStrings.MT())
            {
                drawing.DrawLine(pen, new(3, 3), new(17, 17));
            }
        }
        else if (name == UiStrings.MU() || name == UiStrings.Mu())
        {
            drawing.DrawGeometry(null!, pen, ParseGeometry(UiStrings.Nu()));

            if (name == UiStrings.MU())

                drawing.DrawGeometry(null!, pen, ParseGeometry(UiStrings.NV()));

            else

                drawing.DrawGeometry(null!, pen, ParseGeometry(UiStrings.Nv()));
        }
        else if (name == UiStrings.Mv())
        {
            drawing.DrawEllipse(null, pen, new(10, 10), 3.8, 3.8);
            drawing.DrawGeometry(null!, pen, ParseGeometry(UiStrings.NW()));
        }
        else if (name == UiStrings.Cg())
        {
            drawing.DrawGeometry(null!, pen, ParseGeometry(UiStrings.Nw()));
        }
        else if (name == UiStrings.NX())
        {
            drawing.DrawGeometry(null!, pen, ParseGeometry(UiStrings.Nx()));
        }
        else if (name == UiStrings.NY())
        {
            drawing.DrawRoundedRectangle(null, pen, new(5, 2, 3, 16), 0.7, 0.7);
            drawing.DrawRoundedRectangle(null, pen, new(12, 2, 3, 16), 0.7, 0.7);
        }
        else if (name == UiStrings.Ny() || name == UiStrings.NZ())
        {
            // A -1 horizontal scale centred on x = 10 mirrors the shape, so x = 16 maps to 4; one
            // outline serves both directions.
            if (name == UiStrings.Ny())

                drawing.PushTransform(new ScaleTransform(-1, 1, 10, 10));

            drawing.DrawGeometry(null!, pen, ParseGeometry(UiStrings.Nz()));
            drawing.DrawLine(pen, new(16, 3), new(16, 17));

            // This pop matches the conditional push above, so the final two pops still undo the
            // translate and scale.
            if (name == UiStrings.Ny())

                drawing.Pop();
        }
        else if (name == UiStrings.KeyboardWindow())
        {
            drawing.DrawRoundedRectangle(null, pen, new(1, 3, 18, 14), 2, 2);

            // Two rows of four filled 1.5-unit squares, at x = 4, 7.5, 11 and 14.5 and y = 6 and
            // 9, drawn with the brush and no pen.
            for (int row = 0; row < 2; row++)

                for (int col = 0; col < 4; col++)

                    drawing.DrawRectangle(brush, null!, new(4 + (col * 3.5), 6 + (row * 3), Stroke, Stroke));

            // A single line at y = 14 sits below the rows of squares inside the outline.
            drawing.DrawLine(pen, new(6, 14), new(14, 14));
        }
        else if (name == UiStrings.nA())
        {
            drawing.DrawGeometry(null!, pen, ParseGeometry(UiStrings.na()));
            drawing.DrawEllipse(null, pen, new(10, 10), 3, 3);
        }
        else if (name == UiStrings.nB())
        {
            drawing.DrawEllipse(null, pen, new(10, 10), 8, 8);
            // Unlike most branches, this path is filled with the brush instead of stroked.
            drawing.DrawGeometry(brush, null!, ParseGeometry(UiStrings.nb()));
        }
        else if (name == UiStrings.nC())
        {
            // Three filled dots of radius 1.5 at x = 4, 10 and 16 along the middle row.
            for (int dot = 0; dot < 3; dot++)

                drawing.DrawEllipse(brush, null!, new(4 + (dot * 6), 10), Stroke, Stroke);
        }
        else if (name == UiStrings.WristWindow())
        {
            drawing.DrawRoundedRectangle(null, pen, new(4, 5, 12, 10), 3, 3);
            drawing.DrawGeometry(null!, pen, ParseGeometry(UiStrings.nc()));
        }
        else if (name == UiStrings.nD())
        {
            drawing.DrawRoundedRectangle(null, pen, new(6, 6, 8, 8), 1, 1);
            drawing.DrawGeometry(null!, pen, ParseGeometry(UiStrings.nd()));
        }
        else if (name == UiStrings.nE())
        {
            drawing.DrawRoundedRectangle(null, pen, new(2, 2, 16, 16), 2, 2);
            drawing.DrawGeometry(null!, pen, ParseGeometry(UiStrings.ne()));
        }
        else if (name == UiStrings.nF())
        {
            drawing.DrawGeometry(null!, pen, ParseGeometry(UiStrings.nf()));
        }
        else if (name == UiStrings.Kf() || name == UiStrings.nG())
        {
            drawing.DrawRoundedRectangle(null, pen, new(3, 9, 14, 10), 2, 2);
            // Both names share the body rectangle and the short centre line; only the outline
            // drawn above the body differs by name.
            drawing.DrawGeometry(null!, pen, ParseGeometry(name == UiStrings.Kf() ? UiStrings.nH() : UiStrings.ng()));
            drawing.DrawLine(pen, new(10, 13), new(10, 15));
        }
        else if (name == UiStrings.nh())
        {
            drawing.DrawRoundedRectangle(null, pen, new(4.5, Stroke, 11, 17), 5.5, 5.5);
            drawing.DrawRoundedRectangle(null, pen, new(8.8, 4.5, 2.4, 4.2), 1.2, 1.2);
        }
        else if (name == UiStrings.nI())
        {
            drawing.DrawGeometry(null!, pen, ParseGeometry(UiStrings.ni()));
        }
        else if (name == UiStrings.nJ())
        {
            drawing.DrawGeometry(null!, pen, ParseGeometry(UiStrings.nj()));
        }
        else if (name == UiStrings.No())
        {
            drawing.DrawGeometry(null!, pen, ParseGeometry(UiStrings.nK()));
        }
        else if (name == UiStrings.Nq())
        {
            drawing.DrawGeometry(null!, pen, ParseGeometry(UiStrings.nk()));
        }
        else if (name == UiStrings.kF())
        {
            drawing.DrawGeometry(null!, pen, ParseGeometry(UiStrings.nL()));
        }
        else if (name == UiStrings.kf())
        {
            drawing.DrawGeometry(null!, pen, ParseGeometry(UiStrings.nl()));
        }
        else if (name == UiStrings.KA())
        {
            drawing.DrawRoundedRectangle(null, pen, new(7, 6.5, 10, 11.5), 2, 2);
            drawing.DrawGeometry(null!, pen, ParseGeometry(UiStrings.nM()));
        }
        else if (name == UiStrings.eE())
        {
            drawing.DrawRoundedRectangle(null, pen, new(6.5, Stroke, 7, 4), 1.2, 1.2);
            drawing.DrawGeometry(null!, pen, ParseGeometry(UiStrings.nm()));
        }
        else if (name == UiStrings.Np())
        {
            drawing.DrawGeometry(null!, pen, ParseGeometry(UiStrings.nN()));
        }
        else if (name == UiStrings.ia())
        {
            drawing.DrawGeometry(null!, pen, ParseGeometry(UiStrings.nn()));
        }
        else if (name == UiStrings.nO() || name == UiStrings.no())
        {
            // The same mirror about x = 10 as above, letting one path serve both names.
            if (name == UiStrings.no())

                drawing.PushTransform(new ScaleTransform(-1, 1, 10, 10));

            drawing.DrawGeometry(null!, pen, ParseGeometry(UiStrings.nP()));

            if (name == UiStrings.no())

                drawing.Pop();
        }
        else if (name == UiStrings.eG())
        {
            drawing.DrawGeometry(null!, pen, ParseGeometry(UiStrings.np()));
        }
        else if (name == UiStrings.kp())
        {
            drawing.DrawGeometry(null!, pen, ParseGeometry(UiStrings.nQ()));
        }
        else
        {
            // Only names that match none of the explicit branches reach the Paths table.
            if (Paths.TryGetValue(name, out string? glyph))

                drawing.DrawGeometry(null!, pen, ParseGeometry(glyph));

            else
            {
                //  Unknown icon

                drawing.DrawEllipse(null, pen, new(10, 10), 8, 8);
                // Unknown names still get a visible mark: a circle with a short vertical stroke
                // and a small filled dot above it.
                drawing.DrawLine(pen, new(10, 9.5), new(10, 14.5));
                drawing.DrawEllipse(brush, null, new(10, 5.8), 1.2, 1.2);
            }
        }

        // These two pops undo the scale and the translate pushed at the start, in reverse order.
        drawing.Pop();
        drawing.Pop();
    }
}

/// <summary>An element that draws one of the icons, colored by its inherited Foreground.</summary>
internal sealed class IconControl : FrameworkElement
{
    /// <summary>Name of the rendered icon.</summary>
    internal string Icon { get; init; } = UiStrings.ky();

    /// <summary>
    /// Exposes the inherited foreground as a brush property; the value lives in the dependency
    /// property below.
    /// </summary>
    internal Brush Foreground
    {
        get => (Brush)GetValue(ForegroundProperty);

        set => SetValue(ForegroundProperty, value);
    }

    /// <summary>
    /// Registered as an owner of the text foreground property with Inherits, so a brush set on a
    /// parent element colors the icon; AffectsRender redraws it when that brush changes, and White
    /// applies when nothing sets it.
    /// </summary>
    internal static readonly DependencyProperty ForegroundProperty =
        TextElement.ForegroundProperty.AddOwner(typeof(IconControl), new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits));

    /// <summary>
    /// Draws into a rectangle at the origin sized to RenderSize, so the icon stretches to the
    /// element's layout size; Icon is init-only, so only a foreground change calls for a redraw.
    /// </summary>
    protected override void OnRender(DrawingContext drawing)

        => IconRenderer.DrawIcon(drawing, Icon, new(RenderSize), Foreground, Brushes.Transparent);
}
