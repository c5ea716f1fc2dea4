/*
 * Checks the workspace navigation fade logic and workspace/project serialization defaults,
 * reporting each expectation through the supplied assert callback. One FadeState is driven through
 * a timeline of millisecond timestamps, so state carries from one check to the next and the order
 * of Update calls matters. The remaining checks deserialize fixed JSON strings and roundtrip a
 * HubProject to confirm defaults and saved preferences.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MitaFen.Core;
using App.Host;
using Localization;
namespace Launcher;

internal static class WorkspaceAutoHideChecks
{
    internal static void RunChecks(Action<bool, string> assert)
    {
        var controller = new FadeState();
        controller.Update(0, 5, false, false, true);
        controller.Update(60_000, 5, false, false, true);
        assert(!controller.Hidden, "manual workspace switches leave navigation key-owned without pointer activity");
        // Timing restarts from this call: 65_009 is 4999 ms later and stays visible, while 65_010
        // is exactly 5000 ms later and must hide, so five seconds is the inclusive boundary.
        controller.Update(60_010, 5, false, false, false);
        controller.Update(65_009, 5, false, false, false);
        assert(!controller.Hidden, "ordinary dashboard motion keeps navigation visible before idle timeout");
        controller.Update(65_010, 5, false, false, false);
        assert(controller.Hidden, "selected auto-hide collapses the workspace rail after the timeout");
        // Two further 100 ms steps after hiding are expected to bring opacity to 0.
        controller.Update(65_110, 5, false, false, false);
        controller.Update(65_210, 5, false, false, false);
        assert(controller.Opacity == 0, "collapsed workspace navigation releases its hover target geometry");
        // Of the next three calls, only the one with the fourth argument true is expected to
        // reveal the rail; the third or fifth argument alone leaves it hidden.
        controller.Update(65_310, 5, false, false, true);
        assert(controller.Hidden, "actual pointer motion does not reveal an automatically collapsed rail");
        controller.Update(65_410, 5, true, false, true);
        assert(controller.Hidden, "rail remains collapsed outside the activation zone");
        controller.Update(65_510, 5, false, true, true);
        assert(!controller.Hidden, "edge hover reveals the hidden workspace rail");
        controller.Update(70_000, 5, true, false, false);
        assert(!controller.Hidden, "interactive child keeps rail revealed without scroll-handler availability");
        // 75_001 is 5001 ms after the 70_000 update, so the rail is expected to hide again.
        controller.Update(75_001, 5, false, false, false);
        assert(controller.Hidden, "workspace navigation auto-hides after five seconds of inactivity");
        controller.Update(75_002, 5, false, true, false);
        assert(!controller.Hidden, "mouse movement reveals the hidden workspace navigation");
        // A zero second argument must keep the rail visible even 15 s after the last reveal.
        controller.Update(90_000, 0, false, false, false);
        assert(!controller.Hidden, "disabled automatic hide removes the workspace navigation timeout");
        // Reset clears prior state, so the final update must yield a visible rail at full opacity.
        controller.Reset();
        controller.Update(100_000, 5, false, false, false);
        assert(!controller.Hidden && controller.Opacity == 1, "disabled automatic hide restores visible workspace navigation");
        assert(!new Workspace().AutoHide && !new Workspace().AutoHideToolbar, "workspaces default to persistent toolbar and cards");
        // The same legacy JSON from UiStrings.Ib() is read here as a Workspace and below as a
        // HubProject, expecting no card auto-hide and a 5-second duration.
        assert(!JsonSerializer.Deserialize<Workspace>(UiStrings.Ib())!.AutoHide, "legacy workspace retains persistent cards and toolbar");
        assert(JsonSerializer.Deserialize<Workspace>(UiStrings.rR())!.AutoHide, "independent card preference roundtrips");
        HubProject legacy = JsonSerializer.Deserialize<HubProject>(UiStrings.Ib())!;
        assert(legacy.WorkspaceAutoHideSeconds == 5, "legacy projects retain the five-second default");
        // Using 30 rather than the default 5 means a roundtrip that dropped the field would fail.
        var expected = new HubProject { WorkspaceAutoHideSeconds = 30 };
        assert(JsonSerializer.Deserialize<HubProject>(JsonSerializer.Serialize(expected))!.WorkspaceAutoHideSeconds == 30, "auto-hide duration roundtrips as a project preference");
    }
}
