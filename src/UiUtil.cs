using System.Text;
using Il2CppInterop.Runtime;
using MonoBehaviour = UnityEngine.MonoBehaviour;
using Nivalis;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NivalisSettings;

/// <summary>UI plumbing shared by the hijack and the standalone panel.</summary>
internal static class UiUtil
{
    /// <summary>Remove the game's I2 localization + language-integration scripts, which otherwise rewrite label text every frame.</summary>
    public static void StripLocalization(GameObject go)
    {
        foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (mb == null) continue;
            var name = mb.GetIl2CppType().Name;
            // Anything with "Localiz" in its type name goes, except font setters, so the label
            // keeps the game's font.
            if (name.Contains("Localiz") && !name.Contains("SetFont")) Object.DestroyImmediate(mb);
        }
    }

    /// <summary>Remove the game's setting-element scripts from a cloned row.</summary>
    public static void StripSettingScripts(GameObject go)
    {
        // DestroyImmediate so the stripped scripts are gone before the cloned row is rebound in
        // the same frame.
        foreach (var element in go.GetComponentsInChildren<SettingUIElementBase>(true))
            Object.DestroyImmediate(element);
    }

    /// <summary>Remove setting-row behaviours (content size fitters, navigation and scroll helpers).</summary>
    public static void StripRowHelpers(GameObject go)
    {
        foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (mb == null) continue;
            var name = mb.GetIl2CppType().Name;
            if (name == "BetterContentSizeFitter" || name == "ContentSizeFitter" ||
                name == "GamepadAutoScroll" || name == "ManualUINavigation") Object.DestroyImmediate(mb);
        }
    }

    // ---- paths relative to a root ----------------------------------------

    public static string PathFrom(Transform root, Transform t)
    {
        if (t == null) return null;
        var sb = new StringBuilder();
        // Walks upward, prepending each name, so a child two levels down yields "A/B"; the root's
        // own name is never included.
        while (t != null && t != root)
        {
            sb.Insert(0, sb.Length > 0 ? t.name + "/" : t.name);
            t = t.parent;
        }
        // Null when t is not under root; the root itself yields an empty path.
        return t == root ? sb.ToString() : null;
    }

    public static Transform Find(Transform root, string path)
    {
        if (path == null) return null;
        // An empty path means the root, mirroring what PathFrom returns for it; null stays null.
        return path.Length == 0 ? root : root.Find(path);
    }

    // ---- prefab geometry ---------------------------------------------------

    /// <summary>The row's text label: the left-most TMP text inside it that isn't the given value text or owned by a button.</summary>
    public static TextMeshProUGUI FindLabel(Transform row, Transform exclude)
    {
        TextMeshProUGUI best = null;
        foreach (var tm in row.GetComponentsInChildren<TextMeshProUGUI>(true))
        {
            var tr = tm.transform;
            if (exclude != null && (tr == exclude || tr.IsChildOf(exclude))) continue;
            // Text inside a button is its caption, not the row label.
            if (tm.GetComponentInParent<Button>() != null) continue;
            // Compares world x, so the label is the text drawn furthest left.
            if (best == null || tr.position.x < best.transform.position.x) best = tm;
        }
        return best;
    }

    /// <summary>The prefab's declared row height (LayoutElement preferred height wins over the current rect).</summary>
    public static float RowHeight(GameObject row)
    {
        var le = row.GetComponent<LayoutElement>();
        if (le != null && le.preferredHeight > 0) return le.preferredHeight;
        var rt = row.GetComponent<RectTransform>();
        // Rects of 1 unit or less are treated as not laid out yet and fall back to 48.
        return rt != null && rt.rect.height > 1 ? rt.rect.height : 48f;
    }

    // ---- debug -------------------------------------------------------------

    public static void Dump(Transform t, StringBuilder sb, int depth = 0)
    {
        // Two spaces per depth level; inactive objects are marked "(off)".
        sb.Append(' ', depth * 2).Append(t.name).Append(t.gameObject.activeSelf ? "" : " (off)").Append(" [");
        foreach (var c in t.GetComponents<Component>())
        {
            sb.Append(c.GetIl2CppType().Name);
            var b = c.TryCast<Behaviour>();
            if (b != null && !b.enabled) sb.Append("(disabled)");
            sb.Append(' ');
        }
        sb.Append(']');
        var rt = t.GetComponent<RectTransform>();
        if (rt != null) sb.Append($" pos={rt.anchoredPosition} size={rt.rect.size}");
        var tm = t.GetComponent<TextMeshProUGUI>();
        if (tm != null) sb.Append($" \"{tm.text}\"");
        sb.AppendLine();
        for (var i = 0; i < t.childCount; i++) Dump(t.GetChild(i), sb, depth + 1);
    }
}
