using System.Collections.Generic;
using System.Linq;

namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination
{
    /// <summary>
    /// Caller-supplied configuration for the embedded add/edit dialogs.
    /// </summary>
    public sealed record BackupDestinationDialogOptions
    {
        /// <summary>
        /// The types the caller permits — narrowed against the host policy and
        /// the edition. <see langword="null"/> means broadly allowed; an empty
        /// list means none.
        /// </summary>
        public IReadOnlyList<BackupDestinationType> AllowedTypes { get; init; }

        /// <summary>
        /// Whether to show the “also make this the primary” checkbox. Defaults
        /// to <see langword="true"/>.
        /// </summary>
        public bool ShowSetAsPrimaryOption { get; init; } = true;

        /// <summary>
        /// Forwarded to the local-folder dialog to surface an advisory free-space
        /// note before the user commits.
        /// </summary>
        public long ProposedBackupSize { get; init; }

        /// <summary>
        /// When <see langword="true"/>, the cloud types
        /// (<see cref="BackupDestinationType.WebDav"/> and
        /// <see cref="BackupDestinationType.S3Compatible"/>) are offered even when
        /// the edition flags in <see cref="BackupDestinationFeatures"/> do not
        /// enable them.
        /// </summary>
        /// <remarks>
        /// Defaults to <see langword="false"/>, which leaves the decision to the
        /// edition flags.
        /// </remarks>
        public bool OfferCloudTypes { get; init; }

        /// <summary>
        /// Optional prompt shown inside the cloud dialogs to point the user at
        /// why a “Test connection” step may be needed. <see langword="null"/>
        /// leaves the prompt hidden.
        /// </summary>
        public string ConnectionTestNote { get; init; }

        /// <summary>
        /// Determines whether the caller permits a specific type.
        /// </summary>
        /// <param name="type">The type to evaluate.</param>
        /// <returns>
        /// <see langword="true"/> if the caller's list is unrestricted or
        /// contains the type, and it is offered under the host's cloud policy.
        /// </returns>
        public bool Allows(BackupDestinationType type) =>
            (AllowedTypes is null || AllowedTypes.Contains(type)) && IsOffered(type);

        /// <summary>
        /// The destination types this configuration actually offers — the
        /// edition's broad ceiling narrowed by <see cref="AllowedTypes"/> and the
        /// host's cloud policy. Empty means nothing is offered.
        /// </summary>
        public IReadOnlyList<BackupDestinationType> EffectiveTypes =>
            BackupDestinationFeatures.AllTypes.Where(Allows).ToList();

        /// <summary>
        /// Whether a type is offered at all, independent of the supplied
        /// whitelist: either the edition makes it available, or it is a cloud
        /// type and the host opts in through <see cref="OfferCloudTypes"/>.
        /// </summary>
        /// <param name="type">The type to inspect.</param>
        internal bool IsOffered(BackupDestinationType type) =>
            BackupDestinationFeatures.IsTypeAvailable(type) ||
            (OfferCloudTypes &&
             type is BackupDestinationType.WebDav or BackupDestinationType.S3Compatible);

        /// <summary>
        /// Whether the “set as primary” checkbox is allowed to render —
        /// i.e. visible AND the edition permits more than one destination.
        /// </summary>
        public bool AllowSetAsPrimary => ShowSetAsPrimaryOption && BackupDestinationFeatures.MultipleDestinations;
    }
}
