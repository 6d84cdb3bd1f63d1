/*
 * Shows the local player's stats as a copy of a given title text, placed just above the highest
 * active equipment HUD overlay. Refresh recreates the copy when the title or the overlays' parent
 * changes. It removes the copy when no active overlay has a RectTransform parent. Position and
 * text are updated only during Refresh.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

internal sealed class LocalDpsLabel
{
    private TextMeshProUGUI template;
    private TextMeshProUGUI label;
    private readonly Vector3[] corners = new Vector3[4];
    private readonly StatsText text = new StatsText();

    public bool Visible
    {
        get { return label != null && label.gameObject.activeInHierarchy; }
    }

    public void Refresh(TextMeshProUGUI title, EquippableHUDOverlay[] overlays,
        CombatStats stats)
    {
        // The first qualifying overlay's parent becomes the shared space in which all overlay tops
        // are measured.
        RectTransform parent = null;
        Vector3 top = Vector3.zero;
        bool found = false;
        if (title != null && overlays != null)
        {
            foreach (EquippableHUDOverlay overlay in overlays)
            {
                if (overlay == null || !overlay.gameObject.activeInHierarchy) continue;
                RectTransform rect = overlay.transform as RectTransform;
                if (rect == null || !(rect.parent is RectTransform)) continue;
                if (parent == null)
                    parent = (RectTransform)rect.parent;
                rect.GetWorldCorners(corners);
                // corners[1] is the top-left world corner. Converting it into the parent's space
                // makes the y values comparable across overlays.
                Vector3 point = parent.InverseTransformPoint(corners[1]);
                if (!found || point.y > top.y) top = point;
                found = true;
            }
        }
        if (parent == null) { Clear(); return; }
        // The copy is rebuilt for a new title, a destroyed label, or a label that no longer sits
        // under the current parent.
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
            // For example, a title of 14 gives 20, and a title of 24 gives 28.8.
            label.fontSize = Mathf.Max(title.fontSize * 1.2f, 20f);
            Outline outline = label.GetComponent<Outline>();
            if (outline == null) outline = label.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, .9f);
            outline.effectDistance = new Vector2(1f, -1f);
            // With centered anchors and a zero pivot, localPosition places the label's bottom-left
            // corner at the given point.
            label.rectTransform.anchorMin = label.rectTransform.anchorMax = new Vector2(.5f, .5f);
            label.rectTransform.pivot = Vector2.zero;
            // The fixed 420 width with overflow and no wrapping keeps the line on one row. The
            // height is 1.5 times the font size.
            label.rectTransform.sizeDelta = new Vector2(420f, label.fontSize * 1.5f);
            label.gameObject.SetActive(true);
        }
        // Both estimate flags are off for the local player. StatsText returns the cached string
        // while the numbers are unchanged.
        string next = text.Get(stats, false, false, true);
        if (label.text != next) label.text = next;
        label.color = Color.white;
        // Sets the label's bottom-left corner 4 units above the highest overlay's top-left corner.
        label.rectTransform.localPosition = top + new Vector3(0f, 4f, 0f);
    }

    public void Clear()
    {
        // Object refers to UnityEngine.Object here. The fields are cleared at once, so the next
        // Refresh builds a new copy.
        if (label != null) Object.Destroy(label.gameObject);
        label = null; template = null;
    }
}
