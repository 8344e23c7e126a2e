namespace MelsaRa.DeskInfo.Lib.Engine.Tests;

public class MinMaxCurrentTests
{
    [Fact]
    public void Samples_KeepABoundedHistory_AndAverageOnceEnoughExist()
    {
        // History holds at most 3 samples, and Average stays 0 until 2 are held.
        var value = new MinMaxCurrent(maxHistoryItems: 3, averageMinSampleCount: 2);
        int callbacks = 0;
        value.NewCurrentValueCallback = () => callbacks++;

        // A leading zero sets Current and Min but stays out of the history.
        value.Current = 0;
        Assert.Empty(value.History);
        value.Current = 10;
        Assert.Equal(0, value.Average);
        value.Current = 20;
        Assert.Equal(15, value.Average);
        value.Current = 30;
        value.Current = 40;

        Assert.Equal([20f, 30f, 40f], value.History);
        // 10 has dropped out, so (20 + 30 + 40) / 3 = 30.
        Assert.Equal(30, value.Average);
        Assert.Equal(0, value.Min);
        Assert.Equal(40, value.Max);
        // Five values were set, but the leading zero is neither counted nor passed to the
        // callback, so both read 4.
        Assert.Equal(4, value.Counter);
        Assert.Equal(4, callbacks);
        Assert.Equal([30f, 40f], value.GetLastHistoryItems(2));
        float[] copy = new float[5];
        // Only the 3 held samples are copied, oldest first, and the rest of the array is left
        // untouched.
        Assert.Equal(3, value.CopyLastHistoryItems(copy, 10));
        Assert.Equal([20f, 30f, 40f, 0f, 0f], copy);
    }

    [Fact]
    public void Callback_SeesTheNewSampleAndItsStatistics()
    {
        var value = new MinMaxCurrent(maxHistoryItems: 3, averageMinSampleCount: 1);
        var seen = new List<(float Current, float Max, float Average)>();
        value.NewCurrentValueCallback = () => seen.Add((value.Current, value.Max, value.Average));

        value.Current = 10;
        value.Current = 20;

        // The callback runs after Max and Average include the new sample: (10 + 20) / 2 = 15.
        Assert.Equal([(10f, 10f, 10f), (20f, 20f, 15f)], seen);
    }
}
