/*
 * Shows a fading burst-damage number beside the screen centre and turns combat stats into a
 * compact, cached text line. BurstLabel builds its label from a template HUD text on that
 * template's root canvas and rebuilds it whenever the root canvas changes. CombatStats holds one
 * player's numbers. StatsText calls Format only when a shown value or flag differs from the last
 * call.
 */
using TMPro;
using MycopunkShared;
using UnityEngine;
using UnityEngine.UI;

internal sealed class BurstLabel
{
    TextMeshProUGUI label;
    Canvas canvas;
    string shown;

    public void Refresh(TextMeshProUGUI template, double damage, float remaining)
    {
        // The label is hidden but kept when there is no damage, no usable template canvas, an
        // inactive root canvas, or an open results screen.
        if (damage <= 0 || template == null || template.canvas == null || !template.canvas.rootCanvas.isActiveAndEnabled || HudVisibility.ResultsOpen())
        {
            if (label != null) label.gameObject.SetActive(false);
            return;
        }
        Canvas root = template.canvas.rootCanvas;
        // A new label is built when none exists or the template's root canvas changed. Clear
        // destroys the old one first, so only one label exists.
        if (label == null || canvas != root)
        {
            Clear();
            canvas = root;
            label = GameHudText.Create(template, root.transform, "DPS Checker Burst Damage");
            label.alignment = TextAlignmentOptions.MidlineLeft;
            label.fontSize = 20;
            label.fontStyle = FontStyles.Bold;
            RectTransform rect = label.rectTransform;
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = Vector2.zero;
            rect.anchoredPosition = new Vector2(32f, -28f);
            rect.sizeDelta = new Vector2(220f, 28f);
            rect.localScale = Vector3.one;
            rect.localRotation = Quaternion.identity;
            label.transform.SetAsLastSibling();
        }
        // Rounds up, so 12.1 shows "13". Invariant culture keeps the digits the same in every
        // locale, and the text is assigned only when the number changes.
        string text = System.Math.Ceiling(damage).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
        if (shown != text) { shown = text; label.text = text; }
        Color color = Color.white;
        // The label stays opaque until 0.8 s remain, then fades. For example, 0.4 s remaining
        // gives an alpha of 0.5.
        color.a = Mathf.Clamp01(remaining / 0.8f);
        label.color = color;
        if (!label.gameObject.activeSelf) label.gameObject.SetActive(true);
    }

    public void Clear()
    {
        if (label != null) Object.Destroy(label.gameObject);
        label = null;
        canvas = null;
        shown = null;
    }
}
internal struct CombatStats
{
    public float Dps;
    public float Max;
    public float TotalDamage;
    public int Kills;
    public bool TotalsKnown;
    public bool DamageKnown;

    public static string Compact(float value)
    {
        // Below 1000 the value is printed whole. Higher values are scaled and printed with one
        // optional decimal, so 1234 shows "1.2k".
        if (value < 1000) return value.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
        // The limit is 999950 rather than 1000000 because 999950/1000 would round to "1000k". Such
        // a value instead becomes 0.99995m, which prints "1m".
        if (value < 999950) return (value / 1000f).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "k";
        return (value / 1000000f).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "m";
    }

    public string Format(bool dpsEstimated, bool totalsEstimated, bool local = false)
    {
        // The kill count is marked "~" only when totals are estimated and either the DPS is
        // estimated or TotalsKnown is false.
        string d = dpsEstimated ? "~" : "", t = totalsEstimated ? "~" : "",
            k = totalsEstimated && (dpsEstimated || !TotalsKnown) ? "~" : "";
        return "DPS " + d + Compact(Dps) + "  T " + t + Compact(TotalDamage) + "  K " + k + Kills;
    }
}

/// <summary>Caches the formatted stats string until a shown value changes.</summary>
internal sealed class StatsText
{
    string text;
    float dps, totalDamage;
    int kills, flags = -1;

    public string Get(CombatStats stats, bool dpsEstimated, bool totalsEstimated, bool local = false)
    {
        // Packs the three flags into the bits 1, 2 and 4, giving values 0 to 7. Because flags
        // starts at -1, it differs from every possible packed value.
        int next = (dpsEstimated ? 1 : 0) | (totalsEstimated ? 2 : 0) | (local ? 4 : 0);
        // Max, TotalsKnown and DamageKnown are not compared, so a change in only those fields
        // returns the cached text.
        if (text == null || !stats.Dps.Equals(dps) || !stats.TotalDamage.Equals(totalDamage)
            || stats.Kills != kills || next != flags)
        {
            text = stats.Format(dpsEstimated, totalsEstimated, local);
            dps = stats.Dps;
            totalDamage = stats.TotalDamage;
            kills = stats.Kills;
            flags = next;
        }
        return text;
    }
}
