// Stand-in for the game itself: the types the plugin names, with the state and calls it reads. The
// game's own systems (weapons, enemies' AI, missions, HUD layout) are not rebuilt; the host program
// (example/ or a test) plays the game's part by calling these members.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using Pigeon.Movement;

namespace Pigeon.Movement
{
    public class Player : NetworkBehaviour
    {
        private EquippableHUDOverlay[] gearHUDs = new EquippableHUDOverlay[0];

        public static Player LocalPlayer { get; set; }

        /// <summary>The game shows one HUD overlay for each piece of gear the player equips.</summary>
        public void EquipHuds(params EquippableHUDOverlay[] overlays) { gearHUDs = overlays; }
    }

    public class PlayerLook : MonoBehaviour
    {
        public static PlayerLook Instance { get; set; }
        public TextMeshProUGUI PlayerTitleText { get; set; }
    }
}

[Flags] public enum FollowTypes { None = 0, Player = 1, Enemy = 2 }

[Flags] public enum ModFlags { None = 0, IsClientSide = 1 }

/// <summary>Marks a mod for the game's mod list.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class MycoMod : Attribute
{
    public MycoMod(string name, ModFlags flags) { }
}

public interface ITarget
{
    FollowTypes Type { get; }
    bool IsAlive { get; }
}

public interface IDamageSource
{
    UnityEngine.Object GetBase();
}

public interface IGear { }

public struct DamageData
{
    public float damage;
}

public struct DamageCallbackData
{
    public DamageData damageData;
    public ITarget target;
}

public struct KillCallbackData
{
    public ITarget target;
}

/// <summary>The local player's records; the game calls these when the local player hits or kills a target.</summary>
public static class PlayerData
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnLocalPlayerDamageTarget(DamageCallbackData data) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnLocalPlayerKillTarget(KillCallbackData data) { }
}

public class EquippableHUDOverlay : MonoBehaviour { }

public class GameManager : MonoBehaviour
{
    public static List<Player> players;
}

public class Gun : NetworkBehaviour, IDamageSource, IGear
{
    public Player Player { get; set; }
    public UnityEngine.Object GetBase() { return this; }
}

public class Throwable : NetworkBehaviour, IDamageSource
{
    public Player Player { get; set; }
    public UnityEngine.Object GetBase() { return this; }
}

public class EnemyPart : NetworkBehaviour, ITarget
{
    const uint DamageRpc = 3500258196u, KillRpc = 3954280513u;
    public float health = 100f;
    public FollowTypes Type { get { return FollowTypes.Enemy; } }
    public bool IsAlive { get { return health > 0f; } }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage_Server(DamageData data, IDamageSource source)
    {
        if (!IsAlive) return;
        if (data.damage >= health) Kill_Server(source);
        else health -= data.damage;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Kill_Server(IDamageSource source) { health = 0f; }

    protected override void __initializeRpcs()
    {
        __registerRpc(DamageRpc, __rpc_handler_3500258196);
        __registerRpc(KillRpc, __rpc_handler_3954280513);
    }

    // A client's side of the server's damage RPC: damage, then its source.
    static void __rpc_handler_3500258196(NetworkBehaviour target, FastBufferReader reader, __RpcParams parameters)
    {
        reader.ReadValueSafe(out DamageData data);
        reader.ReadValueSafe(out NetworkBehaviourReference source);
        EnemyPart part = (EnemyPart)target;
        part.health = Math.Max(0f, part.health - data.damage);
    }

    // A client's side of the server's kill RPC: the killing source alone.
    static void __rpc_handler_3954280513(NetworkBehaviour target, FastBufferReader reader, __RpcParams parameters)
    {
        reader.ReadValueSafe(out NetworkBehaviourReference source);
        ((EnemyPart)target).health = 0f;
    }
}

public class EnemyCore : EnemyPart { }

public class ObjectTarget : NetworkBehaviour
{
    public float damageTaken;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage_Server(DamageData data, IDamageSource source) { damageTaken += data.damage; }

    protected override void __initializeRpcs() { __registerRpc(4264469793u, __rpc_handler_4264469793); }

    static void __rpc_handler_4264469793(NetworkBehaviour target, FastBufferReader reader, __RpcParams parameters)
    {
        reader.ReadValueSafe(out DamageData data);
        reader.ReadValueSafe(out NetworkBehaviourReference source);
        ((ObjectTarget)target).damageTaken += data.damage;
    }
}

public class DynamicTrainingTarget : ObjectTarget, ITarget
{
    public FollowTypes Type { get { return FollowTypes.None; } }
    public bool IsAlive { get { return true; } }
}

public class MissionManager : NetworkBehaviour
{
    public static MissionManager Instance { get; set; }

    private void Awake() { Instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMissionStarted_Client() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() { if (Instance == this) Instance = null; }
}

/// <summary>A teammate's panel on the HUD; the game initialises one when a teammate joins.</summary>
public class TeammateHUD : MonoBehaviour
{
    private TextMeshProUGUI nameText;
    private Player player;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize(Player player)
    {
        this.player = player;
        if (nameText == null)
        {
            nameText = new GameObject("Name", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            nameText.transform.SetParent(transform, false);
        }
        nameText.text = player.name;
    }
}
