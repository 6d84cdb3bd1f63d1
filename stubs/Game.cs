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
    public float health = 100f;
    public FollowTypes Type { get { return FollowTypes.Enemy; } }
    public bool IsAlive { get { return health > 0f; } }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage_Server(DamageData data, IDamageSource source)
    {
        if (!IsAlive) return;
        health -= data.damage;
        if (health <= 0f) { health = 1f; Kill_Server(source); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Kill_Server(IDamageSource source) { health = 0f; }
}

public class EnemyCore : EnemyPart { }

public class ObjectTarget : NetworkBehaviour
{
    public float damageTaken;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage_Server(DamageData data, IDamageSource source) { damageTaken += data.damage; }
}

public class DynamicTrainingTarget : ObjectTarget, ITarget
{
    public FollowTypes Type { get { return FollowTypes.None; } }
    public bool IsAlive { get { return true; } }
}

public class MissionManager : NetworkBehaviour
{
    public static MissionManager Instance { get; set; }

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
