/*
 * Tests the local player's own figures: the DPS, total and kill line placed above the HUD's top
 * active gear overlay, the fallback GUI box when no overlay is active, and the burst damage text
 * and its fade. It also covers the events that clear or keep the figures: scene loads, mission
 * start and end, and plugin unload. Each test feeds hits and kills through Hit and Kill, then runs
 * engine frames so the plugin's per-frame code builds the text.
 */
using HarmonyLib;
using Pigeon.Movement;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class LocalFiguresTests : HostTest
{
    /// <summary>
    /// A live target whose follow type is Player; hits on it count for nothing.
    /// </summary>
    sealed class Ally : ITarget
    {
        public FollowTypes Type { get { return FollowTypes.Player; } }
        public bool IsAlive { get { return true; } }
    }

    [Fact]
    public void LoadPatchesTheGamePublishesTheProviderAndLogs()
    {
        Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(PlayerData), "OnLocalPlayerDamageTarget"));
        // The postfix is registered under the plugin's Harmony id.
        Assert.Contains(patches.Postfixes, patch => patch.owner == "mycopunk.dpschecker");
        Assert.NotNull(Provider());
        // The level is padded to seven characters by the logger, then followed by the plugin's
        // name.
        Assert.Contains("[Info   :DPS Checker] DPS Checker loaded.", Log.ToString());
    }

    [Fact]
    public void HitsAndKillsShowAboveTheHighestActiveOverlay()
    {
        // The overlay at 300 is inactive, so the highest active one is top at -100, above Gear at
        // -250.
        EquippableHUDOverlay higher = Under<EquippableHUDOverlay>(Hud, "Hidden gear", 300f);
        higher.gameObject.SetActive(false);
        EquippableHUDOverlay top = Under<EquippableHUDOverlay>(Hud, "Top gear", -100f);
        Player.LocalPlayer.EquipHuds(Gear, higher, top);
        DynamicTrainingTarget dummy = new GameObject("Dummy").AddComponent<DynamicTrainingTarget>();
        // Counted: 120 on the enemy plus 80 on the dummy is 200, and one kill.
        Hit(Enemy, 120f); Hit(dummy, 80f); Kill(Enemy);
        // Neither a non-positive amount, a target that is no enemy nor a killed part counts.
        Hit(Enemy, 0f); Hit(Enemy, -5f); Hit(Enemy, float.NaN); Hit(new Ally(), 50f);
        Kill(new GameObject("Arm").AddComponent<EnemyPart>());
        EngineLoop.Frame(0.2f);
        TMPro.TextMeshProUGUI label = Shown("DPS Checker Local");
        Assert.Equal("DPS 200  T 200  K 1", label.text);
        Assert.Same(Hud.transform, label.transform.parent);
        // The top overlay's top-left corner is 50 above its centre; the label sits 4 above that.
        Assert.Equal(-100f + 50f + 4f, label.transform.localPosition.y);
        // No fallback box is drawn while the label can be placed.
        Assert.Empty(GUI.Boxes);
    }

    [Fact]
    public void WithNoActiveOverlayTheFallbackBoxShowsTheLine()
    {
        // With the only overlay hidden, there is nothing to place the label above.
        Gear.gameObject.SetActive(false);
        Hit(Enemy, 50f);
        EngineLoop.Frame(0.2f);
        Assert.Null(Shown("DPS Checker Local"));
        Assert.Single(GUI.Boxes);
        Assert.Equal(new[] { "DPS 50  T 50  K 0" }, GUI.Labels);
    }

    [Fact]
    public void BurstShowsThenFadesAndIsGone4_5sAfterTheLastHit()
    {
        // The two hits, 1 s apart, sum to 200.2, which the burst shows as 201.
        Hit(Enemy, 120.2f);
        EngineLoop.Frame(1f);
        Hit(Enemy, 80f);
        // 3.2 s after the last hit the burst is still fully opaque.
        EngineLoop.Frame(3.2f);
        TMPro.TextMeshProUGUI burst = Shown("DPS Checker Burst Damage");
        Assert.Equal("201", burst.text);
        Assert.Equal(1f, burst.color.a);
        // 4.1 s after the last hit its alpha is half.
        EngineLoop.Frame(0.9f);
        Assert.Equal(0.5f, burst.color.a, 3);
        // A little over 0.4 s, as the clock is a float.
        EngineLoop.Frame(0.401f);
        Assert.Null(Shown("DPS Checker Burst Damage"));
    }

    [Fact]
    public void SceneLoadClearsTheLabel()
    {
        Hit(Enemy, 50f);
        EngineLoop.Frame(0.2f);
        Assert.NotNull(Shown("DPS Checker Local"));
        // The load removes both texts at once.
        SceneManager.LoadScene("Hub");
        Assert.Null(Shown("DPS Checker Local"));
        Assert.Null(Shown("DPS Checker Burst Damage"));
        // With the mission hooks in place, a scene load keeps the figures.
        EngineLoop.Frame(0.2f);
        Assert.Equal("DPS 50  T 50  K 0", Shown("DPS Checker Local").text);
    }

    [Fact]
    public void TheCurrentMissionsBoundariesClearTheFiguresAndAStaleManagersDoNot()
    {
        // Two managers, with mission created last.
        MissionManager stale = new GameObject("Old mission").AddComponent<MissionManager>();
        MissionManager mission = new GameObject("Mission").AddComponent<MissionManager>();
        Hit(Enemy, 50f);
        // Destroying the older one leaves the 50 in place.
        UnityEngine.Object.Destroy(stale);
        EngineLoop.Frame(0.1f);
        Assert.Equal("DPS 50  T 50  K 0", Shown("DPS Checker Local").text);
        // The current mission starting resets the figures to zero.
        mission.OnMissionStarted_Client();
        EngineLoop.Frame(0.1f);
        Assert.Equal("DPS 0  T 0  K 0", Shown("DPS Checker Local").text);
        Hit(Enemy, 30f); Kill(Enemy);
        // Destroying the current mission clears the 30 and the kill taken since its start.
        UnityEngine.Object.Destroy(mission);
        EngineLoop.Frame(0.1f);
        Assert.Equal("DPS 0  T 0  K 0", Shown("DPS Checker Local").text);
    }

    [Fact]
    public void AfterUnloadAHitCountsNothing()
    {
        Hit(Enemy, 50f);
        EngineLoop.Frame(0.2f);
        // Unloading removes the label and withdraws the provider at once.
        UnityEngine.Object.Destroy(Plugin);
        Assert.Null(Shown("DPS Checker Local"));
        Assert.Null(Provider());
        // Hits while unloaded are never seen, so the reloaded plugin starts at zero.
        Hit(Enemy, 70f);
        Kill(Enemy);
        Plugin = Load();
        EngineLoop.Frame(0.2f);
        Assert.Equal("DPS 0  T 0  K 0", Shown("DPS Checker Local").text);
    }
}
