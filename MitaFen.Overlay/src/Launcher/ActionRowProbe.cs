/*
 * Drives an ExpanderCard row through its rest, hover, pressed, action-hover, restored and disabled
 * looks, then renders it and checks the pixel colours that result. It gets two non-public static
 * DependencyPropertyKey fields from UIElement and ButtonBase by reflection, using field names
 * taken from UiStrings. With these keys it can force read-only state properties on the heading,
 * the header and the last action child without a real mouse. After each state change, pump lets
 * layout and rendering catch up before SampleEdges reads the left and right pixels. CheckUniform
 * and the colour comparisons report through check, and the finally block clears every forced
 * value.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Localization;

namespace Launcher;

internal static class ActionRowProbe
{
    internal static void RunProbe(
        ExpanderCard row,
        Action<bool, string> check,
        Action pump,
        Action<string> log,
        FrameworkElement? viewport = null)
    {
        // The null-forgiving casts mean that a missing field throws before any state is forced, so
        // the finally block never runs with unassigned keys.
        DependencyPropertyKey hoverKey = (DependencyPropertyKey)typeof(UIElement)
            .GetField(UiStrings.HoverKeyFieldName(), BindingFlags.Static | BindingFlags.NonPublic)!
            .GetValue(null)!;
        DependencyPropertyKey pressedKey = (DependencyPropertyKey)typeof(ButtonBase)
            .GetField(UiStrings.PressedKeyFieldName(), BindingFlags.Static | BindingFlags.NonPublic)!
            .GetValue(null)!;
        // Only the last child of Actions is probed; when there are no children, action is null and
        // the action-hover step and its cleanup are skipped.
        FrameworkElement? action = row.Actions.Children.Count <= 0
            ? null
            : (FrameworkElement)row.Actions.Children[row.Actions.Children.Count - 1];

        try
        {
            SetState(false, false, false, false);
            uint[] rest = SampleEdges();
            CheckUniform(rest, UiStrings.RestStateLabel());
            SetState(true, true, false, false);
            uint[] hover = SampleEdges();
            CheckUniform(hover, UiStrings.HoverStateLabel());
            // Each state is compared on the left pixel only, because CheckUniform has already
            // required the left and right pixels to match.
            check(hover[0] != rest[0], UiStrings.HoverChangesColorCheck());
            log(UiStrings.HoverLogMessage());
            SetState(true, true, true, false);
            uint[] pressed = SampleEdges();
            CheckUniform(pressed, UiStrings.PressedStateLabel());
            check(pressed[0] != hover[0], UiStrings.PressedChangesColorCheck());
            log(UiStrings.PressedLogMessage());
            if (action != null)
            {
                SetState(true, false, false, true);
                CheckUniform(SampleEdges(), UiStrings.ActionHoverStateLabel());
                log(UiStrings.ActionHoverLogMessage());
            }

            // Going back to all-false must reproduce the exact rest colour, which shows that the
            // forced values leave no leftover styling.
            SetState(false, false, false, false);
            check(SampleEdges()[0] == rest[0], UiStrings.RestoredColorCheck());
            row.IsEnabled = false;
            pump();
            CheckUniform(SampleEdges(), UiStrings.DisabledStateLabel());
        }
        finally
        {
            // ClearValue removes the local value rather than writing false, so the properties
            // return to whatever the control would compute for itself.
            row.ClearValue(UIElement.IsEnabledProperty);
            row.Heading.ClearValue(hoverKey);
            row.Header.ClearValue(hoverKey);
            row.Header.ClearValue(pressedKey);
            action?.ClearValue(hoverKey);
            pump();
        }

        // Each call writes all the states together and then pumps, so a sample never sees a mix of
        // the previous and the new state.
        void SetState(bool headingHover, bool headerHover, bool headerPressed, bool actionHover = false)
        {
            row.Heading.SetValue(hoverKey, headingHover);
            row.Header.SetValue(hoverKey, headerHover);
            row.Header.SetValue(pressedKey, headerPressed);
            action?.SetValue(hoverKey, actionHover);
            pump();
        }

        uint[] SampleEdges()
        {
            FrameworkElement target = viewport ?? row.Heading;
            RenderTargetBitmap bitmap = new(
                (int)Math.Ceiling(target.ActualWidth),
                (int)Math.Ceiling(target.ActualHeight),
                96d,
                96d,
                PixelFormats.Pbgra32);
            bitmap.Render(target);
            // Without a viewport, pixel row 3 of the heading is sampled; with one, the heading's
            // vertical midpoint is mapped into viewport coordinates, e.g. a 40-high heading placed
            // at y=100 gives row 120.
            int sampleRow = viewport == null
                ? 3
                : (int)Math.Round(row.Heading.TranslatePoint(new Point(0d, row.Heading.ActualHeight / 2d), viewport).Y);
            uint[] left = new uint[1];
            uint[] right = new uint[1];
            // The left sample is taken at x=6 and the right at width-2, just inside each edge; a
            // stride of 4 fits one Pbgra32 pixel.
            bitmap.CopyPixels(new Int32Rect(6, sampleRow, 1, 1), left, 4, 0);
            bitmap.CopyPixels(new Int32Rect(bitmap.PixelWidth - 2, sampleRow, 1, 1), right, 4, 0);
            return new[] { left[0], right[0] };
        }

        void CheckUniform(uint[] pixels, string label)
        {
            // In a Pbgra32 pixel read as a little-endian uint, the top byte is alpha, so the test
            // also requires the colour to be fully opaque.
            check(pixels[0] == pixels[1] && pixels[0] >> 24 == 255u, label + UiStrings.UniformColorSuffix());
        }
    }
}
