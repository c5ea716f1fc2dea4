namespace MitaFen.ExtensionContracts
{
    /// <summary>Kinds of extension views, as the extension service matches them.</summary>
    internal static class ViewKind
    {
        public const string Widget = "widget";

        public const string WristPage = "wrist";

        /// <summary>The summary strip of a wrist page.</summary>
        public const string Inactivity = "wrist-summary";

        public const string InformationLens = "information-lens";
    }
}

namespace MitaFen.Core
{
    /// <summary>Limits of stored metadata.</summary>
    internal static class MetadataLimits
    {
        /// <summary>The longest id, the same bound the project store puts on wrist page ids.</summary>
        public const int IdentifierMaximumLength = 256;
    }
}
