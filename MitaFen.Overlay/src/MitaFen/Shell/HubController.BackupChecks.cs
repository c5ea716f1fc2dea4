/*
 * Exercises the hub's project persistence and configuration-history code against real files in a
 * scratch directory, and records each outcome as a PASS or FAIL line. RunAllBackupChecks saves
 * projects through HubController sessions and reopens them both in-process and in a child process.
 * For the child process, LoadProbeResult launches the executable, which runs SaveProbeResult and
 * reports back through a JSON file. It also drives corrupt and blocked files, a failing snapshot
 * write, the revision restore flow in RunRestoreScenario, legacy history restore and a connector
 * whose factory throws. AwaitTask pumps the dispatcher so background restore and backup tasks can
 * finish on the calling thread. The pass and fail counts are appended to a results file, and the
 * exit code is 1 when any check failed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using App;
using App.Controls;
using App.Host;
using Desktop;
using Launcher;
using MitaFen.Core;
using UiStrings = Localization.UiStrings;

namespace MitaFen.Shell;

internal sealed partial class HubController : IHeadsetSession, IDisposable
{
    /// <summary>
    /// Writes two owner snapshots with different write times beside a project file, then drives one
    /// HubController through reading, selecting, restoring and backing up revisions. Each assertion
    /// goes to r as (passed, message), and the scratch subfolder is deleted in finally even if a
    /// step throws.
    /// </summary>
    private static void RunRestoreScenario(string body, Action<bool, string> r)
    {
        // A fresh GUID per run keeps repeated runs from reusing a folder.
        var directory = Path.Combine(body, "Restore" + FormatGuid(Guid.NewGuid(), UiStrings.CM()));
        Directory.CreateDirectory(directory);
        try
        {
            var file = Path.Combine(directory, "m.hub.json");
            var ownership = new HubProject();
            // Names carry a non-ASCII character and a trailing NUL, and later checks compare them
            // exactly after load and restore, so any change in how such names are stored makes
            // those checks fail.
            ownership.Workspaces[0].Name = "Owned" + (char)0x65E7 + "\0";
            ProjectStore.Save(file + ".owner", ownership);
            // Explicit write times make revision ordering deterministic, and the "(2)" snapshot is
            // given the later time.
            File.SetLastWriteTimeUtc(file + ".owner", new(2026, 10, 20, 1, 2, 3, DateTimeKind.Utc));
            var replacement = new HubProject();
            replacement.Workspaces[0].Name = "Owned (2)" + (char)0x65E7 + "\0";
            ProjectStore.Save(file + ".owner (2)", replacement);
            File.SetLastWriteTimeUtc(file + ".owner (2)", new(2026, 10, 21, 1, 2, 3, DateTimeKind.Utc));
            var first = new HubProject();
            first.Workspaces[0].Name = "Alte" + (char)0x6A21 + "\0";
            ProjectStore.Save(file, first);
            using var s = new HubController(_ => { }, true, file, _ => { }, null, null, null, false);
            s.ApplySettingsPage(5);
            // Order matters: the read runs asynchronously, is waited on synchronously, and only
            // CompleteConfigurationRead publishes the results into configurationRevisions.
            s.BeginConfigurationRead();
            s.configurationRead.GetAwaiter().GetResult();
            s.CompleteConfigurationRead();
            // Requires both owned and non-owned revisions, and a list sorted newest first (each
            // CreatedAt is at least the next one's).
            r(s.configurationRevisions.Any(p => p.Owns) && s.configurationRevisions.Any(p => !p.Owns) &&
                s.configurationRevisions.Zip(s.configurationRevisions.Skip(1)).All(pair => pair.First.CreatedAt >= pair.Second.CreatedAt), "ownerã¨é¸æå¯è½ãªå±¥æ­´ãçæåä»æ¸ãããª" + (char)0x89E3);
            // The first restore call must not replace the active workspace: nothing may be pending
            // and the original name must remain.
            s.RestoreSelectedConfiguration();
            r(!s.restoreBackupPending && s.Active.Name == "Alte" + (char)0x6A21 + "\0", "åå¾©ä¸­ã«å¾©åãèªã¿è¾¼ã¾ãª" + (char)0x3044);
            // Exactly one non-owned revision is expected here (Single throws otherwise), and index
            // 0 is the newest because of the ordering checked above.
            var older = s.configurationRevisions.Single(p => !p.Owns);
            var latest = s.configurationRevisions[0];
            // Arming a restore of the older revision and then selecting a different revision must
            // cancel it, leaving nothing pending and the name unchanged.
            s.SelectConfigurationRevision(older.Id);
            s.RestoreSelectedConfiguration();
            s.SelectConfigurationRevision(latest.Id);
            r(!s.restoreBackupPending && s.Active.Name == "Alte" + (char)0x6A21 + "\0", "æ°ãããªä»æ¸ã¸ã®åå¾©æäºãéææ¸ã¿ã®ç¢ºèªå¾ã«å¾©ååå²ãèªã¿è¾¼ãã§ãã¾ã");
            s.SelectConfigurationRevision(older.Id);
            s.RestoreSelectedConfiguration();
            // Rendering fills settingsHits, and rows for both revisions must appear as hit labels.
            var frame = s.GetSettingsBitmap();
            r(s.settingsHits.Any(hit => hit.Label == FormatRevisionLabel(older)) &&
                s.settingsHits.Any(hit => hit.Label == FormatRevisionLabel(latest)), "å¾©ååå²ã®ä¸è¦§ãè¡ãæä»æ¸ãå°ç¨ã®å·»ãæ»ãå ´æãçµãè¾¼ã¾ãã¨æºããªã");
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(frame));
            // The PNG is written into body, not the scratch subfolder, so it remains after
            // cleanup.
            using (var stream = File.Create(Path.Combine(body, UiStrings.YD())))
                png.Save(stream);
            // A second restore call on the same armed selection performs the restore. The active
            // name must then match the first owner snapshot, and the file at file + fH() must
            // still hold the pre-restore workspace.
            s.RestoreSelectedConfiguration();
            AwaitTask(s.configurationRestoreTask);
            r(s.Active.Name == "Owned" + (char)0x65E7 + "\0", "ãã¢ã¹ã©ãã·ã¥å¾æã®ä¸»è¨­å®ãå¾©åãã¦ãã¾ã");
            r(ProjectStore.Load(file + UiStrings.fH()).Workspaces[0].Name == "Alte" + (char)0x6A21 + "\0", "ä¸»è¨­å®åã¨ç«¶åãã¦ä»æ¸ãä¸æ¸ãããã¾ã");
            // Restoring starts another configuration read, which has to be finished before the
            // list is replaced below.
            s.configurationRead.GetAwaiter().GetResult();
            s.CompleteConfigurationRead();
            // Twenty copies of latest, one day apart with distinct Ids, make the list longer than
            // its viewport so hit testing and scrolling can be checked.
            s.configurationRevisions = Enumerable.Range(0, 20).Select(index => latest with
            {
                Id = latest.Id + index.ToString(CultureInfo.InvariantCulture),
                CreatedAt = latest.CreatedAt.AddDays(-index)
            }).ToArray();
            s.GetSettingsBitmap();
            var region = s.configurationRegion;
            // Math.Max takes the lower of the two tops, so the probe point lies inside both the
            // region and the visible content area; the 12-pixel inset keeps it inside the first
            // row.
            var visibleTop = Math.Max(region.Viewport.Y + 12, s.settingsContentViewport.Y + 12);
            r(s.HitTestRegion(new Point(region.Viewport.X + 12, visibleTop)) == 5, "è¨­å®å±¥æ­´ã®è¡¨ç¤ºä¸­ã®è¡ãé¸æã§ãã¾ãã");
            // Scrolling region 5 by 150 must move only the revision list, so configurationScroll
            // must read 150 after the next render.
            s.SetScrollOffset(5, 150);
            s.GetSettingsBitmap();
            r(s.configurationScroll == 150, "è¨­å®å±¥æ­´ãä¸ç·¨éå¨ä½ãè¡®ã£ã¦ãã¾ã");
            s.configurationRevisions = Array.Empty<ConfigurationRevision>();
            s.configurationSelected = null;
            // Bumping configurationRevision marks the list as changed, so the next render rebuilds
            // it from the emptied array.
            s.configurationRevision++;
            frame = s.GetSettingsBitmap();
            r(!s.settingsHits.Any(hit => hit.Label == UiStrings.Du()), "å¾©ååå²ã®ç¢ºèªä¸­ã«å¾©åãç¡ååã«ã§ãã¾ã");
            s.Active.Name = "New" + (char)0x8A2D + "\0";
            // Two backups start back to back with different names, and both names must later
            // appear in history, so the second request must not be lost while the first is still
            // running.
            s.StartBackupConfiguration();
            s.Active.Name = "Pending" + (char)0x4FDD + "\0";
            s.StartBackupConfiguration();
            AwaitTask(s.configurationBackupTask);
            s.configurationRead.GetAwaiter().GetResult();
            s.CompleteConfigurationRead();
            r(s.configurationRevisions.Any(p => p.WorkspaceName == "New" + (char)0x8A2D + "\0") &&
                s.configurationRevisions.Any(p => p.WorkspaceName == "Pending" + (char)0x4FDD + "\0"), "å¾©åç¢ºèªä¸­ã®ç·¨éãå±¥æ­´ã¸åæ ããã¦ãã¾ãã");
        }
        finally { Directory.Delete(directory, true); }
    }

    /// <summary>
    /// Entry point for the child process. It opens the project and serialises the workspace id,
    /// window ids in order, hand-panel count, keyboard scale and wrist size to resultPath, then
    /// returns 0. On any exception it writes a record with Loaded false, zeroed fields and the
    /// exception text, and returns 1.
    /// </summary>
    internal static int SaveProbeResult(string projectPath, string resultPath)
    {
        try
        {
            using (var session = new HubController(_ => { }, true, projectPath, _ => { }, null, null, null, false))
            {
                File.WriteAllText(resultPath, JsonSerializer.Serialize(new WorkspaceState(
                    true,
                    session.Active.Id,
                    session.Active.Windows.Select(window => window.Id).ToArray(),
                    session.Active.HandPanels.Count,
                    session.Project.KeyboardScale,
                    session.Project.Wrist.Size,
                    UiStrings.Bx())));
                return 0;
            }
        }
        catch (Exception ex)
        {
            File.WriteAllText(resultPath, JsonSerializer.Serialize(new WorkspaceState(false, Guid.Empty, Array.Empty<Guid>(), 0, 0, 0, ex.ToString())));
            return 1;
        }
    }

    /// <summary>
    /// Verifies loading in a separate process by running the application executable with the
    /// save-probe command. Paths are made absolute so the child resolves them regardless of its
    /// working directory. It waits up to 30 seconds and kills the process on timeout. A non-zero
    /// exit throws with the child's result text when that file exists.
    /// </summary>
    private static WorkspaceState LoadProbeResult(string projectPath)
    {
        string resultPath = projectPath + UiStrings.Yh();
        var startInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, UiStrings.DashboardExecutable()))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        // ArgumentList passes each argument separately, so paths containing spaces need no manual
        // quoting.
        foreach (string argument in new[] { UiStrings.SaveProbeResultCommand(), Path.GetFullPath(projectPath), Path.GetFullPath(resultPath) })
            startInfo.ArgumentList.Add(argument);
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException();
        if (!process.WaitForExit(30000))
        {
            process.Kill();
            throw new TimeoutException();
        }
        if (process.ExitCode != 0)
            throw new InvalidDataException(File.Exists(resultPath) ? File.ReadAllText(resultPath) : UiStrings.YI());
        return JsonSerializer.Deserialize<WorkspaceState>(File.ReadAllText(resultPath)) ?? throw new InvalidDataException();
    }

    /// <summary>
    /// Waits for a task without blocking the dispatcher: a nested frame keeps processing posted
    /// work until the task finishes or 10 seconds pass. A null task returns at once. GetResult
    /// rethrows the task's own exception rather than an AggregateException.
    /// </summary>
    private static void AwaitTask(Task task)
    {
        if (task == null) return;
        var dispatcher = Dispatcher.CurrentDispatcher;
        var frame = new DispatcherFrame();
        var timeout = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        timeout.Tick += (_, _) => frame.Continue = false;
        // The continuation runs on the thread pool so it does not depend on the busy dispatcher,
        // and it posts the frame exit back to that dispatcher.
        task.ContinueWith(_ => dispatcher.BeginInvoke(new Action(() => frame.Continue = false)), TaskScheduler.Default);
        timeout.Start();
        Dispatcher.PushFrame(frame);
        timeout.Stop();
        if (!task.IsCompleted) throw new TimeoutException(UiStrings.Yi());
        task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Runs every persistence check and appends a summary to a results file in directory. It
    /// returns 1 if any check failed, otherwise 0. When legacy is given, that file is also imported
    /// and checked.
    /// </summary>
    internal static int RunAllBackupChecks(string directory, string legacy = null)
    {
        // Continuations captured on this thread are posted to its dispatcher, which AwaitTask
        // pumps; without this, restore and backup tasks would resume elsewhere.
        SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext());
        Directory.CreateDirectory(directory);
        var checks = new List<string>();
        // Check only records an outcome and never throws, so one failure does not stop the later
        // checks.
        void Check(bool passed, string name) => checks.Add((passed ? "PASS " : "FAIL ") + name);
        try
        {
            // Four combinations (stage off or on, hand 0 or 1), each saved to its own file.
            foreach (bool stage in new[] { false, true })
            {
                foreach (int hand in new[] { 0, 1 })
                {
                    string label = string.Concat(stage ? UiStrings.Mn() : UiStrings.Ta(), UiStrings.YJ(), hand.ToString());
                    string path = Path.Combine(directory, label + UiStrings.pg());
                    Guid workspaceId;
                    Guid[] windowIds;
                    PlacementPose mount;
                    using (var session = new HubController(_ => { }, false, path, _ => { }, null, null, null, false))
                    {
                        session.input = new OpenVrInputSource(Matrix4x4.Identity, true, false);
                        session.Project = new HubProject();
                        session.Active.Windows.Clear();
                        for (int index = 0; index < 4; index++)
                            session.Active.Add(new HubWindow { Name = UiStrings.Yj() + index.ToString(), SourceId = UiStrings.YK() + index.ToString(), Width = 320, Height = 180 });
                        session.Active.Name = UiStrings.Yj() + label;
                        session.Active.StageMode = stage;
                        session.Project.KeyboardScale = 1.7;
                        session.Project.Wrist.Size = 1.2;
                        session.Project.ActiveWorkspaceId = session.Active.Id;
                        // Both controllers are tracked, placed 0.2 left and right of the origin
                        // and 0.2 along negative Z.
                        session.hands[0] = new ControllerState(1u, true, Matrix4x4.CreateTranslation(-0.2f, 0f, -0.2f), false, false, 0f, true, false, 0f, false, false, null, true, null, null, false, false, false);
                        session.hands[1] = new ControllerState(2u, true, Matrix4x4.CreateTranslation(0.2f, 0f, -0.2f), false, false, 0f, true, false, 0f, false, false, null, true, null, null, false, false, false);
                        session.gesture.DoubleGrab(FollowTarget.Head);
                        session.gesture.CommitPreview();
                        // The panel is opened on hand and then moved with the other hand (1 -
                        // hand); releasing that hand's grip ends the move, after which neither
                        // body size may be set.
                        Check(session.OpenOrMoveHandPanel(UiStrings.FrameWindow(), hand), UiStrings.Yk() + label);
                        session.FindHandPanel(UiStrings.FrameWindow()).AlwaysVisible = true;
                        session.FindHandPanel(UiStrings.FrameWindow()).DesktopTouchMode = true;
                        session.UpdateHandPanels(10, false);
                        Check(session.BeginHandMove(1 - hand, UiStrings.HandFrameWindow()), UiStrings.YL() + label);
                        var released = session.hands[1 - hand] with { Grip = false };
                        Check(session.BeginHandMove(released), UiStrings.Yl() + label);
                        var binding = session.FindHandPanel(UiStrings.FrameWindow());
                        Check(binding.BodySize is null && binding.ReturnBodySize is null, UiStrings.YM() + label);
                        // Ids and the mount pose are captured before saving so the reopened
                        // session and the child process can be compared with them.
                        workspaceId = session.Active.Id;
                        windowIds = session.Active.Windows.Select(window => window.Id).ToArray();
                        mount = binding.Mounts[(FollowTarget)hand];
                        session.SaveProject();
                    }
                    using (var reopened = new HubController(_ => { }, true, path, _ => { }, null, null, null, false))
                    {
                        // Window ids must match in their original order, not just as a set.
                        Check(reopened.Active.Id == workspaceId && reopened.Active.Windows.Select(window => window.Id).SequenceEqual(windowIds), UiStrings.Ym() + label);
                        var restored = reopened.Active.HandPanels[(FollowTarget)hand];
                        Check(restored.BodySize is null && restored.DesktopTouchMode && restored.Mounts[(FollowTarget)hand].X == mount.X &&
                            reopened.Project.KeyboardScale == 1.7 && reopened.Project.Wrist.Size == 1.2, UiStrings.YN() + label);
                    }
                    var probe = LoadProbeResult(path);
                    // HandBindings must be exactly 1, because only the frame window panel was
                    // added.
                    Check(probe.Loaded && probe.Workspace == workspaceId && probe.Windows.SequenceEqual(windowIds) &&
                        probe.HandBindings == 1 && probe.KeyboardScale == 1.7 && probe.WristScale == 1.2, UiStrings.Yn() + label);
                }
            }

            // With both primary and backup unreadable, opening must throw ProjectIOException and
            // leave both files byte for byte unchanged.
            string corrupt = Path.Combine(directory, UiStrings.YO());
            File.WriteAllText(corrupt, UiStrings.Yo());
            File.WriteAllText(corrupt + UiStrings.cY(), UiStrings.YP());
            byte[] primaryBytes = File.ReadAllBytes(corrupt);
            byte[] backupBytes = File.ReadAllBytes(corrupt + UiStrings.cY());
            bool rejected = false;
            try
            {
                using (new HubController(_ => { }, true, corrupt, _ => { }, null, null, null, false)) { }
            }
            catch (ProjectIOException) { rejected = true; }
            Check(rejected && primaryBytes.SequenceEqual(File.ReadAllBytes(corrupt)) &&
                backupBytes.SequenceEqual(File.ReadAllBytes(corrupt + UiStrings.cY())), UiStrings.Yp());
            // ReadAllBytes throws if the history file is missing, and the outer catch then records
            // a FAIL. A second failed open with different content must not alter that file.
            byte[] historyBytes = File.ReadAllBytes(corrupt + UiStrings.cW());
            File.WriteAllText(corrupt, UiStrings.YQ());
            try
            {
                using (new HubController(_ => { }, true, corrupt, _ => { }, null, null, null, false)) { }
            }
            catch (ProjectIOException) { }
            Check(historyBytes.SequenceEqual(File.ReadAllBytes(corrupt + UiStrings.cW())), UiStrings.Yq());
            Check(ConfigurationHistory.Read(corrupt).Count >= 2, UiStrings.YR());

            // A file occupies the history directory's path, so the history cannot be created
            // there; opening must fail and leave the primary text and the cW copy as they were.
            string blocked = Path.Combine(directory, UiStrings.Yr());
            File.WriteAllText(blocked, UiStrings.Yo());
            File.WriteAllText(ConfigurationHistory.DirectoryFor(blocked), UiStrings.YS());
            bool blockedRejected = false;
            try
            {
                using (new HubController(_ => { }, true, blocked, _ => { }, null, null, null, false)) { }
            }
            catch (ProjectIOException) { blockedRejected = true; }
            Check(blockedRejected && File.ReadAllText(blocked) == UiStrings.Yo() &&
                File.ReadAllText(blocked + UiStrings.cW()) == UiStrings.Yo(), UiStrings.Ys());

            string pendingPath = Path.Combine(directory, UiStrings.YT());
            var pendingProject = new HubProject();
            pendingProject.Workspaces[0].Name = UiStrings.Yt();
            pendingProject.Workspaces[0].Windows.Add(new HubWindow());
            ProjectStore.Save(pendingPath, pendingProject);
            // A truncated document is queued for writing. The wait must raise IOException with the
            // saved file unchanged, and a session sharing that writer must still load the saved
            // name.
            using (var writer = new SnapshotWriter(null))
            {
                byte[] savedBytes = File.ReadAllBytes(pendingPath);
                string saved = File.ReadAllText(pendingPath).TrimEnd();
                string truncated = saved.Substring(0, saved.Length - 1) + UiStrings.YU();
                long revision = writer.Enqueue(pendingPath, truncated);
                bool writeFailed = false;
                try
                {
                    writer.WaitForRevision(revision).GetAwaiter().GetResult();
                }
                catch (IOException) { writeFailed = true; }
                Check(writeFailed && savedBytes.SequenceEqual(File.ReadAllBytes(pendingPath)), UiStrings.Yu());
                using (var session = new HubController(_ => { }, true, pendingPath, _ => { }, null, writer, null, false))
                    Check(session.Active.Name == UiStrings.Yt(), UiStrings.YV());
            }
            // With the primary overwritten and the backup deleted, the session must still come up
            // with the saved workspace name.
            File.WriteAllText(pendingPath, UiStrings.Yv());
            File.Delete(pendingPath + UiStrings.cY());
            using (var session = new HubController(_ => { }, true, pendingPath, _ => { }, null, null, null, false))
                Check(session.Active.Name == UiStrings.Yt(), UiStrings.YW());

            RunRestoreScenario(directory, Check);

            // The history file holds a serialised project with four windows and a sized hand
            // panel, while the primary holds an empty project.
            string legacyPath = Path.Combine(directory, UiStrings.Yw());
            var legacyProject = new HubProject();
            legacyProject.Workspaces[0].Name = UiStrings.fA();
            for (int index = 0; index < 4; index++)
                legacyProject.Workspaces[0].Windows.Add(new HubWindow { Name = UiStrings.fa() + index.ToString() });
            legacyProject.Workspaces[0].HandPanels[FollowTarget.LeftHand] = new HandPanelBinding { Target = UiStrings.FrameWindow(), BodySize = new WidgetLayoutSize(560, 0) };
            File.WriteAllText(legacyPath + UiStrings.cW(), JsonSerializer.Serialize(legacyProject));
            ProjectStore.Save(legacyPath, new HubProject());
            using (var session = new HubController(_ => { }, true, legacyPath, _ => { }, null, null, null, false))
            {
                session.configurationRevisions = ConfigurationHistory.Read(legacyPath).ToArray();
                session.SelectConfigurationRevision(session.configurationRevisions.First(revision => revision.Available).Id);
                Guid activeId = session.Active.Id;
                // The same two-step pattern as the restore scenario: the first call must keep the
                // active workspace, and the second loads the legacy one. Afterwards the file at
                // fH() must hold the workspace that was active before.
                session.RestoreSelectedConfiguration();
                AwaitTask(session.configurationRestoreTask);
                Check(session.Active.Id == activeId, UiStrings.YX());
                session.RestoreSelectedConfiguration();
                AwaitTask(session.configurationRestoreTask);
                Check(session.Active.Name == UiStrings.fA() && session.Active.Windows.Count == 4, UiStrings.Yx());
                Check(ProjectStore.Load(legacyPath + UiStrings.fH()).Workspaces[0].Id == activeId, UiStrings.YY());
            }

            // The factory counts its calls and always throws. Two Connect calls must create only
            // once, leave the connector disabled and expose the factory's message as
            // ConfigurationError.
            int creates = 0;
            var connector = new RuntimeConnector(
                () =>
                {
                    creates++;
                    throw new ProjectIOException(UiStrings.qx());
                },
                () => true,
                () => 0,
                _ => null,
                _ => { });
            connector.Start();
            connector.Connect();
            connector.Connect();
            Check(creates == 1 && !connector.Enabled && connector.ConfigurationError == UiStrings.qx(), UiStrings.Yy());
            connector.Dispose();

            // The optional legacy file must import with four windows and no body size on the
            // left-hand panel. Opening a saved copy must leave the original file's bytes
            // untouched, and a child process must load the copy too.
            if (legacy != null)
            {
                byte[] legacyBytes = File.ReadAllBytes(legacy);
                HubProject imported = ProjectStore.Load(legacy);
                Check(imported.Workspaces[0].Windows.Count == 4, UiStrings.YZ());
                Check(imported.Workspaces[0].HandPanels[FollowTarget.LeftHand].BodySize is null, UiStrings.Yz());
                string importedPath = Path.Combine(directory, UiStrings.yA());
                ProjectStore.Save(importedPath, imported);
                using (var session = new HubController(_ => { }, true, importedPath, _ => { }, null, null, null, false))
                {
                    Check(session.Active.Id == imported.Workspaces[0].Id && session.Active.Windows.Count == 4 &&
                        legacyBytes.SequenceEqual(File.ReadAllBytes(legacy)), UiStrings.ya());
                    var probe = LoadProbeResult(importedPath);
                    Check(probe.Loaded && probe.Workspace == imported.Workspaces[0].Id && probe.Windows.Length == 4, UiStrings.yB());
                }
            }
        }
        catch (Exception ex)
        {
            // Any unexpected exception becomes a FAIL entry carrying the full exception text, so
            // the summary below is still written.
            Check(false, ex.ToString());
        }
        int failed = checks.Count(check => check.StartsWith("FAIL ", StringComparison.Ordinal));
        // Appends rather than overwrites, so results from several runs in the same directory
        // accumulate.
        File.AppendAllText(Path.Combine(directory, UiStrings.ResultsFileName()), $"{checks.Count - failed}{UiStrings.fk()}{failed}{UiStrings.yb()}");
        return failed != 0 ? 1 : 0;
    }
}
