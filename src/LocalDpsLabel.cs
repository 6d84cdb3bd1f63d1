/*
 * Places a text line showing the local player's stats just above the highest active equipment
 * overlay. It clones a title text as the style template and parents the clone to the first active
 * overlay's parent. The clone is rebuilt when the template or that parent changes and destroyed
 * when no overlay qualifies.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows the local player's numbers above the topmost active equipment overlay.
/// </summary>
internal sealed class LocalDpsLabel
{
    /// <summary>
    /// A reusable buffer for GetWorldCorners, so no array is allocated on each refresh.
    /// </summary>
    readonly Vector3[] corners = new Vector3[4];
    readonly StatsText text = new StatsText();
    TextMeshProUGUI template, label;

    public bool Visible { get { return label != null && label.gameObject.activeInHierarchy; } }

    public void Refresh(TextMeshProUGUI title, EquippableHUDOverlay[] overlays, CombatStats stats)
    {
        RectTransform parent = null;
        Vector3 anchor = Vector3.zero;
        bool found = false;
        if (title != null && overlays != null)
            foreach (EquippableHUDOverlay overlay in overlays)
            {
                if (overlay == null || !overlay.gameObject.activeInHierarchy) continue;
                RectTransform rect = overlay.transform as RectTransform;
                if (rect == null || !(rect.parent is RectTransform)) continue;
                if (parent == null) parent = (RectTransform)rect.parent;
                rect.GetWorldCorners(corners);
                // The top-left world corner is converted into the chosen parent's space. The
                // highest one among all active overlays becomes the anchor.
                Vector3 top = parent.InverseTransformPoint(corners[1]);
                if (!found || top.y > anchor.y) anchor = top;
                found = true;
            }
        // No active overlay with a RectTransform parent means there is nowhere to place the label,
        // so it is destroyed.
        if (parent == null) { Clear(); return; }
        if (template != title || label == null || label.transform.parent != parent)
        {
            Clear();
            template = title;
            label = UnityEngine.Object.Instantiate(title, parent, false);
            label.name = "DPS Checker Local";
            label.raycastTarget = false;
            label.richText = false;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Overflow;
            label.alignment = TextAlignmentOptions.BottomLeft;
            label.enableAutoSizing = false;
            // The label is 1.2 times the title's size but at least 20. A title of 14 gives 16.8,
            // which is raised to 20.
            label.fontSize = Mathf.Max(title.fontSize * 1.2f, 20f);
            Outline outline = label.GetComponent<Outline>();
            if (outline == null) outline = label.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(0, 0, 0, 0.9f);
            outline.effectDistance = new Vector2(1f, -1f);
            label.rectTransform.anchorMin = label.rectTransform.anchorMax = new Vector2(.5f, .5f);
            label.rectTransform.pivot = Vector2.zero;
            // The box height is 1.5 times the font size to fit one line without wrapping. Overflow
            // lets longer text extend past the 420 width.
            label.rectTransform.sizeDelta = new Vector2(420f, label.fontSize * 1.5f);
            label.gameObject.SetActive(true);
        }
        // The cached text is reused unless the stats change.
        string next = text.Get(stats, false, false, true);
        MycopunkShared.GameHudText.SetText(label, next);
        label.color = Color.white;
        // With a bottom-left pivot, the label sits 4 units above the anchor corner.
        label.rectTransform.localPosition = anchor + new Vector3(0f, 4f, 0f);
    }

    public void Clear()
    {
        if (label != null) UnityEngine.Object.Destroy(label.gameObject);
        label = null;
        template = null;
    }
}
