/*
 * Registers this program's manifest with the OpenVR applications API and keeps that registration
 * in step with the chosen executable. Run opens an OpenVR utility session, calls
 * RegisterApplication, then writes a JSON snapshot of the registered path and auto-launch flag;
 * any method that calls OpenVR.Applications needs that session open first. RegisterApplication
 * reads a JSON file found through an environment variable or the local application data folder to
 * collect other manifests holding the same key, removes them, rewrites the local manifest with
 * WriteManifest, re-adds it and polls OpenVR until the change shows, undoing every step if one
 * fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using Valve.VR;

namespace Launcher;

internal static class ManifestManager
{
    /// <summary>
    /// Uses the pv() executable when compatibility is on, otherwise DashboardExecutable(), and
    /// returns its absolute path under baseDirectory.
    /// </summary>
    private static string GetImagePath(string baseDirectory, bool compatibility) => Path.GetFullPath(Path.Combine(baseDirectory, compatibility ? Localization.UiStrings.pv() : Localization.UiStrings.DashboardExecutable()));

    /// <summary>
    /// Reads the local manifest and reports whether the entry keyed pM() points at the
    /// compatibility image; a missing file, a missing list or no matching entry all return
    /// ProcessLaunchMode.Compatibility.
    /// </summary>
    internal static bool IsCompatibilityEnabled(string baseDirectory)
    {
        string path = Path.Combine(baseDirectory, Localization.UiStrings.ManifestFile());
        if (!File.Exists(path))
        {
            return MitaFen.UpdateCore.ProcessLaunchMode.Compatibility;
        }

        // Parse errors aren't caught here, so a malformed manifest throws to the caller.
        using var document = JsonDocument.Parse(File.ReadAllText(path));
        // A property that isn't there reads as absent: no list means no entry.
        if (!document.RootElement.TryGetProperty(Localization.UiStrings.pL(), out var applications))
        {
            return MitaFen.UpdateCore.ProcessLaunchMode.Compatibility;
        }
        foreach (var application in applications.EnumerateArray())
        {
            if (application.TryGetProperty(Localization.UiStrings.pl(), out var key) && key.GetString() == Localization.UiStrings.pM())
            {
                // An entry without the image property passes null to IsCompatibilityImage.
                return MitaFen.UpdateCore.ProcessLaunchMode.IsCompatibilityImage(application.TryGetProperty(Localization.UiStrings.pm(), out var image) ? image.GetString() : null);
            }
        }
        return MitaFen.UpdateCore.ProcessLaunchMode.Compatibility;
    }

    /// <summary>
    /// Asks OpenVR for the binary path registered under key pM() into a 4096-character buffer; on
    /// any error it returns Bx() instead of the buffer.
    /// </summary>
    private static string GetRegisteredBinaryPath()
    {
        EVRApplicationError error = EVRApplicationError.None;
        StringBuilder binaryPath = new StringBuilder(4096);
        OpenVR.Applications.GetApplicationPropertyString(Localization.UiStrings.pM(), EVRApplicationProperty.BinaryPath_String, binaryPath, 4096u, ref error);
        return error == EVRApplicationError.None ? binaryPath.ToString() : Localization.UiStrings.Bx();
    }

    /// <summary>
    /// True only when the manifest lists exactly one application and that one has key pM(); a
    /// missing file or folder gives false, while other read or parse errors propagate.
    /// </summary>
    internal static bool IsOnlyAppRegistered(string manifestPath)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(manifestPath));
            return document.RootElement.TryGetProperty(Localization.UiStrings.pL(), out var applications) && applications.GetArrayLength() == 1 && applications[0].TryGetProperty(Localization.UiStrings.pl(), out var key) && key.GetString() == Localization.UiStrings.pM();
        }
        catch (FileNotFoundException)
        {
            return false;
        }
        catch (DirectoryNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// An exact case-insensitive path match counts as current at once. Otherwise it needs a
    /// replacement, an installed pM() key and a manifest on disk in the requested mode, and then
    /// accepts any registered path in the same folder: registered C:\A\old.exe against image
    /// C:\A\new.exe gives true.
    /// </summary>
    private static bool IsRegistrationCurrent(string registeredPath, string imagePath, string baseDirectory, bool compatibility, bool replaced)
    {
        if (string.Equals(registeredPath, imagePath, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!(replaced && OpenVR.Applications.IsApplicationInstalled(Localization.UiStrings.pM()) && IsCompatibilityEnabled(baseDirectory) == compatibility))
        {
            return false;
        }
        if (string.IsNullOrWhiteSpace(registeredPath))
        {
            return false;
        }

        string? directoryName = Path.GetDirectoryName(Path.GetFullPath(registeredPath));
        string? directoryName2 = Path.GetDirectoryName(Path.GetFullPath(imagePath));
        return string.Equals(directoryName, directoryName2, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Turning OpenVR errors into exceptions is what sends RegisterApplication into its rollback.
    /// </summary>
    private static void ThrowIfFailed(EVRApplicationError error)
    {
        if (error != EVRApplicationError.None)
        {
            throw new InvalidOperationException(Localization.UiStrings.pX() + error.ToString());
        }
    }

    /// <summary>
    /// A null autoLaunch keeps the current flag; a null compatibility uses the mode read from the
    /// existing manifest.
    /// </summary>
    internal static void RegisterApplication(string baseDirectory, bool? autoLaunch = null, bool? compatibility = null)
    {
        bool useCompatibility = compatibility ?? IsCompatibilityEnabled(baseDirectory);
        string imagePath = GetImagePath(baseDirectory, useCompatibility);
        string manifestPath = Path.GetFullPath(Path.Combine(baseDirectory, Localization.UiStrings.ManifestFile()));
        string registeredPath = GetRegisteredBinaryPath();
        // The prior flag serves both as the default and as the value restored on rollback.
        bool previousAutoLaunch = OpenVR.Applications.GetApplicationAutoLaunch(Localization.UiStrings.pM());
        bool desiredAutoLaunch = autoLaunch ?? previousAutoLaunch;
        List<string> staleManifests = [];
        bool manifestListed = false;
        string? configPath = Environment.GetEnvironmentVariable(Localization.UiStrings.pn());
        if (string.IsNullOrWhiteSpace(configPath))
        {
            configPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Localization.UiStrings.pO(), Localization.UiStrings.po());
        }
        if (File.Exists(configPath))
        {
            using JsonDocument jsonDocument = JsonDocument.Parse(File.ReadAllText(configPath));
            // GetProperty throws when pP() is absent, and that exception leaves the method before
            // any change is made.
            JsonElement jsonElement = jsonDocument.RootElement.GetProperty(Localization.UiStrings.pP());
            using JsonElement.ArrayEnumerator enumerator = jsonElement.EnumerateArray().GetEnumerator();
            while (enumerator.MoveNext())
            {
                // Each listed directory is joined with pp(); directories without that file are
                // skipped.
                string appConfigPath = Path.Combine(enumerator.Current.GetString(), Localization.UiStrings.pp());
                if (!File.Exists(appConfigPath))
                {
                    continue;
                }
                using var document = JsonDocument.Parse(File.ReadAllText(appConfigPath));
                jsonElement = document.RootElement.GetProperty(Localization.UiStrings.pQ());

                using JsonElement.ArrayEnumerator enumerator2 = jsonElement.EnumerateArray().GetEnumerator();
                while (enumerator2.MoveNext())
                {
                    JsonElement current = enumerator2.Current;
                    string? text = current.GetString();
                    if (text == null)
                    {
                        continue;
                    }
                    // A path equal to this manifest only marks it as listed. Another entry is
                    // queued when it has the same file name and either holds only the pM() entry,
                    // or no longer exists but sits in the registered binary's folder; each path is
                    // queued once.
                    if (string.Equals(Path.GetFullPath(text), manifestPath, StringComparison.OrdinalIgnoreCase))
                    {
                        manifestListed = true;
                    }
                    else if (string.Equals(Path.GetFileName(text), Localization.UiStrings.ManifestFile(), StringComparison.OrdinalIgnoreCase) && (IsOnlyAppRegistered(text) || (!File.Exists(text) && registeredPath.Length > 0 && string.Equals(Path.GetDirectoryName(Path.GetFullPath(text)), Path.GetDirectoryName(Path.GetFullPath(registeredPath)), StringComparison.OrdinalIgnoreCase))) && !staleManifests.Contains(text))
                    {
                        staleManifests.Add(text);
                    }
                }
            }
        }
        // The old bytes let the catch block restore the file exactly.
        byte[]? bytes = (File.Exists(manifestPath) ? File.ReadAllBytes(manifestPath) : null);
        // The current registration is removed first only when the manifest file exists, is listed
        // or shares the registered binary's folder, and the registered path differs from the new
        // image path.
        bool replaceExisting = File.Exists(manifestPath) && (manifestListed || (registeredPath.Length > 0 && string.Equals(Path.GetDirectoryName(Path.GetFullPath(registeredPath)), Path.GetDirectoryName(imagePath), StringComparison.OrdinalIgnoreCase))) && !string.Equals(registeredPath, imagePath, StringComparison.OrdinalIgnoreCase);
        // Only manifests actually removed are recorded, so rollback re-adds no more than was taken
        // away.
        List<string> removedManifests = [];
        try
        {
            foreach (string staleManifest in staleManifests)
            {
                ThrowIfFailed(OpenVR.Applications.RemoveApplicationManifest(staleManifest));
                removedManifests.Add(staleManifest);
            }
            if (replaceExisting)
            {
                ThrowIfFailed(OpenVR.Applications.RemoveApplicationManifest(manifestPath));
                // Waits at most 20 × 50 ms = 1 s for OpenVR to drop the key; if it never does, the
                // loop just ends.
                for (int i = 0; i < 20 && OpenVR.Applications.IsApplicationInstalled(Localization.UiStrings.pM()); i++)
                {
                    Thread.Sleep(50);
                }
            }
            WriteManifest(baseDirectory, useCompatibility);
            ThrowIfFailed(OpenVR.Applications.AddApplicationManifest(manifestPath, false));
            // Polls at most 20 × 100 ms = 2 s for the new binary path to appear.
            for (int j = 0; j < 20 && !IsRegistrationCurrent(GetRegisteredBinaryPath(), imagePath, baseDirectory, useCompatibility, replaceExisting); j++)
            {
                Thread.Sleep(100);
            }
            ThrowIfFailed(OpenVR.Applications.SetApplicationAutoLaunch(Localization.UiStrings.pM(), desiredAutoLaunch));
            // Same 2 s window for the auto-launch flag to take the requested value.
            for (int k = 0; k < 20 && OpenVR.Applications.GetApplicationAutoLaunch(Localization.UiStrings.pM()) != desiredAutoLaunch; k++)
            {
                Thread.Sleep(100);
            }
            // Rechecks both after the polling windows; throwing here starts the rollback.
            if (!IsRegistrationCurrent(GetRegisteredBinaryPath(), imagePath, baseDirectory, useCompatibility, replaceExisting) || OpenVR.Applications.GetApplicationAutoLaunch(Localization.UiStrings.pM()) != desiredAutoLaunch)
            {
                throw new InvalidOperationException(Localization.UiStrings.pW());
            }
        }
        catch
        {
            // Rollback restores the earlier state: the saved manifest is written back and
            // re-added, or the file is deleted if none existed, removed manifests are re-added and
            // the old flag is set. Results of these calls are ignored and the original exception
            // is rethrown.
            OpenVR.Applications.RemoveApplicationManifest(manifestPath);
            if (bytes != null)
            {
                File.WriteAllBytes(manifestPath, bytes);
                OpenVR.Applications.AddApplicationManifest(manifestPath, false);
            }
            else
            {
                File.Delete(manifestPath);
            }
            foreach (string removedManifest in removedManifests)
            {
                OpenVR.Applications.AddApplicationManifest(removedManifest, false);
            }
            OpenVR.Applications.SetApplicationAutoLaunch(Localization.UiStrings.pM(), previousAutoLaunch);
            throw;
        }
    }

    /// <summary>
    /// Skips the write when the file already holds identical text, so an unchanged manifest keeps
    /// its timestamp.
    /// </summary>
    internal static void WriteManifest(string baseDirectory, bool? compatibility = null)
    {
        string imagePath = GetImagePath(baseDirectory, compatibility ?? IsCompatibilityEnabled(baseDirectory));
        string text = Path.Combine(baseDirectory, Localization.UiStrings.ManifestFile());
        string content = MitaFen.Shell.HubController.BuildSettingsJson(imagePath);
        if (!File.Exists(text) || File.ReadAllText(text) != content)
        {
            File.WriteAllText(text, content);
        }
    }

    /// <summary>
    /// Returns null without starting anything when no process named CU() is found; otherwise it
    /// starts a windowless process built by ProcessLauncher with the ManifestCommand() argument.
    /// </summary>
    internal static Process? StartHelperIfNotRunning()
    {
        Process[] processes = Process.GetProcessesByName(Localization.UiStrings.CU());
        try
        {
            if (processes.Length == 0)
            {
                return null;
            }
        }
        finally
        {
            // Every Process handle from the lookup is disposed on both paths.
            Process[] array = processes;
            for (int i = 0; i < array.Length; i++)
            {
                array[i].Dispose();
            }
        }
        ProcessStartInfo startInfo = global::App.Controls.ProcessLauncher.CreateStartInfo([Localization.UiStrings.ManifestCommand()]);
        startInfo.CreateNoWindow = true;
        return Process.Start(startInfo);
    }

    internal static int Run(bool? autoLaunch = null, bool? compatibility = null)
    {
        // OpenVR must be initialised as a utility application before RegisterApplication; an init
        // failure throws with the error name.
        EVRInitError error = EVRInitError.None;
        OpenVR.Init(ref error, EVRApplicationType.VRApplication_Utility, Localization.UiStrings.Bx());
        if (error != EVRInitError.None)
        {
            throw new InvalidOperationException(error.ToString());
        }
        try
        {
            RegisterApplication(AppContext.BaseDirectory, autoLaunch, compatibility);
            // Resolved again after registration, so a null compatibility reads the manifest just
            // written.
            bool useCompatibility = compatibility ?? IsCompatibilityEnabled(AppContext.BaseDirectory);
            string fullPath = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, useCompatibility ? Localization.UiStrings.pv() : Localization.UiStrings.DashboardExecutable()));
            string registeredPath = GetRegisteredBinaryPath();
            // A registered path in the expected image's folder is recorded as the expected image
            // path itself.
            if (!string.IsNullOrWhiteSpace(registeredPath) && string.Equals(Path.GetDirectoryName(Path.GetFullPath(registeredPath)), Path.GetDirectoryName(fullPath), StringComparison.OrdinalIgnoreCase))
            {
                registeredPath = fullPath;
            }
            // Saves path, current auto-launch flag and the current time as indented JSON to pj()
            // in the program folder.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, Localization.UiStrings.pj()), JsonSerializer.Serialize(new SettingsSnapshot<string, bool, DateTimeOffset>(registeredPath, OpenVR.Applications.GetApplicationAutoLaunch(Localization.UiStrings.pM()), DateTimeOffset.Now), new JsonSerializerOptions
            {
                WriteIndented = true
            }));
            return 0;
        }
        finally
        {
            // Shutdown runs whether registration succeeded or threw.
            OpenVR.Shutdown();
        }
    }
}
