namespace MelsaRa.Shared.FileSystem.DiskImage
{
    /// <summary>
    /// Converts the disk image engine's raw file timestamps into real local wall-clock values.
    /// The engine hands back filetimes as if they were UTC, but the instant they encode is really a
    /// local wall-clock time from the volume being read, so FromFileTime() looks right while being a
    /// whole UTC offset out.
    /// </summary>
    public static class EngineFileTime
    {
        // Restores the engine's "UTC" value to the correct local instant by subtracting the UTC offset,
        // then converts to local time. Out-of-range values yield DateTime.MinValue. The offset defaults
        // to the CURRENT local UTC offset; pass the volume's own offset to be exact for images captured
        // across a DST transition.
        public static DateTime ToLocalTime(long engineFileTime, TimeSpan? utcOffsetNow = null)
        {
            return ToUtc(engineFileTime, utcOffsetNow)?.ToLocalTime() ?? DateTime.MinValue;
        }

        // The corrected UTC instant, for callers that keep UTC rather than converting to local.
        // Null for negative or out-of-range values. The offset defaults to the CURRENT local UTC offset;
        // pass the volume's own offset to be exact for images captured across a DST transition.
        public static DateTime? ToUtc(long engineFileTime, TimeSpan? utcOffsetNow = null)
        {
            // Negative values are rejected here, because FromFileTimeUtc would throw on them.
            if (engineFileTime < 0)
            {
                return null;
            }

            try
            {
                var engineValueAsUtc = DateTime.FromFileTimeUtc(engineFileTime);
                // The offset is taken at the current time, so images from the other side of a DST
                // change are off by an hour unless an offset is passed in.
                var localOffset = utcOffsetNow ?? TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow);
                // For example, an engine value of 10:00 "UTC" with a +02:00 offset gives 08:00
                // UTC, which shows as 10:00 local.
                return DateTime.SpecifyKind(engineValueAsUtc - localOffset, DateTimeKind.Utc);
            }
            catch (ArgumentOutOfRangeException)
            {
                return null;
            }
        }
    }
}
