/*
 * Manages a Task Scheduler logon task that starts the overlay for one user, using late-bound COM
 * calls on the scheduler service. Every COM object it obtains is released with
 * FinalReleaseComObject, in finally blocks or on failure. A task counts as owned only when it is
 * enabled and has a single action that runs the overlay or legacy desktop manager executable from
 * the base directory with the matching arguments. Task names come from the install id, and an
 * older SID-based name is also checked and cleaned up. ConfigureTask registers or deletes the task
 * and drives the admin broker, while RemoveTask runs the found task and then stops the overlay
 * through the broker.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Xml.Linq;
using Launcher;
using MitaFen.UpdateCore;

namespace App.Controls;

internal static partial class AutostartManager
{
    /// <summary>
    /// Re-reads the current Windows identity on each access; User is taken as non-null through the
    /// null-forgiving operator.
    /// </summary>
    internal static string UserSid
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            return identity.User!.Value;
        }
    }

    /// <summary>
    /// Both names share one prefix; TaskName keys it by install id and LegacyTaskName by user SID,
    /// and FindOwnedTask probes them in that order.
    /// </summary>
    private static string TaskName => $"{TaskConstants.OverlayTaskNamePrefix}{StartupManager.InstallId}";
    private static string LegacyTaskName =>
        $"{TaskConstants.OverlayTaskNamePrefix}{UserSid}";

    /// <summary>
    /// Builds the task XML with a logon trigger and an interactive-token principal at the highest
    /// run level for the SID, battery stops turned off, no execution time limit, and one Exec
    /// action that runs exePath from its own directory.
    /// </summary>
    internal static string BuildTaskXml(string sid, string exePath)
    {
        XNamespace ns = TaskConstants.Schema;
        // Every element must go through this helper, or it would be created outside the schema
        // namespace.
        XElement Element(string name, params object[] content) => new XElement(ns + name, content);

        return Element("Task", new XAttribute(
            "version", TaskConstants.TaskFormatVersion), Element("RegistrationInfo",
            Element("Description", TaskConstants.AutostartTaskDescription)), Element("Triggers",
            Element("LogonTrigger", Element("Enabled", "true"), Element("UserId", sid))), Element("Principals",
            Element("Principal", new XAttribute(
                TaskConstants.PrincipalIdAttributeName, TaskConstants.PrincipalId),
                Element("UserId", sid), Element("LogonType",
                    TaskConstants.InteractiveTokenLogonType), Element("RunLevel",
                    TaskConstants.HighestPrivilegesRunLevel))), Element("Settings",
            Element("MultipleInstancesPolicy", TaskConstants.MultipleInstancesPolicy),
            Element("DisallowStartIfOnBatteries", "false"), Element("StopIfGoingOnBatteries",
                "false"), Element("ExecutionTimeLimit",
                TaskConstants.UnlimitedExecutionTime)), Element("Actions", new XAttribute(
                "Context", TaskConstants.PrincipalId), Element("Exec", Element("Command",
                exePath), Element("Arguments",
                TaskConstants.OverlayAutostartArguments), Element("WorkingDirectory",
                Path.GetDirectoryName(exePath))))).ToString();
    }

    /// <summary>
    /// If Connect throws, the new COM object is released before rethrowing, so the caller never
    /// holds an unconnected service.
    /// </summary>
    private static object TaskService()
    {
        dynamic service = Activator.CreateInstance(Type.GetTypeFromProgID(
            TaskConstants.TaskSchedulerProgId)!)!;
        try
        {
            service.Connect();
            return service;
        }
        catch
        {
            Marshal.FinalReleaseComObject(service);
            throw;
        }
    }

    private static bool OwnsTask(dynamic? task)
    {
        if (task == null) return false;
        dynamic? definition = null, actions = null, action = null;
        try
        {
            if (!task.Enabled) return false;
            definition = task.Definition;
            actions = definition.Actions;
            // Any count other than one means the task is not ours; scheduler collections are
            // 1-based, so actions[1] is the single action.
            if (actions.Count != 1) return false;
            action = actions[1];
            // GetFullPath normalizes the stored path before the case-insensitive comparison with
            // the expected executable.
            string executable = Path.GetFullPath((string)action.Path);
            string arguments = ((string)action.Arguments).Trim();
            return executable.Equals(Path.Combine(
                        AppContext.BaseDirectory,
                        TaskConstants.OverlayExecutableName),
                        StringComparison.OrdinalIgnoreCase)
                    && arguments == TaskConstants.OverlayAutostartArguments
                || executable.Equals(Path.Combine(
                        AppContext.BaseDirectory,
                        TaskConstants.LegacyDesktopManagerExecutableName),
                        StringComparison.OrdinalIgnoreCase)
                    && arguments == TaskConstants.LegacyAutostartArguments;
        }
        catch (Exception)
        {
            // Any failure while inspecting the task counts as not owned instead of propagating.
            return false;
        }
        finally
        {
            // Only the objects taken here are released; the task object stays with the caller.
            foreach (object? obj in new object?[] { action, actions, definition })
                if (obj != null) Marshal.FinalReleaseComObject(obj);
        }
    }

    /// <summary>
    /// Returns the first owned task, which the caller must release. A task that exists but is not
    /// owned is released, and the search moves on to the next name.
    /// </summary>
    private static object? FindOwnedTask(dynamic folder)
    {
        foreach (var name in new[] { TaskName, LegacyTaskName })
        {
            dynamic? task = null;
            try
            {
                task = folder.GetTask(name);
                if (OwnsTask(task)) return task;
                Marshal.FinalReleaseComObject(task);
            }
            catch (Exception ex) when (ex.HResult == unchecked((int)0x80070002))
            {
                // 0x80070002 is the file-not-found HRESULT, meaning no task has this name; any
                // other error is rethrown after release.
                if (task != null)
                    Marshal.FinalReleaseComObject(task);
            }
            catch (Exception)
            {
                if (task != null) Marshal.FinalReleaseComObject(task);
                throw;
            }
        }
        return null;
    }

    private static void StopOwnedOverlay(string baseDirectory)
    {
        // Sends up to 30 blocking stop requests to the broker, 100 ms apart (about 3 seconds). If
        // none of them returns status 0, the method returns quietly.
        for (var i = 0; i < 30; i++)
        {
            var status = AdminBrokerClient.RequestAsync(
                baseDirectory, AdminBrokerCommand.Stop, null, true).GetAwaiter().GetResult();
            if (status == 0) return;
            Thread.Sleep(100);
        }
    }

    internal static bool TaskExists()
    {
        dynamic service = TaskService();
        dynamic? folder = null, task = null;
        try
        {
            folder = service.GetFolder("\\" + TaskConstants.BrokerTaskFolder);
            task = FindOwnedTask(folder);
            return task != null;
        }
        finally
        {
            if (task != null) Marshal.FinalReleaseComObject(task);
            if (folder != null) Marshal.FinalReleaseComObject(folder);
            Marshal.FinalReleaseComObject(service);
        }
    }

    internal static int ConfigureTask(bool enabled, string sid)
    {
        // Unless it runs as administrator for the same SID it was asked to configure, it returns 2
        // without changing anything; callers treat any nonzero value as failure.
        if (!ElevationHelper.IsAdministrator || sid != UserSid) return 2;
        dynamic service = TaskService();
        dynamic? folder = null, registered = null, legacy = null;
        try
        {
            folder = service.GetFolder("\\" + TaskConstants.BrokerTaskFolder);
            StartupManager.Install(enabled);
            try
            {
                // The legacy SID-named task is deleted only when it is owned, and a missing one is
                // ignored.
                legacy = folder.GetTask(LegacyTaskName);
                if (OwnsTask(legacy))
                    folder.DeleteTask(LegacyTaskName, 0);
            }
            catch (Exception ex) when (ex.HResult == unchecked((int)0x80070002)) { }
            if (enabled)
            {
                var overlay = Path.Combine(AppContext.BaseDirectory,
                    TaskConstants.OverlayExecutableName);
                if (!File.Exists(overlay)) throw new FileNotFoundException(
                    LocalizationManager.Lookup("Overlay_Autostart_MissingExecutable"), overlay);
                // Flag 6 is create-or-update, so enabling again replaces an existing task; logon
                // type 3 is interactive token, matching the principal in the XML.
                registered = folder.RegisterTask(TaskName,
                    BuildTaskXml(sid, overlay), 6, sid, null, 3, null);
                // The broker is started before StopOwnedOverlay because that method sends its stop
                // requests through the broker.
                AdminBrokerClient.StartIfElevated(AppContext.BaseDirectory);
                StopOwnedOverlay(AppContext.BaseDirectory);
            }
            else
            {
                // The broker is stopped first, and then the task is deleted; an already missing
                // task is ignored.
                AdminBrokerClient.StopAsync(
                    AppContext.BaseDirectory).GetAwaiter().GetResult();
                try
                {
                    folder.DeleteTask(TaskName, 0);
                }
                catch (Exception ex) when (ex.HResult == unchecked((int)0x80070002)) { }
            }
            return 0;
        }
        finally
        {
            if (legacy != null) Marshal.FinalReleaseComObject(legacy);
            if (registered != null) Marshal.FinalReleaseComObject(registered);
            if (folder != null) Marshal.FinalReleaseComObject(folder);
            Marshal.FinalReleaseComObject(service);
        }
    }

    /// <summary>
    /// Runs the owned task once and then asks the broker to stop the overlay, leaving the task
    /// registered. It returns false when no owned task exists or any step throws.
    /// </summary>
    internal static bool RemoveTask()
    {
        dynamic? service = null, folder = null, task = null, running = null;
        try
        {
            service = TaskService();
            folder = service.GetFolder("\\" + TaskConstants.BrokerTaskFolder);
            task = FindOwnedTask(folder);
            if (task == null) return false;
            running = task.Run(null);
            StopOwnedOverlay(AppContext.BaseDirectory);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
        finally
        {
            // Releases in reverse order of acquisition, skipping any objects that were never
            // obtained.
            foreach (object? obj in new object?[] { running, task, folder, service })
                if (obj != null) Marshal.FinalReleaseComObject(obj);
        }
    }
}
