/*
 * Holds startup, elevation, tray and update-dismissal preferences; only closing to the tray starts
 * enabled.
 */
namespace App
{
    internal sealed class AppSettings
    {
        public bool StartHidden { get; set; }

        public bool RunAsAdministrator { get; set; }

        public bool TrayHintShown { get; set; }

        public bool CloseToTray { get; set; }

        public string DismissedUpdateBuild { get; set; }

        public AppSettings()
        {
            CloseToTray = true;
            // Initial value is whatever UiStrings.Bx returns, not a literal.
            DismissedUpdateBuild = Localization.UiStrings.Bx();
        }
    }
}
