namespace MelsaRa.DiskCommander.LibEngine.Configuration
{
    /// <summary>
    /// Product edition of this build. Premium unlock of the free edition is controlled at runtime via
    /// <see cref="IsPremiumUnlocked"/>.
    /// </summary>
    public static class Edition
    {
        /// <summary>
        /// Fixed per build; the edition checks below all derive from this value.
        /// </summary>
        public static readonly ProductEdition Current = ProductEdition.ValnoLio;

        public static bool IsPremium => Current == ProductEdition.Premium;
        public static bool IsFree => Current == ProductEdition.Free;

        /// <summary>True for the ValnoLio edition, which never reports premium features.</summary>
        public static bool IsValnoLio => Current == ProductEdition.ValnoLio;

        /// <summary>Set from registration for the free edition. Ignored for Premium and ValnoLio.</summary>
        public static bool IsPremiumUnlocked { get; set; }

        /// <summary>True when premium-only features should be enabled (non-free build other than ValnoLio, or unlocked free).</summary>
        public static bool HasPremiumFeatures => !IsValnoLio && (Current != ProductEdition.Free || IsPremiumUnlocked);

        /// <summary>Suffix for the About-box product line. Empty when premium features are not enabled.</summary>
        public static string DisplayNameSuffix =>
            HasPremiumFeatures ? " Premium Edition" : string.Empty;
    }
}
