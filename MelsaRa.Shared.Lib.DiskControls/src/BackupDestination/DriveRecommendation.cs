/*
 * Internal verdict on a drive as destination: recommended, suitable, same as source, or too small.
 */
namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination;

internal enum DriveRecommendation { Recommended, Suitable, SameAsSource, NotEnoughSpace }
