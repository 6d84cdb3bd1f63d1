/*
 * Tracks one player's damage in a sliding one-second window, along with the peak window total,
 * lifetime damage and kills, and a separate burst total that resets after 4.5 s without a hit.
 * EstimatedDps keeps one window per player id and creates it on the first damage or kill.
 */
using System.Collections.Generic;

/// <summary>A true one-second total.</summary>
internal sealed class DpsWindow
{
    /// <summary>
    /// Each entry pairs a hit time with its damage, in arrival order, so expired hits are always at
    /// the front.
    /// </summary>
    readonly Queue<KeyValuePair<float, float>> hits = new Queue<KeyValuePair<float, float>>();
    float total, lastBurstTime;
    double burstDamage;
    bool burstActive;
    public float Peak { get; private set; }
    public float TotalDamage { get; private set; }
    public int Kills { get; private set; }

    public void Add(float time, float damage)
    {
        // Zero, negative, NaN and infinite damage are ignored and leave all totals unchanged.
        if (damage <= 0 || float.IsNaN(damage) || float.IsInfinity(damage)) return;
        // Expiring old hits before adding this one means Peak compares only hits from the last
        // second.
        Current(time);
        hits.Enqueue(new KeyValuePair<float, float>(time, damage));
        total += damage; TotalDamage += damage;
        if (total > Peak) Peak = total;
    }

    public void AddKill() { Kills++; }

    public void AddBurst(float time, float damage)
    {
        if (damage <= 0 || float.IsNaN(damage) || float.IsInfinity(damage)) return;
        // A gap of 4.5 s or more starts a new burst. For example, hits at 10 s and 15 s give two
        // separate bursts.
        if (!burstActive || time - lastBurstTime >= 4.5f) burstDamage = 0;
        burstDamage += damage;
        lastBurstTime = time;
        burstActive = true;
    }

    public CombatStats Snapshot(float time)
    {
        return new CombatStats { Dps = Current(time), Max = Peak, TotalDamage = TotalDamage,
            Kills = Kills, TotalsKnown = true, DamageKnown = true };
    }

    public double Burst(float time, out float remaining)
    {
        // With the last burst hit at 10 s and time at 12 s, remaining is 2.5 s. At 14.5 s it
        // reaches 0, and the burst is cleared.
        remaining = burstActive ? 4.5f - (time - lastBurstTime) : 0f;
        if (remaining <= 0) { burstDamage = 0; burstActive = false; return 0; }
        return burstDamage;
    }
    public float Current(float time)
    {
        while (hits.Count > 0 && time - hits.Peek().Key >= 1f) total -= hits.Dequeue().Value;
        // Setting the total to zero on an empty window removes rounding drift left by repeated
        // subtraction.
        if (hits.Count == 0) total = 0;
        return total;
    }
    public void Clear() { hits.Clear(); total = Peak = TotalDamage = 0; Kills = 0; burstDamage = lastBurstTime = 0; burstActive = false; }
}

internal sealed class EstimatedDps
{
    sealed class PlayerDamage
    {
        public readonly DpsWindow Window = new DpsWindow();
    }

    readonly Dictionary<ulong, PlayerDamage> players = new Dictionary<ulong, PlayerDamage>();

    public void Add(ulong id, float time, float damage)
    {
        if (damage <= 0 || float.IsNaN(damage) || float.IsInfinity(damage)) return;
        if (!players.TryGetValue(id, out PlayerDamage stat)) players[id] = stat = new PlayerDamage();
        stat.Window.Add(time, damage);
    }

    public void AddKill(ulong id)
    {
        if (!players.TryGetValue(id, out PlayerDamage stat)) players[id] = stat = new PlayerDamage();
        stat.Window.AddKill();
    }

    /// <summary>
    /// Unknown ids return false with all-zero stats.
    /// </summary>
    public bool TryGet(ulong id, float time, out CombatStats stats)
    {
        if (players.TryGetValue(id, out PlayerDamage stat)) { stats = stat.Window.Snapshot(time); return true; }
        stats = new CombatStats();
        return false;
    }

    public void Clear()
    {
        players.Clear();
    }
}
