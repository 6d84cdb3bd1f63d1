/*
 * Checks that the plugin gives every teammate HUD exactly one figures line. The line copies the
 * name text's colour and size, sits below it and refreshes at most every quarter second. HUDs that
 * existed before the plugin loaded also get a line, and unloading removes both the lines and the
 * provider. Join spawns a player, builds its HUD and keeps the player in mate so a test can
 * initialise the HUD again.
 */
using System;
using System.Linq;
using Pigeon.Movement;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using Xunit;

public class TeammateTests : HostTest
{
    readonly NetworkManager net = new GameObject("Network").AddComponent<NetworkManager>();
    readonly Color red = new Color(1f, 0f, 0f, 1f);

    public TeammateTests()
    {
        net.StartHost();
        NetworkManager.Singleton = net;
        Player.LocalPlayer.Spawn(net, 0, true);
    }

    Player mate;

    TeammateHUD Join(ulong clientId)
    {
        mate = new GameObject("Mate " + clientId).AddComponent<Player>();
        mate.Spawn(net, clientId, true);
        TeammateHUD hud = Under<TeammateHUD>(Hud, "Teammate HUD", 0f);
        hud.Initialize(mate);
        return hud;
    }

    static TextMeshProUGUI NameText(TeammateHUD hud) { return hud.transform.GetChild(0).GetComponent<TextMeshProUGUI>(); }

    static TextMeshProUGUI[] Lines(TeammateHUD hud)
    {
        // Inactive texts are included so that a hidden duplicate line would still be counted.
        return UnityEngine.Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsInactive.Include)
            .Where(text => text.name == "galvabex.dpschecker" && text.transform.parent == hud.transform).ToArray();
    }

    [Fact]
    public void ATeammateWhoJoinsGetsOneLineThatFollowsTheNameText()
    {
        TeammateHUD hud = Join(1);
        NameText(hud).color = red;
        NameText(hud).fontSize = 24f;
        // A HUD that initialises twice keeps one line.
        hud.Initialize(mate);
        TextMeshProUGUI line = Assert.Single(Lines(hud));
        // Before any figures arrive, every value carries "~" as an estimate.
        Assert.Equal("DPS ~0  T ~0  K ~0", line.text);
        Assert.Equal(red, line.color);
        Assert.Equal(24f, line.fontSize);
        Assert.True(line.transform.localPosition.y < NameText(hud).transform.localPosition.y);
    }

    [Fact]
    public void AHudThatExistedBeforeLoadGetsOneLine()
    {
        UnityEngine.Object.Destroy(Plugin);
        TeammateHUD hud = Join(2);
        // Plugin is pointed at the newly loaded instance, so later uses of Plugin reach it.
        Plugin = Load();
        Assert.Equal("DPS ~0  T ~0  K ~0", Assert.Single(Lines(hud)).text);
    }

    [Fact]
    public void TheLineRefreshesAtMostEveryQuarterSecond()
    {
        TeammateHUD hud = Join(1);
        EngineLoop.Frame(0.1f);
        NameText(hud).color = red;
        // The line refreshed in the 0.1 s frame; this frame is only 0.2 s later, under a quarter
        // second, so the red is not copied until the next 0.1 s.
        EngineLoop.Frame(0.2f);
        Assert.Equal(Color.white, Lines(hud)[0].color);
        EngineLoop.Frame(0.1f);
        Assert.Equal(red, Lines(hud)[0].color);
    }

    [Fact]
    public void TheProviderGivesLocalFiguresAndIsWithdrawnOnUnload()
    {
        TeammateHUD hud = Join(1);
        Func<ulong, string> stats = Provider();
        Hit(Enemy, 120f); Hit(Enemy, 30f); Kill(Enemy);
        // 120 + 30 damage gives 150 DPS, and the single kill gives 1; local figures are exact, so
        // there is no "~".
        Assert.Equal("150 DPS, 1 kills", stats(0));
        Assert.Null(stats(7));
        UnityEngine.Object.Destroy(Plugin);
        // Unloading withdraws the provider and destroys every added line.
        Assert.Null(Provider());
        Assert.Empty(Lines(hud));
    }
}
