/*
 * Shares combat stats between peers over one named custom message. Each client sends its own stats
 * to the server, and the server relays its own stats and every other accepted peer's stats to each
 * peer. Tick must be called regularly. It follows NetworkManager.Singleton, tears down and
 * re-registers when the manager changes or stops listening, and throttles sends by unscaled time.
 * Received stats are stored per client id for TryGet to read. An exception during a tick disables
 * sharing until the manager changes or stops listening.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Unity.Collections;
using Unity.Netcode;

internal sealed class DpsNetwork : IDisposable
{
    private const string Message = "mycopunk.dpschecker.v1";
    private readonly ManualLogSource log;
    private readonly RemoteDps values = new RemoteDps();
    /// <summary>
    /// Used on the server only: clients whose stats were accepted, and therefore the relay targets.
    /// </summary>
    private readonly HashSet<ulong> peers = new HashSet<ulong>();
    private NetworkManager manager;
    private float nextSend;
    private bool failed;
    private bool registered;

    public DpsNetwork(ManualLogSource log) { this.log = log; }
    public bool TryGet(ulong id, out CombatStats value)
    {
        return values.TryGet(id, UnityEngine.Time.unscaledTime, out value);
    }
    public void ClearValues() { values.Clear(); nextSend = 0f; }

    public void Tick(CombatStats localStats)
    {
        NetworkManager current = NetworkManager.Singleton;
        // Dispose also clears peers and stored values, so stats from a previous session are never
        // relayed into a new one.
        if (current != manager || (manager != null && !manager.IsListening)) { Dispose(); manager = current != null && current.IsListening ? current : null; failed = false; }
        if (manager == null || failed || !manager.IsListening || (!manager.IsServer && !manager.IsConnectedClient)) return;
        try
        {
            if (manager.CustomMessagingManager == null) return;
            // Registration waits until the messaging manager exists and happens once per manager;
            // Dispose resets the flag.
            if (!registered) { manager.CustomMessagingManager.RegisterNamedMessageHandler(Message, OnMessage); manager.OnClientDisconnectCallback += OnDisconnect; registered = true; }
            if (UnityEngine.Time.unscaledTime < nextSend) return;
            // A client sends every 0.25 s while it holds a value from the server, and once a
            // second otherwise.
            if (!manager.IsServer) { nextSend = UnityEngine.Time.unscaledTime + (values.TryGet(NetworkManager.ServerClientId, UnityEngine.Time.unscaledTime, out _) ? .25f : 1f); Send(NetworkManager.ServerClientId, manager.LocalClientId, localStats); return; }
            nextSend = UnityEngine.Time.unscaledTime + .25f;
            // Each peer gets the host's stats and then every other peer's stored stats, one
            // message per source. With 3 peers that is up to 3 × 3 = 9 messages every 0.25 s.
            foreach (ulong recipient in peers)
            {
                Send(recipient, manager.LocalClientId, localStats);
                foreach (ulong source in peers)
                    if (source != recipient && values.TryGet(source, UnityEngine.Time.unscaledTime, out CombatStats other))
                        Send(recipient, source, other);
            }
        }
        catch (Exception ex) { log.LogWarning("DPS sharing disabled for this session: " + ex); failed = true; }
    }

    private void Send(ulong recipient, ulong source, CombatStats value)
    {
        // 26 bytes = 8 (source id) + 4 (Dps) + 4 (Max) + 4 (Kills) + 1 + 4 (TotalDamage) + 1.
        // OnMessage reads the same layout back.
        using (FastBufferWriter writer = new FastBufferWriter(26, Allocator.Temp))
        {
            writer.WriteValueSafe(source);
            writer.WriteValueSafe(value.Dps); writer.WriteValueSafe(value.Max);
            writer.WriteValueSafe(value.Kills);
            byte known = (byte)(value.TotalsKnown ? 1 : 0);
            writer.WriteValueSafe(known);
            writer.WriteValueSafe(value.TotalDamage);
            known = (byte)(value.DamageKnown ? 1 : 0);
            writer.WriteValueSafe(known);
            // Sequenced unreliable delivery drops packets that arrive after newer ones, so an
            // older snapshot can't replace a newer one.
            manager.CustomMessagingManager.SendNamedMessage(Message, recipient, writer, NetworkDelivery.UnreliableSequenced);
        }
    }

    private void OnMessage(ulong sender, FastBufferReader reader)
    {
        try
        {
            reader.ReadValueSafe(out ulong source);
            CombatStats value = new CombatStats();
            reader.ReadValueSafe(out value.Dps);
            // The trailing fields are optional, so a message holding only the id and DPS still
            // parses. 9 bytes is Max + Kills + flag, and 5 is TotalDamage + flag.
            if (reader.Length - reader.Position >= 9)
            {
                reader.ReadValueSafe(out value.Max);
                reader.ReadValueSafe(out value.Kills);
                reader.ReadValueSafe(out byte knownByte);
                // A flag byte other than 0 or 1 rejects the whole message.
                if (knownByte > 1) return;
                value.TotalsKnown = knownByte == 1;
            }
            if (reader.Length - reader.Position >= 5)
            {
                reader.ReadValueSafe(out value.TotalDamage);
                reader.ReadValueSafe(out byte damageByte);
                if (damageByte > 1) return;
                value.DamageKnown = damageByte == 1;
            }
            if (manager.IsServer)
            {
                // The server ignores the claimed source id, so a client can only report its own
                // stats. This is accepted only from a connected client other than the host itself.
                source = sender;
                if (sender == manager.LocalClientId || !manager.ConnectedClients.ContainsKey(sender)) return;
                // A client becomes a relay target only when Set accepts its value.
                if (values.Set(source, value, UnityEngine.Time.unscaledTime)) peers.Add(sender);
            }
            else if (sender == NetworkManager.ServerClientId && source != manager.LocalClientId)
            {
                // Clients accept values only when they come from the server, and they ignore any
                // entry about themselves.
                values.Set(source,
                    value, UnityEngine.Time.unscaledTime);
            }
        }
        catch (Exception ex) { log.LogWarning("Invalid DPS message: " + ex.Message); }
    }

    /// <summary>
    /// A disconnected client stops being relayed, and its stored stats are dropped.
    /// </summary>
    private void OnDisconnect(ulong id) { peers.Remove(id); values.Remove(id); }
    public void Dispose()
    {
        // Handlers are unhooked only if they were registered. The state is reset either way, so
        // the next live manager gets a fresh registration in Tick.
        if (manager != null && registered)
        {
            manager.OnClientDisconnectCallback -= OnDisconnect;
            if (manager.CustomMessagingManager != null) manager.CustomMessagingManager.UnregisterNamedMessageHandler(Message);
        }
        registered = false;
        peers.Clear(); values.Clear(); manager = null; nextSend = 0f;
    }
}
