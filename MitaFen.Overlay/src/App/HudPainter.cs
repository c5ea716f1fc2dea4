/*
 * Records one HUD frame into a DrawingVisual through a DrawingContext that the constructor opens,
 * optionally starting with a bordered panel. Each drawing call paints a status icon, avatar, text,
 * image, button or text field in painter coordinates. Interactive elements also append a HitRegion
 * to Hits with their bounds and callbacks, so a caller can route input after painting. Control
 * colours follow the single pointer and the extra pointers list, optionally animated through the
 * ValueAnimator. Text goes through Localize and then DrawFormattedText. Each method pops every
 * transform or clip it pushes before it returns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using App.Controls;
using Launcher;
using Localization;
using MitaFen.Core;

namespace App {
internal sealed partial class HudPainter
{
    private readonly ThemePalette theme;
    /// <summary>
    /// Filled in paint order; every hit here is added during a draw call, so the list only covers
    /// what has been painted so far.
    /// </summary>
    public List<HitRegion> Hits { get; } = new();
    /// <summary>
    /// Opened from visual in the constructor; every draw call writes into it, and WPF only commits
    /// the recorded content to the visual once the context is closed.
    /// </summary>
    private DrawingContext draw;
    private readonly int width;
    private readonly int height;
    private Point? pointer;
    private readonly bool pressed;
    /// <summary>
    /// Extra pointers checked besides pointer: any one inside a control's bounds makes it hover,
    /// and any of those that is down makes it pressed.
    /// </summary>
    private readonly IReadOnlyList<(Point Point, bool Pressed)> pointers;
    /// <summary>
    /// Passed as the pixels-per-dip argument to every FormattedText and also included in the shadow
    /// cache key.
    /// </summary>
    private readonly int density;
    private readonly double fontScale;
    /// <summary>
    /// Optional; when null, control brushes are created directly instead of being animated.
    /// </summary>
    private readonly ValueAnimator motion;
    private readonly string motionScope;
    private readonly double motionTime;
    private readonly Stack<(int Start, Point? Pointer)> regions = new();
    private int regionHitStart;
    private Point? regionPointer;
    internal static double RasterMilliseconds;
    [ThreadStatic] internal static Func<DrawingGroup, int, int, int, BitmapSource> DeferRaster;
    [ThreadStatic] internal static Func<LayeredSurface, BitmapSource> DeferScene;
    private string scrollLayer;
    private Rect scrollViewport;
    private Vector scrollOffset;
    private bool scrollCopy;
    internal const double ListScrollbarWidth = 14;

    /// <summary>
    /// Stretches the image to fill target exactly, with no aspect fitting and no hit region.
    /// </summary>
    internal void DrawImage(BitmapSource image, Rect target) => draw.DrawImage(image, target);

    /// <summary>
    /// A null image draws the unavailable status label at the target's top-left corner instead.
    /// </summary>
    internal void DrawImageWithHit(BitmapSource image, Rect target, string id, Action<float, float> activate, ExtensionViewTarget surfaceInput = null) {
        if (image == null) { DrawLabel(UiStrings.UiStatusUnavailable(), target.X, target.Y, 16); return; }
        // fit is the smaller axis scale, so the aspect ratio is kept and the image is centred. For
        // example, a 200x100 target with a 400x100 image gives sx 0.5, sy 1 and fit 0.5, so the
        // image is drawn 200x50 at a Y offset of 25.
        double sx = target.Width / image.PixelWidth, sy = target.Height / image.PixelHeight, fit = Math.Min(sx, sy);
        target = new(target.X + (target.Width - image.PixelWidth * fit) / 2, target.Y + (target.Height - image.PixelHeight * fit) / 2, image.PixelWidth * fit, image.PixelHeight * fit);
        draw.DrawImage(image, target);
        // surfaceInput takes precedence and registers a no-op activation, with the fitted rect as
        // InputBounds. Otherwise activate gets a hit whose id includes the bitmap's identity hash
        // and whose single-point activation passes y = 0.5.
        if (surfaceInput != null) Hits.Add(new(target, _ => { }, false, UiStrings.UiLocalImageInput() + id, null, false, UiStrings.HitDetails(), null) { SurfaceInput = surfaceInput, InputBounds = target });
        else if (activate != null) Hits.Add(new(target, x => activate(x, 0.5f), false, UiStrings.UiLocalImageInput() + id + UiStrings.RasterCacheImage() + RuntimeHelpers.GetHashCode(image), null, false, UiStrings.HitDetails(), null) { ActivatePoint = activate });
    }

    internal UiMetrics Metrics { get; }
    internal double FontScale => fontScale;
    /// <summary>
    /// Callers pass their accessibility flag as ignore, so true draws the value untranslated;
    /// ObserveText sees the final string either way.
    /// </summary>
    private string Localize(string value, bool ignore=false) { string text = ignore ? value : language.Translate(value); ObserveText?.Invoke(text); return text; }
    private FlowDirection TextFlow => language.RightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
    public bool OutlineText { get; set; }
    public bool SoftTextShadow { get; set; }
    /// <summary>
    /// Order matters: the cached soft shadow goes first, then the outline geometry, then the text
    /// on top. The shadow key holds everything that changes the laid-out text, including language
    /// revision, density and scale, so a change to any of these makes a new cache entry. The shadow
    /// is rendered 2 units lower in its own ClearType visual.
    /// </summary>
    private void DrawFormattedText(FormattedText text, Point origin) { if (SoftTextShadow) { string key = FormattableString.Invariant(FormattableStringFactory.Create(UiStrings.TextShadowKeyFormat(), language.Revision, density, fontScale, text.WidthIncludingTrailingWhitespace, text.Height, text.MaxTextWidth, text.MaxTextHeight, text.TextAlignment, text.Trimming, text.MaxLineCount, text.Text)); BlurCache.DrawCached(draw, key, origin, () => { DrawingVisual v = new(); using DrawingContext g = v.RenderOpen(); TextOptions.SetTextRenderingMode(v, TextRenderingMode.ClearType); g.DrawText(text, new(0, 2)); return v.Drawing; }); } if (OutlineText) draw.DrawGeometry(null, TextOutline, text.BuildGeometry(origin)); draw.DrawText(text, origin); }
    /// <summary>
    /// Read once when the painter is created; a language change later is not seen by this instance.
    /// </summary>
    private readonly Translator language = LocalizationManager.Current;

    private DrawingVisual visual = new();
    public List<global::App.Controls.ListRow> ReorderRegions { get; } = new();
    private readonly List<LayerState> sceneLayers = new();
    private double layerOpacity = 1;

    /// <summary>
    /// A null themeDefinition falls back to ThemeDefinition.Default for palette, metrics and font
    /// scale alike.
    /// </summary>
    public HudPainter(int width, int height, bool panel = true, Point? pointer = null, bool pressed = false, int density = 2, IReadOnlyList<(Point Point, bool Pressed)> pointers = null, ValueAnimator motion = null, string motionScope = "", double motionTime = 0, ThemeDefinition themeDefinition = null)
    {
        theme = (themeDefinition ?? ThemeDefinition.Default).Palette;
        Metrics = (themeDefinition ?? ThemeDefinition.Default).Metrics;
        fontScale = (themeDefinition ?? ThemeDefinition.Default).FontScale;
        this.motion = motion;
        this.motionScope = motionScope;
        this.motionTime = motionTime;
        this.pointers = pointers;
        this.pointer = pointer;
        this.pressed = pressed;
        this.density = density;
        // Grayscale mode applies to this visual; the shadow visual in DrawFormattedText sets its
        // own ClearType mode.
        TextOptions.SetTextRenderingMode(visual, TextRenderingMode.Grayscale);
        this.width = width;
        this.height = height;
        draw = visual.RenderOpen();
        if (panel)
        {
            // Inset by 1 on every side so the 1-unit border stays inside the width by height
            // surface.
            draw.DrawRoundedRectangle(
                CreateBrush(theme.Panel),
                new Pen(CreateBrush(theme.Border), 1),
                new Rect(1, 1, width - 2, height - 2),
                Metrics.PanelRadius,
                Metrics.PanelRadius);
        }
    }

    /// <summary>
    /// The text is compared with status strings to choose a glyph drawn in local coordinates after
    /// translating to (x, y); any unmatched text gets the app glyph.
    /// </summary>
    public void DrawIcon(string text, double x, double y)
    {
        // Returns before the transform push, so no Pop is needed on this path.
        if (text == UiStrings.UiStatusWorking()) { DrawIconWithShadow(UiStrings.UiStatusWorking(), new Rect(x, y, 24, 24)); return; }
        draw.PushTransform(new TranslateTransform(x, y));
        Pen icon = new(CreateBrush(theme.Text), 1.5) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        // The attention blocks encode the state: Connected draws the first block, Connecting the
        // second, and Disconnected both.
        if (text == UiStrings.UiStatusConnected() || text == UiStrings.UiStatusConnecting() || text == UiStrings.UiStatusDisconnected())
        {
            draw.DrawGeometry(null, icon, IconRenderer.ParseGeometry(UiStrings.AssetSymbolNetworkPath()));
            if (text == UiStrings.UiStatusConnected() || text == UiStrings.UiStatusDisconnected()) draw.DrawRoundedRectangle(CreateBrush(theme.Attention), null, new(1, 12, 5, 8), 2, 2);
            if (text == UiStrings.UiStatusConnecting() || text == UiStrings.UiStatusDisconnected()) draw.DrawRoundedRectangle(CreateBrush(theme.Attention), null, new(11, 5, 7, 5), 2, 2);
        }
        else if (text == UiStrings.UiStatusContext())
        {
            draw.DrawEllipse(null, icon, new(10,14), 6, 4); draw.DrawLine(icon, new(10,14), new(10,7)); draw.DrawEllipse(CreateBrush(theme.Attention), null, new(10,6), 3, 3); draw.DrawGeometry(null, icon, IconRenderer.ParseGeometry(UiStrings.AssetSymbolScreenStand()));
        }
        else if (text == UiStrings.UiStatusClosing())
        {
            draw.DrawEllipse(null, icon, new(12,13), 11, 11); DrawLabel(UiStrings.AssetSymbolWindowMinimize(), 2, 6, 11, null, 0, false, true);
        }
        else if (text == UiStrings.UiStatusRestoring())
        {
            draw.DrawEllipse(null, icon, new(12,13), 11, 11); DrawLabel(UiStrings.AssetSymbolWindowRestore(), 2, 6, 11, null, 0, false, true);
        }
        else if (text == UiStrings.UiStatusPrevious() || text == UiStrings.UiStatusNext())
        {
            // DrawTextAndMeasure's default preserveFontScale is false here, so the arrow keeps
            // size 15 whatever the theme font scale; exactVisibleBounds centres the symbol's
            // actual ink.
            draw.DrawEllipse(null, icon, new(12,13), 11, 11); DrawTextAndMeasure(text == UiStrings.UiStatusPrevious() ? UiStrings.AssetSymbolPrevious() : UiStrings.AssetSymbolNext(), new(1, 2, 22, 22), 15, null, TextAlignment.Center, true, true);
        }
        else
        {
            draw.DrawGeometry(null, icon, IconRenderer.ParseGeometry(UiStrings.AssetSymbolAppPath()));
        }
        // Undoes the translate pushed for every branch except the working icon.
        draw.Pop();
    }

    /// <summary>
    /// Draws in a local box about 200 units wide, translated to (x, y); phase is measured in
    /// cycles, so it drives the accent pulse and the stick tilt.
    /// </summary>
    public void DrawAvatar(string state, double x, double y, double phase = 0, bool steady = false, bool mirrored = false, bool caption = true)
    {
        draw.PushTransform(new TranslateTransform(x, y));
        Pen outline = new(CreateBrush(theme.Text), 2);
        SolidColorBrush body = CreateBrush(UiStrings.AvatarBodyColor());
        SolidColorBrush shell = CreateBrush(UiStrings.AvatarShellColor());
        SolidColorBrush accent = CreateBrush(theme.Attention);
        // Opacity ranges from 0.5 to 1: phase 0.25 gives sin(pi/2) = 1 and opacity 1, while phase
        // 0.75 gives 0.5.
        accent.Opacity = steady ? 1 : 0.75 + 0.25 * Math.Sin(phase * Math.PI * 2);
        // Combined sets both trigger and stick, so both parts are highlighted together.
        bool trigger = state == UiStrings.UiStatusConnected() || state == UiStrings.UiStatusCombined() || state == UiStrings.UiStatusPad();
        bool stick = state == UiStrings.UiStatusContext() || state == UiStrings.UiStatusCombined();
        // Mirrors around x = 100 so the shapes stay inside the same box; it is popped before the
        // caption so the text is not mirrored.
        if (mirrored) draw.PushTransform(new ScaleTransform(-1, 1, 100, 0));
        draw.DrawGeometry(shell, outline, IconRenderer.ParseGeometry(UiStrings.AssetSymbolAvatarShell()));
        draw.DrawGeometry(state == UiStrings.UiStatusConnecting() ? accent : body, outline, IconRenderer.ParseGeometry(UiStrings.AssetSymbolAvatarGrip()));
        draw.DrawEllipse(shell, outline, new(102, 48), 47, 25);
        draw.DrawRoundedRectangle(trigger ? accent : body, null, new(78, 90, 18, 38), 7, 7);
        draw.DrawEllipse(body, outline, new(91, 49), 17, 9);
        // The stick head moves by up to 7 units each way; tilt stays 0 when the stick is not
        // highlighted.
        double tilt = stick ? Math.Sin(phase * Math.PI * 2) * 7 : 0;
        draw.DrawLine(new(stick ? accent : CreateBrush(theme.Text), 4), new(91, 49), new(91, 36 + tilt));
        draw.DrawEllipse(stick ? accent : body, outline, new(91, 33 + tilt), 14, 7);
        draw.DrawEllipse(body, null, new(126, 40), 5, 4);
        draw.DrawEllipse(body, null, new(125, 55), 5, 4);
        if (stick) draw.DrawGeometry(null, new Pen(accent, 2), IconRenderer.ParseGeometry(UiStrings.AssetSymbolAvatarStickArc()));
        if (trigger) draw.DrawLine(new(accent, 2), new(87, 109), new(43, 109));
        if (state == UiStrings.UiStatusConnecting()) draw.DrawLine(new(accent, 2), new(143, 70), new(177, 70));
        if (state == UiStrings.UiStatusPad()) draw.DrawGeometry(null, new Pen(accent, 2), IconRenderer.ParseGeometry(UiStrings.AssetSymbolAvatarPad()));
        if (state == UiStrings.UiStatusHold())
        {
            draw.DrawEllipse(accent, outline, new(100, 121), 18, 18);
            draw.DrawLine(outline, new(100, 121), new(100, 109));
        }
        if (mirrored) draw.Pop();
        if (caption)
        {
            // Any state not listed falls through to the default caption.
            string title = state == UiStrings.UiStatusCombined() ? UiStrings.AvatarCaptionCombined() : state == UiStrings.UiStatusContext() ? UiStrings.AvatarCaptionContext() : state == UiStrings.UiStatusConnecting() ? UiStrings.AvatarCaptionConnecting() : state == UiStrings.UiStatusPad() ? UiStrings.AvatarCaptionPad() : state == UiStrings.UiStatusHold() ? UiStrings.AvatarCaptionHold() : UiStrings.AvatarCaptionDefault();
            DrawCenteredText(title, 100, 177, 230, 18, null, false);
            if (state == UiStrings.UiStatusCombined()) DrawCenteredText(UiStrings.AvatarHintCombined(), 100, 205, 230, 15, theme.Muted, false);
        }
        draw.Pop();
    }

    /// <summary>
    /// Wraps to at most 3 lines with a character ellipsis; a maximumHeight of 0 or less leaves the
    /// height unlimited.
    /// </summary>
    public void DrawWrappedText(string text, double x, double y, double w, int font = 14, bool accessibility = false, double maximumHeight = 0)
    {
        FormattedText value = new(Localize(text, accessibility), language.Culture, TextFlow, new(language.FontFamily), font * fontScale, CreateBrush(theme.Text), density);
        value.MaxTextWidth = w;
        value.MaxLineCount = 3;
        if (maximumHeight > 0) value.MaxTextHeight = maximumHeight;
        value.Trimming = TextTrimming.CharacterEllipsis;
        DrawFormattedText(value, new(x, y));
    }

    /// <summary>
    /// x is the horizontal centre: the layout box starts at x - w / 2 and centres each line inside
    /// width w, up to 3 lines.
    /// </summary>
    public void DrawCenteredText(string text, double x, double y, double w, int font = 18, string color = null, bool accessibility = false)
    {
        FormattedText value = new(Localize(text, accessibility), language.Culture, TextFlow, new(language.FontFamily), font * fontScale, CreateBrush(color ?? theme.Text), density);
        value.MaxTextWidth = w;
        value.MaxLineCount = 3;
        value.TextAlignment = TextAlignment.Center;
        DrawFormattedText(value, new(x - w / 2, y));
    }

    /// <summary>
    /// The text argument is used as the fill colour and border as the 1-unit pen colour; null
    /// bounds covers the whole painter inset by 1. The radius is fixed at 12 instead of coming from
    /// Metrics.
    /// </summary>
    public void DrawRoundedFrame(string text, string border, Rect? bounds = null) => draw.DrawRoundedRectangle(CreateBrush(text), new Pen(CreateBrush(border), 1), bounds ?? new Rect(1, 1, width - 2, height - 2), 12, 12);
    /// <summary>
    /// Creates a new brush on every call from the parsed colour string.
    /// </summary>
    public static SolidColorBrush CreateBrush(string value) => new(ThemeHelper.ParseColor(value));

    /// <summary>
    /// Right-aligned within bounds.Width on one ellipsised line, drawn from the top-left with no
    /// vertical centring.
    /// </summary>
    public void DrawSingleLineText(string value, Rect bounds, int font = 14, string color = null, bool accessibility = false)
    {
        FormattedText text = new(Localize(value, accessibility), language.Culture, TextFlow, new(language.FontFamily), font * fontScale, CreateBrush(color ?? theme.Text), density) { MaxTextWidth = bounds.Width, MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis, TextAlignment = TextAlignment.Right };
        DrawFormattedText(text, bounds.TopLeft);
    }

    /// <summary>
    /// With maximumWidth 0 no width limit or trimming applies; preserveFontScale false uses the raw
    /// font size.
    /// </summary>
    public void DrawLabel(string value, double x, double y, int font = 14, string color = null, double maximumWidth = 0, bool accessibility = false, bool preserveFontScale = true)
    {
        FormattedText text = new(Localize(value, accessibility), language.Culture, TextFlow, new(language.FontFamily), font * (preserveFontScale ? fontScale : 1), CreateBrush(color ?? theme.Text), density);
        if (maximumWidth > 0) { text.MaxTextWidth = maximumWidth; text.MaxLineCount = 1; text.Trimming = TextTrimming.CharacterEllipsis; }
        DrawFormattedText(text, new(x, y));
    }

    public void DrawTextInRect(string value, Rect bounds, int font = 14, string color = null, TextAlignment alignment = TextAlignment.Left, bool accessibility = false, bool exactVisibleBounds = false)
    {
        // The width is clamped to at least 1 so empty or negative bounds still set a positive
        // MaxTextWidth.
        FormattedText text = new(Localize(value, accessibility), language.Culture, TextFlow, new(language.FontFamily), font * fontScale, CreateBrush(color ?? theme.Text), density) { MaxTextWidth = Math.Max(1, bounds.Width), MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis, TextAlignment = alignment };
        DrawFormattedText(text, CenterTextPosition(text, bounds, exactVisibleBounds));
    }

    /// <summary>
    /// Aligns by the ink bounds from BuildGeometry rather than the line box, and returns those ink
    /// bounds in painter coordinates. With bounds (0,0,100,20), ink at X 1, width 40, Y 5 and
    /// height 10, centred alignment gives x = 0 + 30 - 1 = 29 and y = 0 + 5 - 5 = 0, and the method
    /// returns (30,5,40,10).
    /// </summary>
    internal Rect DrawTextAndMeasure(string text, Rect bounds, int font, string color = null, TextAlignment alignment = TextAlignment.Center, bool exactVisibleBounds = false, bool accessibility = false, bool preserveFontScale = false)
    {
        FormattedText value = new(Localize(text, accessibility), language.Culture, TextFlow, new(language.FontFamily), font * (preserveFontScale ? fontScale : 1), CreateBrush(color ?? theme.Text), density) { MaxTextWidth = Math.Max(1, bounds.Width), MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis };
        Rect visible = value.BuildGeometry(new()).Bounds;
        // Text with no ink, such as whitespace, is drawn at the top-left and the bounds are
        // returned unchanged.
        if (visible.IsEmpty) { DrawFormattedText(value, bounds.TopLeft); return bounds; }
        double x = alignment == TextAlignment.Right ? bounds.Right - visible.Width - visible.X : alignment == TextAlignment.Center ? bounds.X + (bounds.Width - visible.Width) / 2 - visible.X : bounds.X - visible.X, y = exactVisibleBounds ? bounds.Y - visible.Y : bounds.Y + (bounds.Height - visible.Height) / 2 - visible.Y;
        DrawFormattedText(value, new(x, y));
        return new(x + visible.X, y + visible.Y, visible.Width, visible.Height);
    }

    /// <summary>
    /// By default this centres the line-box height vertically and leaves X at the left edge,
    /// because horizontal alignment is handled by the text's own MaxTextWidth layout.
    /// </summary>
    private static Point CenterTextPosition(FormattedText text, Rect bounds, bool exactVisibleBounds) {
        Point point = new(bounds.X, bounds.Y + (bounds.Height - text.Height) / 2);
        // Ink-based centring is applied vertically always, and horizontally only for centred text;
        // empty ink keeps the line-box position.
        if (exactVisibleBounds) {
            Rect visible = text.BuildGeometry(new()).Bounds;
            if (!visible.IsEmpty) {
                point.Y = bounds.Y + (bounds.Height - visible.Height) / 2 - visible.Y;
                if (text.TextAlignment == TextAlignment.Center) point.X = bounds.X + (bounds.Width - visible.Width) / 2 - visible.X;
            }
        }
        return point;
    }
    /// <summary>
    /// Precedence is disabled, then hover (pressed when a hovering pointer is down), then active,
    /// then normal.
    /// </summary>
    private SolidColorBrush GetControlBrush(Rect bounds, bool active, bool enabled = true)
    {
        bool hover = pointer.HasValue && bounds.Contains(pointer.Value);
        // The main pointer only counts as pressed when it is also inside the bounds.
        bool pressed = hover && this.pressed;
        if (pointers != null) foreach ((Point point, bool down) in pointers) if (bounds.Contains(point)) { hover = true; pressed |= down; }
        string color = !enabled ? theme.DisabledControl : hover ? pressed ? theme.Pressed : theme.Hover : active ? theme.Selected : theme.Control;
        // The animation key combines scope, a fill tag and the invariant bounds string, so a
        // control that moves or resizes starts a separate colour track.
        SolidColorBrush brush = motion?.AnimateColor(motionScope + UiStrings.RenderFillKey() + bounds.ToString(CultureInfo.InvariantCulture), color, motionTime) ?? CreateBrush(color);
        return brush;
    }

    private Pen GetControlPen(Rect bounds, bool active, bool attention = false)
    {
        // Attention outranks active; the border key differs from the fill key, so the two animate
        // independently.
        string color = attention ? theme.Attention : active ? theme.SelectedBorder : theme.ControlBorder;
        return new(motion?.AnimateColor(motionScope + UiStrings.RenderBorderKey() + bounds.ToString(CultureInfo.InvariantCulture), color, motionTime) ?? CreateBrush(color), 1);
    }

    public void DrawButton(string title, Rect bounds, Action action, bool active = false, bool enabled = true, bool showBorder = false, bool centered = true, int font = 14, bool trimming = true, bool accessibilityTitle = false, bool forceDual = false, bool dual = false, string textColor = null)
    {
        // The border is treated as active or attention only while the button is enabled.
        draw.DrawRoundedRectangle(GetControlBrush(bounds, active, enabled), GetControlPen(bounds, active && enabled, showBorder && enabled), bounds, Metrics.ControlRadius, Metrics.ControlRadius);
        string value = Localize(title, accessibilityTitle); FormattedText text = new(value, language.Culture, TextFlow, new(language.FontFamily), font * fontScale, CreateBrush(enabled ? textColor ?? theme.Text : theme.Disabled), density);
        // Shrinks an overly tall line to fit the height minus 4. A 20-high button whose text
        // measures 24 at size 14 becomes 14 * 16 / 24, about 9.33.
        if (!forceDual && text.Height > bounds.Height - 4) text.SetFontSize(font * fontScale * (bounds.Height - 4) / text.Height);
        // Leaves 8 units of padding on each side, matching the text box passed to
        // CenterTextPosition below.
        text.MaxTextWidth = Math.Max(1, bounds.Width - 16);
        if (!forceDual) text.MaxLineCount = 1;
        text.Trimming = trimming && !forceDual ? TextTrimming.CharacterEllipsis : TextTrimming.None;
        if (centered) text.TextAlignment = TextAlignment.Center;
        // Soft shadow is suppressed for button text and then restored; dual is passed as
        // exactVisibleBounds.
        bool previousShadow = SoftTextShadow; SoftTextShadow = false; DrawFormattedText(text, CenterTextPosition(text, new(bounds.X + 8, bounds.Y, Math.Max(1, bounds.Width - 16), bounds.Height), dual)); SoftTextShadow = previousShadow;
        // Disabled buttons register no hit; the untranslated title is used as the hit id.
        if (enabled) Hits.Add(new(bounds, _ => action(), false, title, null, false, UiStrings.HitDetails(), null));
    }

    public void DrawTextField(string title, Rect bounds, Action action, bool active, string details, TextEditBuffer buffer = null, Action changed = null, Func<TextEditBuffer> currentBuffer = null, bool multiline = false, bool dual = false)
    {
        if (multiline) { DrawMultilineField(title, bounds, action, active, details, buffer, changed, currentBuffer); return; }
        draw.DrawRoundedRectangle(GetControlBrush(bounds, false), GetControlPen(bounds, active), bounds, Metrics.ControlRadius, Metrics.ControlRadius);
        // Dual layout uses size 14 instead of 18 before scaling.
        double inputFont = (dual ? 14 : 18) * fontScale;
        // The title is user input, so it is never translated.
        FormattedText raw = new(Localize(title, true), language.Culture, TextFlow, new(language.FontFamily), inputFont, CreateBrush(theme.Text), density);
        Dictionary<int, double> measured = new();
        // Caches caret x positions per index and clamps the index to the range 0 to title.Length.
        double Measure(int index) => measured.TryGetValue(index, out double value) ? value : measured[index] = HitTestTextPosition(raw, Math.Max(0, Math.Min(title.Length, index))).X;
        double caretX = Measure(buffer?.Caret ?? title.Length);
        // Scrolls only while active so the caret stays in view. With width 200 and the caret at
        // 250, the offset is 86 and the caret lands 164 into the 168-wide clip.
        double offset = active ? Math.Max(0, caretX - (bounds.Width - 36)) : 0;
        Rect clip = new(bounds.X + 16, bounds.Y + 4, Math.Max(1, bounds.Width - 32), Math.Max(1, bounds.Height - 8));
        // In dual mode, text narrower than the clip is centred by making the offset negative,
        // which shifts it right.
        double textCenterOffset = dual ? Math.Max(0, (clip.Width - raw.WidthIncludingTrailingWhitespace) / 2) : 0;
        offset -= textCenterOffset;
        draw.PushClip(new RectangleGeometry(clip));
        // Highlights the selection from Start to Start + Length at the same scroll offset as the
        // text.
        if (buffer != null && buffer.Length > 0) draw.DrawRectangle(CreateBrush(theme.Selected), null, new(clip.X + Measure(buffer.Start) - offset, clip.Y, Math.Max(0, Measure(buffer.Start + buffer.Length) - Measure(buffer.Start)), clip.Height));
        // Only inactive fields are trimmed with an ellipsis; an active field shows the full text
        // scrolled by offset.
        if (!active) { raw.MaxTextWidth = clip.Width; raw.MaxLineCount = 1; raw.Trimming = TextTrimming.CharacterEllipsis; }
        DrawFormattedText(raw, new(clip.X - offset, bounds.Y + (bounds.Height - raw.Height) / 2));
        if (active) draw.DrawLine(new(CreateBrush(theme.Attention), 1.5), new(clip.X + caretX - offset, bounds.Y + 10), new(clip.X + caretX - offset, bounds.Bottom - 10));
        draw.Pop();
        // Runs action first, so a buffer created by activation can be picked up through
        // currentBuffer, which is preferred over the captured one. x is a fraction of the bounds
        // width, converted to text space by removing the 16 padding and adding the paint-time
        // offset; width 200, x 0.5 and offset 0 give 84. A linear scan picks the nearest caret
        // index, and ties keep the lower index.
        void MoveCaretHorizontal(float x)
        {
            action();
            TextEditBuffer target = currentBuffer?.Invoke() ?? buffer;
            if (target == null) return;
            double point = x * bounds.Width - 16 + offset;
            int index = 0;
            for (int i = 1; i <= title.Length; i++) if (Math.Abs(Measure(i) - point) < Math.Abs(Measure(index) - point)) index = i;
            target.Move(index, false);
            changed?.Invoke();
        }
        // details serves as both the hit id and its details text.
        Hits.Add(new(bounds, MoveCaretHorizontal, false, details, null, false, details, null));
    }

    /// <summary>
    /// Wraps at the inner width and scrolls vertically so the caret's bottom stays inside the inner
    /// box while active.
    /// </summary>
    private void DrawMultilineField(string title, Rect bounds, Action action, bool active, string details, TextEditBuffer buffer, Action changed, Func<TextEditBuffer> currentBuffer) {
        draw.DrawRoundedRectangle(GetControlBrush(bounds, false), GetControlPen(bounds, active), bounds, Metrics.ControlRadius, Metrics.ControlRadius);
        Rect inner = new(bounds.X + 16, bounds.Y + 8, Math.Max(1, bounds.Width - 32), Math.Max(1, bounds.Height - 16));
        // The appended token makes index title.Length fall on a laid-out character instead of past
        // the end of the text.
        FormattedText text = new(title + UiStrings.CaretToken(), language.Culture, TextFlow, new(language.FontFamily), 18 * fontScale, CreateBrush(theme.Text), density) { MaxTextWidth = inner.Width };
        Dictionary<int, Rect> glyphs = new();
        Rect Glyph(int index) => glyphs.TryGetValue(index, out Rect value) ? value : glyphs[index] = HitTestTextPosition(text, index);
        Rect caret = Glyph(buffer?.Caret ?? title.Length);
        double offset = active ? Math.Max(0, caret.Bottom - inner.Height) : 0;
        draw.PushClip(new RectangleGeometry(inner));
        // After this translate, highlight, text and caret are all drawn in text coordinates
        // shifted up by offset.
        draw.PushTransform(new TranslateTransform(inner.X, inner.Y - offset));
        // BuildHighlightGeometry can return null, so nothing is drawn in that case.
        if (buffer != null && buffer.Length > 0) { Geometry highlight = text.BuildHighlightGeometry(new(), buffer.Start, buffer.Length); if (highlight != null) draw.DrawGeometry(CreateBrush(theme.Selected), null, highlight); }
        DrawFormattedText(text, new());
        if (active) draw.DrawLine(new(CreateBrush(theme.Attention), 1.5), new(caret.Left, caret.Top), new(caret.Left, caret.Bottom));
        // Pops the translate and then the clip, in reverse of the push order.
        draw.Pop(); draw.Pop();
        void MoveCaretToPoint(float x, float y)
        {
            action();
            TextEditBuffer target = currentBuffer?.Invoke() ?? buffer;
            if (target == null) return;
            // Maps fractional hit coordinates to text space by removing the 16 and 8 padding and
            // adding the vertical scroll offset.
            Point point = new(x * bounds.Width - 16, y * bounds.Height - 8 + offset);
            int index = 0;
            double best = double.MaxValue;
            for (int i = 0; i <= title.Length; i++)
            {
                Rect glyph = Glyph(i);
                // Measures squared distance from each caret position's left edge and vertical
                // centre, so the nearest line wins before the nearest column.
                double dx = glyph.Left - point.X, dy = (glyph.Top + glyph.Bottom) / 2 - point.Y;
                double distance = dx * dx + dy * dy;
                if (distance < best) { best = distance; index = i; }
            }
            target.Move(index, false);
            changed?.Invoke();
        }
        // Single-point activation aims at the vertical middle; ActivatePoint below passes both
        // coordinates.
        void MoveCaret(float x) => MoveCaretToPoint(x, 0.5f);
        Hits.Add(new(bounds, MoveCaret, false, details, null, false, details, null) { ActivatePoint = MoveCaretToPoint });
    }
}
}
