using MelsaRa.SafeErase.Function.Core;

namespace MelsaRa.SafeErase.Function.Tests;

public class EraseMethodTests
{
    /// <summary>
    /// Each pass is shown as "R" when it is random, otherwise as the bytes it writes, joined by
    /// "/".
    /// </summary>
    private static string Plan(EraseMethod method, int? passes = null) =>
        string.Join(" ", EraseMethodFactory.CreateFillMethods(method, passes).Select(fill =>
        {
            if (fill is FillRandom)
            {
                return "R";
            }

            // A user pattern gets three bytes so that one full period of a three-byte pattern
            // shows. Every other fixed fill repeats a single byte.
            var bytes = new byte[fill is FillUserPattern ? 3 : 1];
            fill.Fill(bytes, 0, bytes.Length);
            return string.Join("/", bytes);
        }));

    [Fact]
    public void EachMethodHasItsPassPlan()
    {
        Assert.Equal("0", Plan(EraseMethod.Zeros));
        Assert.Equal("R 0 R", Plan(EraseMethod.Nsa3));
        Assert.Equal("246 0 255 R 0 255 R", Plan(EraseMethod.Nsa7));
        Assert.Equal("0 255 0 255 0 R", Plan(EraseMethod.Bsi));
        Assert.Equal("R", Plan(EraseMethod.Solid));
        Assert.Equal("R", Plan(EraseMethod.Random));
        Assert.Equal("R R R", Plan(EraseMethod.Random, 3));

        // The Gutmann plan has 35 passes, with four random passes at each end and fixed patterns
        // between them. Only a few of those patterns are checked by position.
        var gutmann = Plan(EraseMethod.Gutmann).Split(' ');
        Assert.Equal(35, gutmann.Length);
        Assert.All(gutmann.Take(4).Concat(gutmann.TakeLast(4)), pass => Assert.Equal("R", pass));
        Assert.Equal(["85", "170", "146/73/36"], gutmann.Skip(4).Take(3));
        Assert.Equal("219/109/182", gutmann[30]);
    }

    [Fact]
    public void FactoryRefusesMethodsWithoutPasses()
    {
        // A pass count of zero and an enum value with no definition are both refused in the same
        // way.
        Assert.Throws<ArgumentOutOfRangeException>(() => EraseMethodFactory.CreateFillMethods(EraseMethod.Random, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => EraseMethodFactory.CreateFillMethods((EraseMethod)99));
        // NoErasure has no passes: callers handle it before the factory.
        Assert.Throws<ArgumentOutOfRangeException>(() => EraseMethodFactory.CreateFillMethods(EraseMethod.NoErasure));
    }

    /// <summary>
    /// Names are trimmed and matched without regard to case, and aliases map onto a method. A
    /// number parses only when it is a defined value, so "3" works and "42" does not.
    /// </summary>
    [Theory]
    [InlineData("gutmann", true, EraseMethod.Gutmann)]
    [InlineData(" NistClear ", true, EraseMethod.Random)]
    [InlineData("bsicon6", true, EraseMethod.Random)]
    [InlineData("3", true, EraseMethod.Bsi)]
    [InlineData("42", false, EraseMethod.Random)]
    [InlineData("Shred", false, EraseMethod.Random)]
    [InlineData("  ", false, EraseMethod.Random)]
    [InlineData(null, false, EraseMethod.Random)]
    public void NamesAndAliasesParse(string? text, bool parsed, EraseMethod expected)
    {
        // When parsing fails, the out value is still Random.
        Assert.Equal(parsed, EraseMethodInfo.TryParse(text, out var method));
        Assert.Equal(expected, method);
    }

    [Fact]
    public void LegacyMethodsAreTheFixedPlans()
    {
        Assert.True(EraseMethodInfo.IsLegacy(EraseMethod.Gutmann));
        Assert.False(EraseMethodInfo.IsLegacy(EraseMethod.Random));
        Assert.False(EraseMethodInfo.IsDefined((EraseMethod)99));
    }

    /// <summary>
    /// Solid replaces the configured method only when both flags are true. NoErasure is never
    /// replaced.
    /// </summary>
    [Theory]
    [InlineData(EraseMethod.Gutmann, true, true, EraseMethod.Solid)]
    [InlineData(EraseMethod.Gutmann, true, false, EraseMethod.Gutmann)]
    [InlineData(EraseMethod.Gutmann, false, true, EraseMethod.Gutmann)]
    [InlineData(EraseMethod.NoErasure, true, true, EraseMethod.NoErasure)]
    public void SsdPolicyPicksSolidOnlyForAllFlashTargets(EraseMethod configured, bool ssd, bool solid, EraseMethod expected) =>
        Assert.Equal(expected, EraseMethodSelector.ResolveMethod(configured, ssd, solid));

    [Fact]
    public void UserPatternKeepsItsPhaseAcrossBufferEnds()
    {
        // The first buffer is 65,536 bytes, which is 3 × 21,845 + 1. The second call must
        // therefore resume at the second pattern byte, not restart at the first.
        var fill = new FillUserPattern([146, 73, 36]);
        var first = new byte[65536];
        var second = new byte[100];
        fill.Fill(first, 0, first.Length);
        // Only offsets 10 to 59 of the second buffer are written. The bytes around them must stay
        // zero.
        fill.Fill(second, 10, 50);

        var written = first.Concat(second.Skip(10).Take(50)).ToArray();
        for (int index = 0; index < written.Length; index++)
        {
            Assert.Equal(new byte[] { 146, 73, 36 }[index % 3], written[index]);
        }

        Assert.All(second.Take(10).Concat(second.Skip(60)), b => Assert.Equal(0, b));
    }
}
