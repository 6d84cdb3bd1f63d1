// Stand-in for the modkit plugin this plugin depends on (namespace MycopunkShared): named channels
// between mods, hotkey bookkeeping, HUD text helpers and shared teammate HUD lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using TMPro;
using UnityEngine;

namespace MycopunkShared
{
    public static class ModChannels
    {
        static readonly Dictionary<string, Delegate> providers = new Dictionary<string, Delegate>();

        /// <summary>Stores a provider under its name; null withdraws it.</summary>
        public static void Publish(string name, Delegate provider)
        {
            if (provider == null) providers.Remove(name);
            else providers[name] = provider;
        }

        /// <summary>What another mod asks for: the provider published under name, or null.</summary>
        public static T Get<T>(string name) where T : Delegate
        {
            return providers.TryGetValue(name, out Delegate provider) ? provider as T : null;
        }

        public static string FormatDps(float dps, int kills, bool estimated)
        {
            return (estimated ? "~" : "") + dps.ToString("0", CultureInfo.InvariantCulture) + " DPS, " + kills + " kills";
        }
    }

    public static class Hotkeys
    {
        /// <summary>Logs keys that two mods bind; a plugin that declares no hotkeys has none to report.</summary>
        public static void ReportConflicts(BaseUnityPlugin plugin) { }
    }

    public static class HudVisibility
    {
        /// <summary>Whether the game's results screen is open; the stand-in game never opens one.</summary>
        public static bool ResultsOpen() { return false; }
    }

    public static class GameHudText
    {
        /// <summary>A copy of template's style under parent, named name.</summary>
        public static TextMeshProUGUI Create(TextMeshProUGUI template, Transform parent, string name)
        {
            TextMeshProUGUI text = UnityEngine.Object.Instantiate(template, parent, false);
            text.name = name;
            return text;
        }

        /// <summary>Assigns the text only when it changes, so the label is not rebuilt each frame.</summary>
        public static void SetText(TextMeshProUGUI label, string text)
        {
            if (label.text != text) label.text = text;
        }
    }

    /// <summary>Extra text lines that mods stack under a teammate HUD's name text.</summary>
    public static class UnityTeammateHud
    {
        sealed class Line { public string Id; public int Order; public TextMeshProUGUI Text; }
        static readonly Dictionary<TeammateHUD, List<Line>> lines = new Dictionary<TeammateHUD, List<Line>>();
        static readonly FieldInfo NameText = typeof(TeammateHUD).GetField("nameText",
            BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>The text line lineId under hud, created on first use; lines are stacked by order.</summary>
        public static TextMeshProUGUI AddText(TeammateHUD hud, string lineId, int order)
        {
            if (!lines.TryGetValue(hud, out List<Line> list)) lines[hud] = list = new List<Line>();
            // A line whose object was destroyed elsewhere is forgotten and made again.
            list.RemoveAll(line => line.Text == null);
            foreach (Line line in list)
                if (line.Id == lineId) return line.Text;
            GameObject gameObject = new GameObject(lineId, typeof(RectTransform));
            gameObject.transform.SetParent(hud.transform, false);
            TextMeshProUGUI text = gameObject.AddComponent<TextMeshProUGUI>();
            text.text = "";
            list.Add(new Line { Id = lineId, Order = order, Text = text });
            list.Sort((a, b) => a.Order.CompareTo(b.Order));
            return text;
        }

        /// <summary>Stacks hud's lines under its name text, one line height apart, in order.</summary>
        public static void Place(TeammateHUD hud)
        {
            TextMeshProUGUI name = NameText.GetValue(hud) as TextMeshProUGUI;
            if (name == null || !lines.TryGetValue(hud, out List<Line> list)) return;
            Vector3 next = name.transform.localPosition;
            float height = name.fontSize;
            foreach (Line line in list)
            {
                if (line.Text == null) continue;
                next.y -= height * 1.2f;
                line.Text.transform.localPosition = next;
                height = line.Text.fontSize;
            }
        }

        public static void Remove(TeammateHUD hud, string lineId)
        {
            if (!lines.TryGetValue(hud, out List<Line> list)) return;
            Line line = list.Find(candidate => candidate.Id == lineId);
            if (line == null) return;
            list.Remove(line);
            if (list.Count == 0) lines.Remove(hud);
            UnityEngine.Object.Destroy(line.Text.gameObject);
        }
    }
}
