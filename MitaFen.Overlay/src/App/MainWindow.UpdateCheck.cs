/*
 * Checks for a newer release through GithubUpdates, keeps it in availableUpdate and updates the
 * settings text and the notice. Automatic checks are throttled by nextUpdateCheck: six hours after
 * a success and fifteen minutes after a failure.
 */
using System.Threading.Tasks;
using MitaFen.UpdateCore;
using Wpf.Ui.Controls;

namespace App;

internal sealed partial class MainWindow : FluentWindow
{
    private async Task CheckForUpdatesAsync(bool manual)
    {
        // && binds tighter than ||, so the time throttle applies only to automatic checks. Manual
        // checks still stop for a check in progress or for diagnostic mode.
        if (this.checkingUpdate || this.diagnostic || !manual && System.DateTime.UtcNow < this.nextUpdateCheck) return;
        this.checkingUpdate = true;
        if (manual)
        {
            this.updateSettingText.Text = global::Launcher.Localizer.Translate(global::Localization.UiStrings.asz());
        }

        try
        {
            using var updates = new GithubUpdates();
            this.availableUpdate = await updates.CheckAsync(global::Localization.UiStrings.aTA(), this.updateStop.Token);
            this.nextUpdateCheck = System.DateTime.UtcNow.AddHours(6.0);
            var installed = UpdateJson.Installed(System.AppContext.BaseDirectory);
            // A found update is kept only if its manifest Sequence is above the installed one, or
            // if the installed build is a development build. Example: installed 12 and manifest 12
            // means the update is discarded.
            if (this.availableUpdate is null || !installed.Development && this.availableUpdate.Manifest.Sequence <= installed.Sequence)
            {
                this.availableUpdate = null;
            }

            this.updateSettingText.Text = this.availableUpdate is null
                ? global::Launcher.Localizer.Format(global::Localization.UiStrings.aTB(), new object[] { installed.Version })
                : global::Launcher.Localizer.Format(global::Localization.UiStrings.aTa(), new object[] { installed.Version, this.availableUpdate.Manifest.Version });
            this.RefreshUpdateNotice();
        }
        catch (System.OperationCanceledException)
        {
        }
        catch (System.Exception ex)
        {
            // Cancellation through updateStop leaves the schedule unchanged; any other failure
            // retries after fifteen minutes.
            this.nextUpdateCheck = System.DateTime.UtcNow.AddMinutes(15.0);
            if (manual)
            {
                this.updateSettingText.Text = global::Launcher.Localizer.Translate(global::Localization.UiStrings.aTb());
            }

            this.AppendLog(global::Localization.UiStrings.aTC() + ex.Message);
        }
        finally
        {
            this.checkingUpdate = false;
        }
    }
}
