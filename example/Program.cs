// The start: does the host's part. BepInEx adds the plugin to a GameObject; the game has a local
// player with one gear overlay under a HUD canvas and a title text, and raises each argument as the
// local player's hit of that damage on an enemy, or as a kill ("kill"); Unity runs a frame of 0.2 s
// after each. After each frame it prints what the HUD shows.
using System;
using System.Globalization;
using Pigeon.Movement;
using TMPro;
using UnityEngine;

GameObject hud = new GameObject("HUD", typeof(RectTransform), typeof(Canvas));
TextMeshProUGUI title = new GameObject("Title", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
title.transform.SetParent(hud.transform, false);
title.text = "Player";
title.fontSize = 18f;
PlayerLook.Instance = new GameObject("Camera").AddComponent<PlayerLook>();
PlayerLook.Instance.PlayerTitleText = title;
EquippableHUDOverlay gear = new GameObject("Gear HUD", typeof(RectTransform)).AddComponent<EquippableHUDOverlay>();
gear.transform.SetParent(hud.transform, false);
gear.transform.localPosition = new Vector3(-400f, -250f, 0f);
Player.LocalPlayer = new GameObject("Player").AddComponent<Player>();
Player.LocalPlayer.EquipHuds(gear);
EnemyCore enemy = new GameObject("Enemy").AddComponent<EnemyCore>();

new GameObject("BepInEx_Manager").AddComponent<Plugin>();

foreach (string arg in args)
{
    if (arg == "kill") PlayerData.OnLocalPlayerKillTarget(new KillCallbackData { target = enemy });
    else PlayerData.OnLocalPlayerDamageTarget(new DamageCallbackData { target = enemy,
        damageData = new DamageData { damage = float.Parse(arg, CultureInfo.InvariantCulture) } });
    EngineLoop.Frame(0.2f);
    Console.WriteLine(arg.PadRight(5) + " HUD: " + Shown("DPS Checker Local") + " | burst: "
        + Shown("DPS Checker Burst Damage") + (GUI.Boxes.Count > 0 ? " | box: " + string.Join(" ", GUI.Labels) : ""));
}

static string Shown(string name)
{
    foreach (TextMeshProUGUI text in UnityEngine.Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsInactive.Exclude))
        if (text.name == name) return text.text;
    return "-";
}
