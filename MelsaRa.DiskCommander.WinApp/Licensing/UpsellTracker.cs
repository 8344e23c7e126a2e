namespace MelsaRa.DiskCommander.WinApp.Licensing;

/// <summary>
/// The premium features the user reached for in this session without having them, counted, so the
/// close-time offer can name the one wanted most.
/// </summary>
internal static class UpsellTracker
{
    private static readonly object Lock = new();
    private static readonly List<(PremiumFeature Feature, int Hits)> Hits = new();

    public static void Record(PremiumFeature feature)
    {
        lock (Lock)
        {
            int index = Hits.FindIndex(hit => hit.Feature == feature);
            if (index < 0)
                Hits.Add((feature, 1));
            else
                Hits[index] = (feature, Hits[index].Hits + 1);
        }
    }

    /// <summary>Forgets every hit (the premium features are unlocked now).</summary>
    public static void Reset()
    {
        lock (Lock)
            Hits.Clear();
    }

    public static bool HasHits
    {
        get
        {
            lock (Lock)
                return Hits.Count > 0;
        }
    }

    /// <summary>The features reached for, most hits first; equal counts in the order first reached (the sort is stable).</summary>
    public static IReadOnlyList<PremiumFeature> Ranked
    {
        get
        {
            lock (Lock)
                return Hits.OrderByDescending(hit => hit.Hits).Select(hit => hit.Feature).ToList();
        }
    }
}
