/*
 * Checks that each client's combat figures reach the host as one named raw message, and that the
 * host shows them on the teammate line, relays them to other clients and serves them through the
 * provider, either exactly or as estimates. The constructor starts the host and makes it the
 * Singleton. Each client then gets a manager of its own started as a client, and Tick swaps the
 * Singleton to that client while its DpsNetwork runs. Send writes typed values by hand, so tests
 * can feed short, malformed or spoofed payloads. EngineLoop.Frame moves time on so messages are
 * delivered and figures go stale.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Pigeon.Movement;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

/// <summary>The plugin hosts; each client is a manager of its own in this process.</summary>
public class SharingTests : HostTest
{
    /// <summary>
    /// Both Send and the relay handler in the second test use this name, so it has to match the
    /// name the plugin listens on.
    /// </summary>
    const string Message = "mycopunk.dpschecker.v1";
    readonly NetworkManager host = new GameObject("Host").AddComponent<NetworkManager>();
    readonly Func<ulong, string> stats;

    public SharingTests()
    {
        // The host must be running and be the Singleton before the local player spawns as client
        // 0; the provider is only read after one 0.1 s frame.
        host.StartHost();
        NetworkManager.Singleton = host;
        Player.LocalPlayer.Spawn(host, 0, true);
        EngineLoop.Frame(0.1f);
        stats = Provider();
    }

    static NetworkManager Client()
    {
        NetworkManager client = new GameObject("Client").AddComponent<NetworkManager>();
        client.StartClient();
        return client;
    }

    /// <summary>A client's own game: its manager is the Singleton while it ticks.</summary>
    void Tick(DpsNetwork network, NetworkManager client, CombatStats figures)
    {
        NetworkManager.Singleton = client;
        network.Tick(figures);
        // Restoring the host matters because the rest of each test (HUD lines, provider, Send)
        // assumes the host is the Singleton.
        NetworkManager.Singleton = host;
    }

    /// <summary>Sends the values as one raw message from client to the host.</summary>
    static void Send(NetworkManager client, params object[] values)
    {
        // The longest payload here is ulong 8 + float 4 + float 4 + int 4 + byte 1 = 21 bytes,
        // which fits in 26; values of any other type match no case and are skipped.
        using (FastBufferWriter writer = new FastBufferWriter(26, Allocator.Temp))
        {
            foreach (object value in values)
                switch (value)
                {
                    case ulong id: writer.WriteValueSafe(id); break;
                    case float number: writer.WriteValueSafe(number); break;
                    case int count: writer.WriteValueSafe(count); break;
                    case byte flag: writer.WriteValueSafe(flag); break;
                }
            client.CustomMessagingManager.SendNamedMessage(Message, NetworkManager.ServerClientId, writer);
        }
    }

    TextMeshProUGUI TeammateLine(ulong clientId)
    {
        Player mate = new GameObject("Mate").AddComponent<Player>();
        mate.Spawn(host, clientId, true);
        TeammateHUD hud = Under<TeammateHUD>(Hud, "Teammate HUD", 0f);
        hud.Initialize(mate);
        // Child 0 is the name text, as TeammateTests reads it, so child 1 is the figures line.
        return hud.transform.GetChild(1).GetComponent<TextMeshProUGUI>();
    }

    [Fact]
    public void AClientsFiguresShowUnmarkedOnItsTeammateLine()
    {
        NetworkManager client = Client();
        TextMeshProUGUI line = TeammateLine(client.LocalClientId);
        Tick(new DpsNetwork(new ManualLogSource("Client")), client, new CombatStats { Dps = 50f, Max = 70f,
            TotalDamage = 1234f, Kills = 3, TotalsKnown = true, DamageKnown = true });
        EngineLoop.Frame(0.3f);
        // 1234 total damage is shown as 1.2k, and no "~" appears because both TotalsKnown and
        // DamageKnown are set; the 0.3 s frame covers the quarter-second refresh.
        Assert.Equal("DPS 50  T 1.2k  K 3", line.text);
    }

    [Fact]
    public void TheHostRelaysOthersFiguresButNeverAClientsOwn()
    {
        NetworkManager first = Client(), second = Client();
        DpsNetwork firstNetwork = new DpsNetwork(new ManualLogSource("Client"));
        List<ulong> toSecond = new List<ulong>();
        second.CustomMessagingManager.RegisterNamedMessageHandler(Message, (sender, reader) =>
        {
            reader.ReadValueSafe(out ulong source);
            toSecond.Add(source);
        });
        // The host's own 100 damage becomes the host's DPS, which is relayed with source 0.
        Hit(Enemy, 100f);
        Tick(firstNetwork, first, new CombatStats { Dps = 10f, TotalsKnown = true });
        Send(second, 2ul, 20f);
        EngineLoop.Frame(0.3f);
        // The second client receives the host (0) and the first client (1) but not its own id 2.
        Assert.Equal(new ulong[] { 0, 1 }, toSecond);
        Assert.True(firstNetwork.TryGet(0, out CombatStats fromHost));
        Assert.Equal(100f, fromHost.Dps);
        Assert.True(firstNetwork.TryGet(2, out CombatStats fromSecond));
        Assert.Equal(20f, fromSecond.Dps);
    }

    [Fact]
    public void FiguresFallBackToEstimatesWhenStaleOrDisconnected()
    {
        NetworkManager quiet = Client(), leaving = Client();
        Send(quiet, 1ul, 40f);
        Send(leaving, 2ul, 40f);
        // 2.9 s is not yet stale; the later 0.2 s frame brings quiet to 3.1 s without news and its
        // figures are dropped.
        EngineLoop.Frame(2.9f);
        Assert.Equal("~40 DPS, 0 kills", stats(1));
        leaving.Shutdown();
        // A disconnect removes figures at once, without waiting for staleness.
        Assert.Null(stats(2));
        EngineLoop.Frame(0.2f);
        Assert.Null(stats(1));
    }

    [Fact]
    public void MessagesAreReadByTheRules()
    {
        NetworkManager client = Client();
        // A flag byte other than 0 or 1 drops the whole message.
        Send(client, 1ul, 40f, 50f, 2, (byte)2);
        Assert.Null(stats(1));
        // Short messages leave the totals unknown, so Max keeps the running peak of DPS readings.
        Send(client, 1ul, 40f);
        Send(client, 1ul, 90f);
        Send(client, 1ul, 60f);
        // The readings 40, 90 and 60 leave a peak of 90, and "~" marks it as an estimate.
        Assert.Equal("~90 DPS, 0 kills", stats(1));
        // A claim to be another client is taken under the sender's own id.
        Send(client, 7ul, 30f, 30f, 4, (byte)1);
        Assert.Null(stats(7));
        // The full message, with flag 1, replaces client 1's estimate, so the text is exact: no
        // "~", and 4 kills.
        Assert.Equal("30 DPS, 4 kills", stats(1));
    }
}
