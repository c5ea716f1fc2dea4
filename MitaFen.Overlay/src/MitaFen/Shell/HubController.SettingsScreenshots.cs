using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MitaFen.Shell;

internal sealed partial class HubController
{
    /// <summary>
    /// The help panel's window key.
    /// </summary>
    private static string LeftKey => Localization.UiStrings.Help();

    /// <summary>
    /// The first help topic, which an unknown topic also falls back to, is the one the first-run
    /// prompt opens.
    /// </summary>
    private static string TutorialTopicId => HelpTopics[0].Id;

    /// <summary>
    /// A hand panel's mount relative to the palm or ray pose until one is stored: that hand's
    /// anchor, as the wrist's default mount, raised by half the largest hand panel height plus the
    /// floating-panel gap, so it clears the hand.
    /// </summary>
    private Matrix4x4 GetDefaultHandMount(int hand) => global::App.Controls.MatrixMath.Translate(CreateHandAnchorPose(hand, hands[hand].Palm != null), 0f, HandMaxHeight / 2f + FloatingPanelGap, 0f);

    private static IEnumerable<DependencyObject> EnumerateVisualDescendants(DependencyObject root)
    {
        for (int index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, index);
            yield return child;
            foreach (DependencyObject descendant in EnumerateVisualDescendants(child)) yield return descendant;
        }
    }

    /// <summary>
    /// A full-surface wrist view's actions are enabled only while the information lens (the wrist
    /// detail) is open, and only while the extension that declares the action may invoke it.
    /// </summary>
    private bool InformationLensOpen(MitaFen.Extensions.ExtensionLive live, string actionId) => wristDetailOpen && CanInvokeAction(live, actionId, null);

    private void InformationLensToggle() => SetDetailOpen(!wristDetailOpen);

    /// <summary>
    /// Saves the settings panel as the next numbered PNG of the export and lists it in the index.
    /// </summary>
    private static void CaptureScreenshot(string name, ref DirectoryScan scan)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(scan.Owner.GetSettingsBitmap()));
        var file = (++scan.Depth2).ToString(Localization.UiStrings.fn()) + "-" + name + Localization.UiStrings.IZ();
        using (var stream = File.Create(Path.Combine(scan.directory, file))) encoder.Save(stream);
        scan.files.Add(file);
    }

    /// <summary>
    /// Captures the current settings page from the top, then one OpacityHeight further each shot
    /// until its bottom is on screen.
    /// </summary>
    private static void CaptureScrollSequence(string name, ref DirectoryScan scan)
    {
        var hub = scan.Owner;
        int category = hub.ComponentCategory;
        hub.componentScroll[category] = 0;
        // One render at scroll 0 comes before componentScrollMax is read.
        hub.GetSettingsBitmap();
        for (int step = 0; ; step++)
        {
            hub.componentScroll[category] = Math.Min(step * OpacityHeight, hub.componentScrollMax);
            CaptureScreenshot(name + step, ref scan);
            if (hub.componentScroll[category] >= hub.componentScrollMax) break;
        }
    }
}
