/*
 * Installs and removes a per-install copy of the packaged overlay runtime under Program Files,
 * together with a Task Scheduler task that starts that copy as the local system account. The copy
 * folder and the task are both named from InstallId, so each user, release tag and app folder gets
 * its own pair. Install first stages and hash-checks a fresh copy, then swaps it in and keeps the
 * old folder for rollback, and only then registers the task. Current reports whether the installed
 * copy still matches the source byte for byte. ExecuteTaskCommand runs the registered task with a
 * session id and a mutex name as its two task arguments.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Xml.Linq;
using App.Controls;
using MitaFen.UpdateCore;

namespace Launcher;

internal static class StartupManager
{
    /// <summary>
    /// Takes the uppercase hex SHA-256 of the user SID, the release tag and the upper-cased full
    /// base path, and keeps the first 24 hex characters (96 bits). Upper-casing the path means
    /// folders that differ only in letter case get the same id.
    /// </summary>
    internal static string InstallId => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(AutostartManager.UserSid + ProcessLaunchMode.ReleaseTag + Path.GetFullPath(AppContext.BaseDirectory).ToUpperInvariant()))).Substring(0, 24);
    internal static string DirectoryPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "MitaFen", "Startup", InstallId);
    internal static string Executable => ProcessLaunchMode.Executable(Path.Combine(DirectoryPath, "MitaFenOverlay.exe"));
    private static string StartupMode => ProcessLaunchMode.Compatibility ? "overlay" : "run";
    internal static string TaskName => "VR Desktop HUB Startup " + InstallId;
    /// <summary>
    /// Both flags are checked, so writing disabled.flag turns the install off without deleting it.
    /// Install writes that flag before it changes anything.
    /// </summary>
    internal static bool Enabled => File.Exists(Path.Combine(DirectoryPath, "enabled.flag")) && !File.Exists(Path.Combine(DirectoryPath, "disabled.flag"));
    /// <summary>
    /// Reads as true only when the install is enabled, mode.flag holds the current StartupMode, and
    /// every file under runtimes has a copy with an identical hash. Extra files in the install
    /// folder are not looked at. A missing runtimes folder makes the enumeration throw instead of
    /// returning false.
    /// </summary>
    internal static bool Current
    {
        get
        {
            if (!Enabled) return false;
            var modePath = Path.Combine(DirectoryPath, "mode.flag");
            if (!File.Exists(modePath) || File.ReadAllText(modePath) != StartupMode) return false;
            var runtimes = Path.Combine(AppContext.BaseDirectory, "runtimes");
            foreach (var path in Directory.EnumerateFiles(runtimes, "*", SearchOption.AllDirectories))
            {
                var protectedPath = Path.Combine(DirectoryPath, Path.GetRelativePath(runtimes, path));
                if (!File.Exists(protectedPath)) return false;
                using var sourceStream = File.OpenRead(path); using var protectedStream = File.OpenRead(protectedPath);
                if (!SHA256.HashData(sourceStream).SequenceEqual(SHA256.HashData(protectedStream))) return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Walks from the full path up through each parent to the root. It throws on the first part
    /// that exists and is a junction or symbolic link. Parts that don't exist yet are skipped, so a
    /// path that is about to be created passes.
    /// </summary>
    private static void RejectReparsePoints(string path)
    {
        for (var value = Path.GetFullPath(path); value is not null; value = Path.GetDirectoryName(value))
            if ((Directory.Exists(value) || File.Exists(value)) && (File.GetAttributes(value) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Reject reparse points.");
    }

    internal static void Install(bool enable)
    {
        if (!ElevationHelper.IsAdministrator) throw new UnauthorizedAccessException();
        var directory = DirectoryPath;
        RejectReparsePoints(directory);
        var runtimes = Path.Combine(AppContext.BaseDirectory, "runtimes");
        if (enable)
        {
            RejectReparsePoints(runtimes);
            if (!File.Exists(Path.Combine(runtimes, "MitaFenOverlay.exe"))) throw new FileNotFoundException("Packaged logon runtime is missing.");
            foreach (var path in Directory.EnumerateFileSystemEntries(runtimes, "*", SearchOption.AllDirectories)) RejectReparsePoints(path);
        }
        // Task Scheduler is reached through late-bound COM. Each object taken from it is released
        // in the outer finally.
        var type = Type.GetTypeFromProgID("Schedule.Service"); dynamic? scheduler = Activator.CreateInstance(type!); dynamic? folder = null, task = null;
        try
        {
            scheduler!.Connect();
            folder = scheduler.GetFolder(@"\");
            // A task that doesn't exist raises the filtered error code, which leaves task null.
            try { task = folder.GetTask(TaskName); }
            catch (Exception exception) when (exception.HResult == unchecked((int)0x80070002)) { }
            // The install is marked disabled before its overlay processes are stopped, so Enabled
            // is false while the folder is being replaced or removed.
            if (Directory.Exists(directory)) { File.WriteAllText(Path.Combine(directory, "disabled.flag"), DateTimeOffset.UtcNow.ToString("O")); Terminate(directory); }
            if (task is not null) task.Stop(0);
            if (!enable)
            {
                try { folder.DeleteTask(TaskName, 0); }
                catch (Exception exception) when (exception.HResult == unchecked((int)0x80070002)) { }
                if (Directory.Exists(directory))
                {
                    // Every entry is checked again just before the recursive delete, because a
                    // link inside the folder could point that delete somewhere else.
                    foreach (var path in Directory.EnumerateFileSystemEntries(directory, "*", SearchOption.AllDirectories)) RejectReparsePoints(path);
                    Directory.Delete(directory, true);
                }
                return;
            }
            string parent = Path.GetDirectoryName(directory)!;
            // Protects the Startup folder and the MitaFen folder above it. Program Files
            // itself is left as is.
            Directory.CreateDirectory(parent); ProtectDirectory(Path.GetDirectoryName(parent)!); ProtectDirectory(parent);
            // The staging name is made unique with a GUID and sits next to the target, so the
            // later Directory.Move is a rename on the same volume. Its ACL is set before any file
            // is copied in.
            var staging = directory + ".staging-" + Guid.NewGuid().ToString("N"); Directory.CreateDirectory(staging); ProtectDirectory(staging);
            var legacyArchive = directory + "-legacy-";
            // A folder left over at the fixed archive path from an earlier failed run stops the
            // install, rather than being overwritten.
            if (Directory.Exists(legacyArchive)) throw new IOException("Archive path already exists.");
            // Set only after the new copy sits at the final path, so the catch block knows that
            // folder is the new one and may be deleted.
            var movedExisting = false;
            try
            {
                foreach (var source in Directory.EnumerateFiles(runtimes, "*", SearchOption.AllDirectories))
                {
                    // File.Copy here does not overwrite, and each copy is checked against its
                    // source by hash before the next file.
                    RejectReparsePoints(source); var target = Path.Combine(staging, Path.GetRelativePath(runtimes, source)); Directory.CreateDirectory(Path.GetDirectoryName(target)!); File.Copy(source, target);
                    using var sourceStream = File.OpenRead(source); using var targetStream = File.OpenRead(target);
                    if (!SHA256.HashData(sourceStream).SequenceEqual(SHA256.HashData(targetStream))) throw new IOException("Runtime copy is incomplete.");
                }
                // enabled.flag records the installing user's SID and the path of the main
                // MitaFen.exe.
                File.WriteAllLines(Path.Combine(staging, "enabled.flag"), [AutostartManager.UserSid, Path.Combine(AppContext.BaseDirectory, "MitaFen.exe")]); File.WriteAllText(Path.Combine(staging, "mode.flag"), StartupMode);
                if (Directory.Exists(directory)) Directory.Move(directory, legacyArchive);
                Directory.Move(staging, directory); movedExisting = true;
                XNamespace ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
                XElement E(string name, params object[] contents) => new(ns + name, contents);
                // The task runs as the local system account with no time limit and no battery
                // limits, and it ignores a new start while one is running. Its $(Arg0) and $(Arg1)
                // placeholders are filled from the values passed to task.Run in
                // ExecuteTaskCommand.
                var definition = new XElement(ns + "Task",
                    new XAttribute("version", "1.2"),
                    E("Principals", E("Principal", new XAttribute("id", "Author"), E("UserId", "S-1-5-18"), E("RunLevel", "HighestAvailable"))),
                    E("Settings", E("MultipleInstancesPolicy", "IgnoreNew"), E("DisallowStartIfOnBatteries", "false"), E("StopIfGoingOnBatteries", "false"), E("ExecutionTimeLimit", "PT0S")),
                    E("Actions", new XAttribute("Context", "Author"), E("Exec", E("Command", Executable), E("Arguments", "startup $(Arg0) \"$(Arg1)\""), E("WorkingDirectory", directory))));
                var registered = folder.RegisterTask(TaskName, definition.ToString(), 6, null, null, 5, null);
                Marshal.FinalReleaseComObject(registered);
                // The old copy is deleted only after the task has registered successfully.
                if (Directory.Exists(legacyArchive)) Directory.Delete(legacyArchive, true);
            }
            catch
            {
                if (movedExisting && Directory.Exists(directory)) Directory.Delete(directory, true);
                // Rollback puts back the previous folder only when the new one is gone. It also
                // clears the disabled.flag that was written earlier in Install.
                if (Directory.Exists(legacyArchive) && !Directory.Exists(directory)) { Directory.Move(legacyArchive, directory); File.Delete(Path.Combine(directory, "disabled.flag")); }
                throw;
            }
            finally
            {
                if (Directory.Exists(staging)) Directory.Delete(staging, true);
            }
        }
        finally
        {
            // On enable, the disabled marker is cleared whenever the folder has enabled.flag. This
            // applies whether the folder holds the new copy or a copy restored by rollback.
            if (enable && Directory.Exists(directory) && File.Exists(Path.Combine(directory, "enabled.flag"))) File.Delete(Path.Combine(directory, "disabled.flag"));
            if (task is not null) Marshal.FinalReleaseComObject(task);
            if (folder is not null) Marshal.FinalReleaseComObject(folder);
            Marshal.FinalReleaseComObject(scheduler);
        }
    }

    /// <summary>
    /// Replaces the folder's ACL with one that doesn't inherit from the parent. The owner is
    /// Administrators, SYSTEM and Administrators get full control, and Users get read and execute,
    /// all passed down to subfolders and files.
    /// </summary>
    private static void ProtectDirectory(string path)
    {
        var security = new System.Security.AccessControl.DirectorySecurity();
        security.SetAccessRuleProtection(true, false); security.SetOwner(new SecurityIdentifier("S-1-5-32-544"));
        foreach (var rule in new[] { ("S-1-5-18", System.Security.AccessControl.FileSystemRights.FullControl), ("S-1-5-32-544", System.Security.AccessControl.FileSystemRights.FullControl), ("S-1-5-32-545", System.Security.AccessControl.FileSystemRights.ReadAndExecute) })
            security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(new SecurityIdentifier(rule.Item1), rule.Item2, System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit, System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
        new DirectoryInfo(path).SetAccessControl(security);
    }

    /// <summary>
    /// Only processes whose main module is this folder's MitaFenOverlay.exe are affected. Each one
    /// gets 5 seconds to exit, is then killed, and gets 3 more seconds; if it still runs, the
    /// method throws and Install stops.
    /// </summary>
    private static void Terminate(string path)
    {
        foreach (var process in ProcessLaunchMode.ProcessNames("MitaFenOverlay").SelectMany(Process.GetProcessesByName))
            using (process)
            {
                if (process.HasExited || process.MainModule?.FileName is not { } file || !ProcessLaunchMode.Matches(file, Path.Combine(path, "MitaFenOverlay.exe"))) continue;
                if (!process.WaitForExit(5000)) { process.Kill(); if (!process.WaitForExit(3000)) throw new IOException("Protected overlay did not stop."); }
            }
    }

    /// <summary>
    /// Needs both admin rights and an enabled install. The session id is formatted with the
    /// invariant culture so the task receives plain digits. The call returns once the task is
    /// started and does not wait for it to finish.
    /// </summary>
    internal static void ExecuteTaskCommand(int sessionId, string primaryMutex)
    {
        if (!ElevationHelper.IsAdministrator || !Enabled) throw new UnauthorizedAccessException();
        var type = Type.GetTypeFromProgID("Schedule.Service"); dynamic? scheduler = Activator.CreateInstance(type!); dynamic? folder = null, task = null, process = null;
        try
        {
            scheduler!.Connect();
            folder = scheduler.GetFolder(@"\"); task = folder.GetTask(TaskName);
            process = task.Run(new[] { sessionId.ToString(System.Globalization.CultureInfo.InvariantCulture), primaryMutex });
        }
        finally
        {
            foreach (object? value in new object?[] { process, task, folder, scheduler }) if (value is not null) Marshal.FinalReleaseComObject(value);
        }
    }
}
