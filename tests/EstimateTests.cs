/*
 * Checks how the plugin estimates a teammate's damage, kills and DPS from the game's server damage
 * and kill calls and from enemy RPCs, both on the host and on a client. Each test starts a small
 * networked session with the local player and a mate. It then fires damage through server calls or
 * through RPC readers built by Rpc, and reads the result from the published stats provider or the
 * teammate HUD line. The last tests reach into Netcode's static RPC handler table to check that
 * the plugin hooks types spawned after load, leaves a handler it did not install alone and
 * restores the originals on unload.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Pigeon.Movement;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

public class EstimateTests : HostTest
{
    const uint DamageRpc = 3500258196u, KillRpc = 3954280513u;
    /// <summary>
    /// Netcode's per-type dispatch table, read by reflection: behaviour type, then RPC id, mapping
    /// to the handler that receives it. Being static, it keeps every change from one test to the
    /// next.
    /// </summary>
    static readonly Dictionary<Type, Dictionary<uint, NetworkBehaviour.RpcReceiveHandler>> Table
        = (Dictionary<Type, Dictionary<uint, NetworkBehaviour.RpcReceiveHandler>>)typeof(NetworkBehaviour)
            .GetField("__rpc_func_table", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh host manager and mate.
    /// </summary>
    readonly NetworkManager host = new GameObject("Host").AddComponent<NetworkManager>();
    readonly Player mate = new GameObject("Mate").AddComponent<Player>();
    /// <summary>
    /// Looks the provider up again on each call, so the result follows whether the plugin is loaded
    /// at that moment.
    /// </summary>
    static string Stats(ulong clientId) { return Provider()(clientId); }

    // Each of these types is spawned by one test only, as the RPC table outlives a test.
    sealed class Turret : NetworkBehaviour, IDamageSource, IGear { public UnityEngine.Object GetBase() { return this; } }
    sealed class Boss : EnemyCore { }
    sealed class Spitter : EnemyCore { }

    /// <summary>Starts this game as the host (mate is client 1) or as client 1 (mate is the host).</summary>
    void Start(bool asHost)
    {
        // The host is always started: in a client game it stands for the remote host the mate
        // plays on.
        host.StartHost();
        NetworkManager local = host;
        if (!asHost) { local = new GameObject("Client").AddComponent<NetworkManager>(); local.StartClient(); }
        // Everything spawned later through Spawned registers with this manager, so it is the side
        // under test.
        NetworkManager.Singleton = local;
        Player.LocalPlayer.Spawn(local, local.LocalClientId, true);
        // The mate takes whichever id the local player does not: 1 beside a host, 0 (the host)
        // beside a client.
        mate.Spawn(local, asHost ? 1ul : 0ul, true);
        GameManager.players = new List<Player> { Player.LocalPlayer, mate };
        // The shared enemy is owned by client 0, the host.
        Enemy.Spawn(local, 0);
    }

    /// <summary>
    /// The new behaviour gets the owner's client id, which is how the plugin can tie it to that
    /// player.
    /// </summary>
    T Spawned<T>(Player owner) where T : NetworkBehaviour
    {
        T behaviour = new GameObject(typeof(T).Name).AddComponent<T>();
        behaviour.Spawn(NetworkManager.Singleton, owner.OwnerClientId);
        return behaviour;
    }

    /// <summary>
    /// Ownership is set both ways: the Netcode owner id and the gun's Player field.
    /// </summary>
    Gun GunOf(Player owner) { Gun gun = Spawned<Gun>(owner); gun.Player = owner; return gun; }

    /// <summary>
    /// Builds the bytes a handler reads: the RPC id, then DamageData for a damage RPC only (a null
    /// damage builds a kill RPC), then a reference to the source behaviour.
    /// </summary>
    static FastBufferReader Rpc(NetworkBehaviour source, float? damage)
    {
        // Netcode hands the handler a reader already past the message header.
        FastBufferWriter writer = new FastBufferWriter(20, Allocator.Temp);
        writer.WriteValueSafe(damage.HasValue ? DamageRpc : KillRpc);
        if (damage.HasValue) writer.WriteValueSafe(new DamageData { damage = damage.Value });
        writer.WriteValueSafe(new NetworkBehaviourReference(source));
        FastBufferReader reader = new FastBufferReader(writer.ToArray(), Allocator.Temp);
        reader.ReadValueSafe(out uint _);
        return reader;
    }

    static DamageData Damage(float amount) { return new DamageData { damage = amount }; }

    [Fact]
    public void OnTheHostTeammateDamageShowsMarkedOnTheirLine()
    {
        Start(true);
        TeammateHUD hud = Under<TeammateHUD>(Hud, "Teammate HUD", 0f);
        hud.Initialize(mate);
        // 40 from the mate's gun, 30 from a grenade the mate threw and 20 on a training dummy sum
        // to 90, and the ~ marks each figure as an estimate.
        Enemy.ApplyDamage_Server(Damage(40f), GunOf(mate));
        Throwable grenade = new GameObject("Grenade").AddComponent<Throwable>();
        grenade.Player = mate;
        Enemy.ApplyDamage_Server(Damage(30f), grenade);
        new GameObject("Dummy").AddComponent<DynamicTrainingTarget>().ApplyDamage_Server(Damage(20f), GunOf(mate));
        EngineLoop.Frame(0.1f);
        Assert.Equal("DPS ~90  T ~90  K ~0", hud.transform.GetChild(1).GetComponent<TextMeshProUGUI>().text);
    }

    [Fact]
    public void DamageAndKillsReportedByTheServerAndAnRpcCountOnce()
    {
        Start(true);
        Gun gun = GunOf(mate);
        // The server call and the RPC for the same 40 hit count once, so 40 + 150 gives 190; the
        // kill RPC and Kill_Server likewise give one kill for the mate, client 1.
        Enemy.ApplyDamage_Server(Damage(40f), gun);
        Enemy.ReceiveRpc(DamageRpc, Rpc(gun, 40f));
        Enemy.ApplyDamage_Server(Damage(150f), gun);
        Enemy.ReceiveRpc(KillRpc, Rpc(gun, null));
        Enemy.Kill_Server(gun);
        Assert.Equal("~190 DPS, 1 kills", Stats(1));
    }

    [Fact]
    public void DeadTargetsLocalDamageAndUnmatchedSourcesCountNothing()
    {
        Start(true);
        EnemyCore dead = Spawned<EnemyCore>(mate);
        // A target already at zero health takes no counted damage.
        dead.health = 0f;
        dead.ApplyDamage_Server(Damage(50f), GunOf(mate));
        // The local player's own gun is not a teammate's, and a grenade with no Player has no
        // owner to match.
        Enemy.ApplyDamage_Server(Damage(20f), GunOf(Player.LocalPlayer));
        Enemy.ApplyDamage_Server(Damage(30f), new GameObject("Grenade").AddComponent<Throwable>());
        Assert.Null(Stats(1));
        // On the host, client 0 is the local player, so there are no remote stats for it.
        Assert.False(Plugin.TryGetRemoteStats(0, out _, out _, out _));
    }

    [Fact]
    public void GearIsMatchedByItsOwnerOnlyOnceSpawned()
    {
        // As a client, so that the owner id 0 of unspawned gear would be the mate's.
        Start(false);
        Enemy.ApplyDamage_Server(Damage(25f), Spawned<Turret>(mate));
        Enemy.ApplyDamage_Server(Damage(60f), new GameObject("Turret").AddComponent<Turret>());
        // Only the spawned turret's 25 counts; the unspawned one is ignored despite its matching
        // owner id.
        Assert.Equal("~25 DPS, 0 kills", Stats(0));
    }

    [Fact]
    public void OnAClientAnObservedDamageRpcBecomesAnEstimateAndTheGameStillHandlesIt()
    {
        Start(false);
        Gun gun = GunOf(mate);
        Enemy.ReceiveRpc(DamageRpc, Rpc(gun, 40f));
        // A health of 60 after the 40 shows the game's own handler still ran after the plugin
        // observed the RPC.
        Assert.Equal(60f, Enemy.health);
        Enemy.ReceiveRpc(KillRpc, Rpc(gun, null));
        // A second kill RPC for the already dead enemy adds no kill, so the total stays 1.
        Enemy.ReceiveRpc(KillRpc, Rpc(gun, null));
        Assert.False(Enemy.IsAlive);
        Assert.Equal("~40 DPS, 1 kills", Stats(0));
    }

    [Fact]
    public void ATypeSpawnedAfterLoadIsHooked()
    {
        Start(false);
        // Boss is first spawned after the plugin loaded, yet its damage RPC is still estimated.
        Boss boss = Spawned<Boss>(mate);
        boss.ReceiveRpc(DamageRpc, Rpc(GunOf(mate), 40f));
        Assert.Equal("~40 DPS, 0 kills", Stats(0));
    }

    [Fact]
    public void AReplacedHandlerIsLeftAloneAndUnloadPutsTheOriginalsBack()
    {
        // Unloading first lets the replaced handler be in the table before the plugin loads again.
        UnityEngine.Object.Destroy(Plugin);
        Start(false);
        Spitter spitter = Spawned<Spitter>(mate);
        int replacedRuns = 0;
        // A handler the plugin did not install, put in place of Spitter's damage handler.
        Table[typeof(Spitter)][DamageRpc] = (target, reader, parameters) => replacedRuns++;
        Plugin = Load();
        spitter.ReceiveRpc(DamageRpc, Rpc(GunOf(mate), 40f));
        // The replacement ran once, untouched, no estimate was made and a warning was logged,
        // while EnemyCore's handler was still swapped.
        Assert.Equal(1, replacedRuns);
        Assert.Null(Stats(0));
        Assert.Contains("unsupported or modified target RPC handler", Log.ToString());
        Assert.NotEqual("__rpc_handler_3500258196", Table[typeof(EnemyCore)][DamageRpc].Method.Name);
        UnityEngine.Object.Destroy(Plugin);
        // Unloading puts EnemyCore's own handler back.
        Assert.Equal("__rpc_handler_3500258196", Table[typeof(EnemyCore)][DamageRpc].Method.Name);
    }
}
