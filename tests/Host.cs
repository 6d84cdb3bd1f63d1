/*
 * Builds a fresh scene for each test and captures console output into Log, which is how the plugin
 * logger's lines become checkable. Hit and Kill drive the game's local damage and kill callbacks,
 * and Shown finds a visible text by name. The title sits at (-400, 0) and the gear overlay at
 * (-400, -250), so tests can add overlays above or below it. Tests run one at a time because the
 * scene, the game singletons and the console redirect are all static state that Dispose resets.
 */
using System;
using System.IO;
using MycopunkShared;
using Pigeon.Movement;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The stand-in host for one test: a HUD canvas with the local player's title text and a gear
/// overlay, an enemy, and the plugin added as BepInEx adds it. Disposing quits the game.
/// </summary>
public abstract class HostTest : IDisposable
{
    /// <summary>
    /// Captured once, before any test redirects the console, so Dispose can restore the real
    /// output.
    /// </summary>
    static readonly TextWriter StandardOut = Console.Out;
    protected readonly StringWriter Log = new StringWriter();
    protected readonly GameObject Hud = new GameObject("HUD", typeof(RectTransform), typeof(Canvas));
    protected readonly TextMeshProUGUI Title;
    protected readonly EquippableHUDOverlay Gear;
    protected readonly EnemyCore Enemy = new GameObject("Enemy").AddComponent<EnemyCore>();
    protected Plugin Plugin;

    protected HostTest()
    {
        // Redirected first, so the plugin's load message lands in Log.
        Console.SetOut(Log);
        Title = Under<TextMeshProUGUI>(Hud, "Title", 0f);
        Title.fontSize = 18f;
        PlayerLook.Instance = new GameObject("Camera").AddComponent<PlayerLook>();
        PlayerLook.Instance.PlayerTitleText = Title;
        Gear = Under<EquippableHUDOverlay>(Hud, "Gear HUD", -250f);
        Player.LocalPlayer = new GameObject("Player").AddComponent<Player>();
        Player.LocalPlayer.EquipHuds(Gear);
        // Loaded last, once the HUD, camera and player exist.
        Plugin = Load();
    }

    protected static Plugin Load() { return new GameObject("BepInEx_Manager").AddComponent<Plugin>(); }

    /// <summary>The stats provider the plugin publishes for other mods, or null.</summary>
    protected static Func<ulong, string> Provider() { return ModChannels.Get<Func<ulong, string>>("MycopunkShared.DpsChecker.Stats.v1"); }

    protected static T Under<T>(GameObject parent, string name, float y) where T : Component
    {
        // Each part gets a RectTransform, so it has world corners that can be measured.
        T part = new GameObject(name, typeof(RectTransform)).AddComponent<T>();
        part.transform.SetParent(parent.transform, false);
        // Every part shares x -400; only y sets the vertical order the overlay tests rely on.
        part.transform.localPosition = new Vector3(-400f, y, 0f);
        return part;
    }

    protected static void Hit(ITarget target, float damage)
    {
        // Calls the game's own callback, so the plugin's postfix sees the hit just as in play.
        PlayerData.OnLocalPlayerDamageTarget(new DamageCallbackData { target = target,
            damageData = new DamageData { damage = damage } });
    }

    protected static void Kill(ITarget target) { PlayerData.OnLocalPlayerKillTarget(new KillCallbackData { target = target }); }

    /// <summary>The active text named name, or null.</summary>
    protected static TextMeshProUGUI Shown(string name)
    {
        // Inactive texts are excluded, so a hidden or destroyed label gives null.
        foreach (TextMeshProUGUI text in UnityEngine.Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsInactive.Exclude))
            if (text.name == name) return text;
        return null;
    }

    public virtual void Dispose()
    {
        // Quit destroys every root object, the plugin included, before the statics that point into
        // the scene are cleared.
        EngineLoop.Quit();
        Player.LocalPlayer = null; PlayerLook.Instance = null; NetworkManager.Singleton = null;
        MissionManager.Instance = null; GameManager.players = null;
        Console.SetOut(StandardOut);
    }
}
