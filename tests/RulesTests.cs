/*
 * Exercises the plugin's plain rules without the engine: the one-second DPS window and its peak,
 * the compact number format, the ~ marking of estimated figures and the cached stats text.
 */
using Xunit;

public class RulesTests
{
    [Fact]
    public void WindowSumsOneSecondAndKeepsThePeak()
    {
        DpsWindow window = new DpsWindow();
        window.Add(0f, 30f);
        window.Add(0.6f, 50f);
        // At 0.99 both hits, 30 and 50, are still inside the window, giving 80.
        Assert.Equal(80f, window.Current(0.99f));
        // A hit expires exactly one second after it landed.
        Assert.Equal(50f, window.Current(1f));
        window.Add(1.5f, 10f);
        // By 2.6 the hit at 1.5 has expired (at 2.5), so current DPS is 0, while the peak stays 80
        // and the total is 30 + 50 + 10 = 90.
        CombatStats stats = window.Snapshot(2.6f);
        Assert.Equal(0f, stats.Dps);
        Assert.Equal(80f, stats.Max);
        Assert.Equal(90f, stats.TotalDamage);
    }

    [Theory]
    [InlineData(999.4f, "999")]
    [InlineData(1000f, "1k")]
    [InlineData(999949f, "999.9k")]
    [InlineData(999950f, "1m")]
    [InlineData(2500000f, "2.5m")]
    public void CompactSwitchesUnitsAtItsBounds(float value, string text)
    {
        // Each case sits on a unit bound: 999949 still shows as 999.9k, while 999950, which is
        // 1000.0k to one decimal, shows as 1m.
        Assert.Equal(text, CombatStats.Compact(value));
    }

    [Fact]
    public void FormatMarksEstimates()
    {
        CombatStats stats = new CombatStats { Dps = 12f, TotalDamage = 340f, Kills = 2, TotalsKnown = true };
        // With neither flag nothing is marked; with both, every figure is.
        Assert.Equal("DPS 12  T 340  K 2", stats.Format(false, false));
        Assert.Equal("DPS ~12  T ~340  K ~2", stats.Format(true, true));
        // Reported kills stay unmarked beside measured DPS, unless totals were never reported.
        Assert.Equal("DPS 12  T ~340  K 2", stats.Format(false, true));
        stats.TotalsKnown = false;
        Assert.Equal("DPS 12  T ~340  K ~2", stats.Format(false, true));
    }

    [Fact]
    public void StatsTextReformatsOnlyOnAChange()
    {
        StatsText text = new StatsText();
        CombatStats stats = new CombatStats { Dps = 5f, Max = 9f };
        string first = text.Get(stats, false, false);
        stats.Max = 20f;
        // Raising only Max, which the line does not show, gives back the same string instance.
        Assert.Same(first, text.Get(stats, false, false));
        // A change of flags does reformat, and changing back reformats again.
        Assert.Equal("DPS ~5  T ~0  K ~0", text.Get(stats, true, true));
        Assert.Equal("DPS 5  T 0  K 0", text.Get(stats, false, false));
    }
}
