namespace App;

/// <summary>
/// Hidden strings read as properties: the help and welcome panels' at the top, the settings
/// renderer's under UI. Each returns its own name, like Localization.UiStrings; Previous and
/// Next are the help paging labels that the help check finds as aLB() and aLb(). ZhHans is the
/// language-pack code it is compared with.
/// </summary>
internal static class L
{
    /// <summary>
    /// ZhHans is the only literal here, and it stays the same if the property is renamed.
    /// </summary>
    public static string ZhHans => "zh-Hans";
    /// <summary>
    /// Renaming any nameof property also changes the string it returns, so every caller that
    /// compares or looks up that value sees the new name.
    /// </summary>
    public static string Close => nameof(Close);
    public static string WelcomeLearnPractice => nameof(WelcomeLearnPractice);
    public static string WelcomeLearn => nameof(WelcomeLearn);
    public static string WelcomeStart => nameof(WelcomeStart);
    public static string WelcomeStart2 => nameof(WelcomeStart2);
    public static string HelpTitle => nameof(HelpTitle);
    /// <summary>
    /// Previous and Next call into UiStrings on every read instead of returning a name, so they
    /// give whatever that returns at the time.
    /// </summary>
    public static string Previous => Localization.UiStrings.aLB();
    public static string Next => Localization.UiStrings.aLb();
    public static string HelpChapterPrefix => nameof(HelpChapterPrefix);
    public static string HelpTopicPrefix => nameof(HelpTopicPrefix);
    public static string HelpMenuSample => nameof(HelpMenuSample);
    public static string HelpTopicTitleSuffix => nameof(HelpTopicTitleSuffix);
    public static string HelpStepSeparator => nameof(HelpStepSeparator);
    public static string HelpIllustrationLearn => nameof(HelpIllustrationLearn);
    public static string HelpWorkspaceLearnLeft => nameof(HelpWorkspaceLearnLeft);
    public static string HelpWorkspaceLearnRight => nameof(HelpWorkspaceLearnRight);
    public static string HelpWorkspaceLearnSubtitle => nameof(HelpWorkspaceLearnSubtitle);
    public static string HelpIllustrationWindow => nameof(HelpIllustrationWindow);
    public static string HelpWorkspaceWindow1 => nameof(HelpWorkspaceWindow1);
    public static string HelpWorkspaceWindow2 => nameof(HelpWorkspaceWindow2);
    public static string HelpWorkspaceWindowSubtitle => nameof(HelpWorkspaceWindowSubtitle);
    public static string HelpIllustrationApps => nameof(HelpIllustrationApps);
    public static string HelpWorkspaceApps => nameof(HelpWorkspaceApps);
    public static string HelpWorkspaceAppsSubtitle => nameof(HelpWorkspaceAppsSubtitle);
    public static string HelpDescriptionPrefix => nameof(HelpDescriptionPrefix);

    internal static class UI
    {
        internal static class Common
        {
            /// <summary>
            /// Nesting has no effect on the value. Each property returns only its own member name,
            /// so a name reused in another nested class yields the same string.
            /// </summary>
            public static string ConfirmationRequired => nameof(ConfirmationRequired);
            public static string ListToggleTooltip => nameof(ListToggleTooltip);
            public static string NaturalTextSeparator => nameof(NaturalTextSeparator);
            public static string NestedIconMarkup => nameof(NestedIconMarkup);
            public static string ReorderTooltipSuffix => nameof(ReorderTooltipSuffix);
            public static string UnclosedIconMarkup => nameof(UnclosedIconMarkup);
            public static string UnknownIconMarkupPrefix => nameof(UnknownIconMarkupPrefix);
            public static string UnmatchedIconMarkup => nameof(UnmatchedIconMarkup);
        }

        internal static class Settings
        {
            public static string ListEmptyTitle => nameof(ListEmptyTitle);
        }
    }
}
