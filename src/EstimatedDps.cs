/*
 * Keeps per-player damage estimates keyed by client id. DpsWindow holds a sliding one-second
 * damage sum, whose highest value becomes the peak, along with running totals, kills and a burst
 * sum that lapses 4.5 s after the last burst hit. EstimatedDps creates a window on an id's first
 * valid hit or kill and turns it into a CombatStats snapshot on request.
 */
using System.Collections.Generic;

internal sealed class DpsWindow
{
    /// <summary>
    /// Stores (time, damage) pairs in arrival order. Expiry only looks at the front, so times are
    /// expected to be non-decreasing.
    /// </summary>
    private readonly Queue<KeyValuePair<float, float>> hits =
        new Queue<KeyValuePair<float, float>>();
    private float total, lastBurstTime;
    private double burstDamage;
    private bool burstActive;
    public float Peak { get; private set; }
    public float TotalDamage { get; private set; }
    public int Kills { get; private set; }

    public void Add(float time, float damage)
    {
        if (damage <= 0f || float.IsNaN(damage) || float.IsInfinity(damage)) return;
        // Old hits expire first, so the peak is compared with the current one-second sum. For
        // example, 30 at t=0 and 50 at t=0.5 give 80; a hit of 20 at t=1.2 drops the first,
        // leaving 70 while the peak stays 80.
        Current(time);
        hits.Enqueue(new KeyValuePair<float, float>(time, damage));
        total += damage; TotalDamage += damage;
        if (total > Peak) Peak = total;
    }

    public void AddKill() { Kills++; }

    public void AddBurst(float time, float damage)
    {
        if (damage <= 0f || float.IsNaN(damage) || float.IsInfinity(damage)) return;
        // A hit 4.5 s or more after the previous burst hit starts a new burst instead of extending
        // the old one.
        if (!burstActive || time - lastBurstTime >= 4.5f) burstDamage = 0;
        burstDamage += damage;
        lastBurstTime = time;
        burstActive = true;
    }

    public double Burst(float time, out float remaining)
    {
        // For example, with the last burst hit at 10 s and a query at 12 s, 2.5 s remain. Once
        // remaining reaches zero or less, the burst resets and 0 is returned.
        remaining = burstActive ? 4.5f - (time - lastBurstTime) : 0f;
        if (remaining <= 0f) { burstDamage = 0; burstActive = false; return 0; }
        return burstDamage;
    }
    public CombatStats Snapshot(float time)
    {
        // Locally measured values, so both known flags are true.
        return new CombatStats { Dps = Current(time), Max = Peak, TotalDamage = TotalDamage, Kills = Kills, TotalsKnown = true, DamageKnown = true };
    }

    public float Current(float time)
    {
        while (hits.Count > 0 && time - hits.Peek().Key >= 1f) total -= hits.Dequeue().Value;
        // Resetting to exactly zero once empty discards rounding error left by repeated float
        // subtraction.
        if (hits.Count == 0) total = 0f;
        return total;
    }
    public void Clear()
    {
        hits.Clear(); total = 0f; Peak = 0f; TotalDamage = 0f; Kills = 0;
        burstDamage = 0; lastBurstTime = 0f; burstActive = false;
    }
}

internal sealed class EstimatedDps
{
    private sealed class PlayerDamage
    {
        public readonly DpsWindow Window = new DpsWindow();
    }

    private readonly Dictionary<ulong, PlayerDamage> players =
        new Dictionary<ulong, PlayerDamage>();

    public void Add(ulong id, float time, float damage)
    {
        // Checked here as well, so an invalid hit doesn't create an entry for a new id.
        if (damage <= 0f || float.IsNaN(damage) || float.IsInfinity(damage)) return;
        if (!players.ContainsKey(id)) players[id] = new PlayerDamage();
        players[id].Window.Add(time, damage);
    }

    public void AddKill(ulong id) { if (!players.ContainsKey(id)) players[id] = new PlayerDamage(); players[id].Window.AddKill(); }
    public bool TryGet(ulong id, float time, out CombatStats stats)
    {
        PlayerDamage player;
        if (players.TryGetValue(id, out player))
        {
            stats = player.Window.Snapshot(time);
            return true;
        }
        stats = default(CombatStats);
        return false;
    }

    public void Clear() { players.Clear(); }
}
