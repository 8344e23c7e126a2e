using System.Collections.Generic;
using System.Linq;

namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination
{
    /// <summary>
    /// Central feature-flag dispatch for the destinations UI. Edition decisions
    /// are exposed here as booleans rather than scattered <c>#if</c> directives
    /// throughout the VMs and controls. Each edition logic uses one specific
    /// flag — don’t conflate them, because an edition can combine
    /// <see cref="MultipleDestinations"/> and <see cref="CloudDestinations"/>
    /// independently and asking the wrong question would hide the feature.
    /// </summary>
    public static class BackupDestinationFeatures
    {
        /// <summary>
        /// Fixed source-of-truth list of all destination types known to the
        /// dialogs, in the order they should appear in the picker.
        /// </summary>
        public static readonly IReadOnlyList<BackupDestinationType> AllTypes = new[]
        {
            BackupDestinationType.LocalFolder,
            BackupDestinationType.NetworkShare,
            BackupDestinationType.WebDav,
            BackupDestinationType.S3Compatible,
        };

        /// <summary>
        /// Whether multiple backup destinations can coexist. When
        /// <see langword="false"/> the “Set as primary” checkbox is suppressed.
        /// </summary>
        /// <remarks>Mutable so consumers can override it.</remarks>
        public static bool MultipleDestinations { get; set; } = true;

        /// <summary>
        /// Whether cloud-based backup destinations (WebDAV, S3-compatible) are
        /// available. When <see langword="false"/> the add-destination picker
        /// offers only <see cref="BackupDestinationType.LocalFolder"/> and
        /// <see cref="BackupDestinationType.NetworkShare"/>, unless the caller's
        /// options opt in to cloud types. Distinct from
        /// <see cref="MultipleDestinations"/>.
        /// </summary>
        /// <remarks>Mutable so consumers can override it.</remarks>
        public static bool CloudDestinations { get; set; } = true;

        /// <summary>
        /// Whether the destination type is offered at all in this edition.
        /// </summary>
        /// <param name="type">The destination type to evaluate.</param>
        /// <returns>
        /// <see langword="true"/> if the type is permitted by the edition flags.
        /// </returns>
        public static bool IsTypeAvailable(BackupDestinationType type) => type switch
        {
            BackupDestinationType.WebDav or BackupDestinationType.S3Compatible => CloudDestinations,
            _ => true,
        };

        /// <summary>
        /// The list the “Add destination” dialog shows initially, before the
        /// caller’s whitelist is applied.
        /// </summary>
        public static IReadOnlyList<BackupDestinationType> AvailableTypes =>
            AllTypes.Where(IsTypeAvailable).ToList();

        /// <summary>
        /// Narrows a caller’s whitelist against the edition flags.
        /// </summary>
        /// <param name="hostAllowed">
        /// The caller's whitelist, or <see langword="null"/> for no restriction.
        /// </param>
        public static IReadOnlyList<BackupDestinationType> Narrow(IReadOnlyList<BackupDestinationType> hostAllowed) =>
            AllTypes.Where(t => IsTypeAvailable(t) && (hostAllowed is null || hostAllowed.Contains(t))).ToList();
    }
}
