namespace MelsaRa.DiskCommander.LibEngine.Search
{
    /// <summary>What one volume's source reported about itself: whether its index was consulted,
    /// how far an index it works from had been built, and -- when it contributed nothing -- why.</summary>
    /// <param name="VolumeRoot">The volume the status is about.</param>
    /// <param name="IndexState">Where the volume is in the build-on-demand lifecycle.</param>
    /// <param name="IndexProgress">Fraction of the volume's index built so far, <c>0</c>..<c>1</c>.</param>
    /// <param name="Searched">True when the source's index answered for the volume.</param>
    /// <param name="Matched">Hits that source produced for the volume.</param>
    /// <param name="UnavailableReason">Why the source could not help.</param>
    /// <param name="IndexBuiltUtc">When the served index for the volume was built; default when not known.</param>
    public record struct SearchSourceStatus(string VolumeRoot, VolumeIndexState IndexState,
        double IndexProgress, bool Searched, int Matched, string UnavailableReason,
        DateTime IndexBuiltUtc = default);
}
