/*
 * Exchanges each player's CombatStats through a named Netcode message on a star layout around the
 * host. Tick must be called repeatedly with the local stats. It follows the current
 * NetworkManager, registers the message handler and disconnect callback once per manager, and
 * sends on a timer. Received values are kept in RemoteDps under the id of the player they describe
 * and read back through TryGet.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Pigeon.Movement;
using Unity.Collections;
using Unity.Netcode;

/// <summary>
/// Shares combat stats over a named message. Clients send their own values to the
/// host, and the host relays each peer's values to the other peers.
/// </summary>
internal sealed class DpsNetwork : IDisposable
{
    /// <summary>
    /// The message name must match on every peer, or the message is not delivered to this handler.
    /// </summary>
    const string Message = "mycopunk.dpschecker.v1";
    readonly ManualLogSource log;
    NetworkManager manager; float nextSend; bool failed, registered;
    readonly RemoteDps values = new RemoteDps();
    readonly HashSet<ulong> peers = new HashSet<ulong>();

    public DpsNetwork(ManualLogSource log) { this.log = log; }
    public bool TryGet(ulong id, out CombatStats value) { return values.TryGet(id, UnityEngine.Time.unscaledTime, out value); }
    public void ClearValues() { values.Clear(); nextSend = 0f; }

    public void Tick(CombatStats localStats)
    {
        NetworkManager current = NetworkManager.Singleton;
        // A new singleton, or one that stopped listening, drops all state and unregisters. It also
        // clears failed, so a new session can share again.
        if (current != manager || manager != null && !manager.IsListening) { Dispose(); manager = current != null && current.IsListening ? current : null; failed = false; }
        // Sending requires either a host or a client that has finished connecting.
        if (manager == null || failed || !manager.IsListening || !manager.IsServer && !manager.IsConnectedClient) return;
        try
        {
            if (manager.CustomMessagingManager == null) return;
            if (!registered)
            {
                manager.CustomMessagingManager.RegisterNamedMessageHandler(Message, OnMessage);
                manager.OnClientDisconnectCallback += OnDisconnect;
                registered = true;
            }
            // Registration happens on the first eligible Tick even when the send timer has not yet
            // elapsed.
            if (UnityEngine.Time.unscaledTime < nextSend) return;
            if (!manager.IsServer)
            {
                // A client sends every 0.25 s while it holds values from the host, and once a second
                // otherwise.
                nextSend = UnityEngine.Time.unscaledTime + (values.TryGet(NetworkManager.ServerClientId, UnityEngine.Time.unscaledTime, out _) ? .25f : 1f);
                Send(NetworkManager.ServerClientId, manager.LocalClientId, localStats);
                return;
            }
            // Each host tick sends every peer the host's own stats plus every other peer's stored
            // stats. With three peers that is 3 plus 6, or 9 messages, every 0.25 s.
            nextSend = UnityEngine.Time.unscaledTime + .25f;
            foreach (ulong recipient in peers)
            {
                Send(recipient, manager.LocalClientId, localStats);
                foreach (ulong source in peers)
                    if (source != recipient && values.TryGet(source, UnityEngine.Time.unscaledTime, out CombatStats other))
                        Send(recipient, source, other);
            }
        }
        catch (Exception error)
        {
            log.LogWarning("DPS sharing disabled for this session: " + error);
            failed = true;
        }
    }

    void Send(ulong recipient, ulong source, CombatStats value)
    {
        // 26 bytes is the exact payload size: an 8-byte id, three 4-byte numbers for Dps, Max and
        // Kills, a 1-byte flag, 4 bytes for TotalDamage and a final 1-byte flag.
        using (FastBufferWriter writer = new FastBufferWriter(26, Allocator.Temp))
        {
            writer.WriteValueSafe(source);
            writer.WriteValueSafe(value.Dps);
            writer.WriteValueSafe(value.Max);
            writer.WriteValueSafe(value.Kills);
            byte flag = (byte)(value.TotalsKnown ? 1 : 0);
            writer.WriteValueSafe(flag);
            writer.WriteValueSafe(value.TotalDamage);
            flag = (byte)(value.DamageKnown ? 1 : 0);
            writer.WriteValueSafe(flag);
            // Unreliable sequenced delivery can drop a message, and the next periodic send
            // replaces it.
            manager.CustomMessagingManager.SendNamedMessage(Message, recipient, writer, NetworkDelivery.UnreliableSequenced);
        }
    }
    void OnMessage(ulong sender, FastBufferReader reader)
    {
        try
        {
            ulong source; CombatStats value = new CombatStats();
            reader.ReadValueSafe(out source); reader.ReadValueSafe(out value.Dps);
            // Shorter payloads are accepted. Max, Kills and the totals flag (9 bytes) are read
            // only if present, and so are TotalDamage and its flag (5 bytes); absent fields stay
            // at their defaults.
            if (reader.Length - reader.Position >= 9)
            {
                reader.ReadValueSafe(out value.Max); reader.ReadValueSafe(out value.Kills);
                reader.ReadValueSafe(out byte totalsFlag);
                // A flag byte above 1 rejects the whole message, and nothing is stored.
                if (totalsFlag > 1) return;
                value.TotalsKnown = totalsFlag == 1;
            }
            if (reader.Length - reader.Position >= 5)
            {
                reader.ReadValueSafe(out value.TotalDamage);
                reader.ReadValueSafe(out byte damageFlag);
                if (damageFlag > 1) return;
                value.DamageKnown = damageFlag == 1;
            }
            if (manager.IsServer)
            {
                // The host ignores its own id and unknown senders, and overwrites the claimed
                // source with the sender's id. A peer is added to the relay set only when Set
                // reports success.
                if (sender == manager.LocalClientId || !manager.ConnectedClients.ContainsKey(sender)) return;
                source = sender; // The host only accepts a peer's values under its own id.
                if (values.Set(source, value, UnityEngine.Time.unscaledTime)) peers.Add(sender);
            }
            else if (sender == NetworkManager.ServerClientId && source != manager.LocalClientId)
                values.Set(source, value, UnityEngine.Time.unscaledTime);
        }
        catch (Exception error) { log.LogWarning("Invalid DPS message: " + error.Message); }
    }

    /// <summary>
    /// Removing the id stops relaying to that peer and drops its stored stats.
    /// </summary>
    void OnDisconnect(ulong id) { peers.Remove(id); values.Remove(id); }
    public void Dispose()
    {
        // The handler and callback are removed only if they were registered on this manager.
        if (manager != null && registered)
        {
            manager.OnClientDisconnectCallback -= OnDisconnect;
            if (manager.CustomMessagingManager != null) manager.CustomMessagingManager.UnregisterNamedMessageHandler(Message);
        }
        registered = false;
        peers.Clear(); values.Clear(); manager = null; nextSend = 0f;
    }
}
