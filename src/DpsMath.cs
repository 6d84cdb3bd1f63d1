/*
 * Formats a player's DPS, total damage and kills into one HUD line. StatsText caches that line and
 * rebuilds it only when a shown value or a formatting flag changes.
 */
using System.Globalization;

internal struct CombatStats
{
    public float Dps;
    public float Max;
    public float TotalDamage;
    public int Kills;
    public bool TotalsKnown;
    public bool DamageKnown;

    public static string Compact(float value)
    {
        if (value < 1000f) return value.ToString("0", CultureInfo.InvariantCulture);
        // The 999950 cut-off is where value/1000 under "0.#" would round up to "1000k". For
        // example, 999949 shows "999.9k" and 999950 becomes "1m".
        if (value < 999950f) return (value / 1000f).ToString("0.#", CultureInfo.InvariantCulture) + "k";
        return (value / 1000000f).ToString("0.#", CultureInfo.InvariantCulture) + "m";
    }

    public string Format(bool dpsEstimated, bool totalsEstimated, bool local = false)
    {
        string dpsPrefix = dpsEstimated ? "~" : "";
        string totalsPrefix = totalsEstimated ? "~" : "";
        // Kills get "~" only when totals are estimated, and then only if DPS is estimated too or
        // totals aren't known.
        string killsPrefix = totalsEstimated && (dpsEstimated || !TotalsKnown) ? "~" : "";
        return "DPS " + dpsPrefix + Compact(Dps) + "  T " +
            totalsPrefix + Compact(TotalDamage) + "  K " + killsPrefix + Kills;
    }
}

internal sealed class StatsText
{
    private string text;
    private float dps;
    private float totalDamage;
    private int kills;
    private int flags = -1;

    public string Get(CombatStats stats, bool dpsEstimated, bool totalsEstimated, bool local = false)
    {
        // The three flags become bits 1, 2 and 4, so changing any flag gives a different key and
        // forces a rebuild.
        int key = (dpsEstimated ? 1 : 0) | (totalsEstimated ? 2 : 0) | (local ? 4 : 0);
        // Equals is used rather than != because NaN.Equals(NaN) is true, so a NaN value doesn't
        // force a rebuild on every call.
        if (text == null || !stats.Dps.Equals(dps) || !stats.TotalDamage.Equals(totalDamage) ||
            stats.Kills != kills || key != flags)
        {
            text = stats.Format(dpsEstimated, totalsEstimated, local);
            dps = stats.Dps;
            totalDamage = stats.TotalDamage;
            kills = stats.Kills;
            flags = key;
        }
        return text;
    }
}
