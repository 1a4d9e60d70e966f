using System.Linq;
using HarmonyLib;
using Nivalis;
using UnityEngine;
using UnityEngine.UI;

namespace NivalisSettings;

/// Wires the Mod Settings editor into the settings panel and the main menu.
internal static class MenuPatches
{
    [HarmonyPatch(typeof(SettingsPanel), nameof(SettingsPanel.Show))]
    [HarmonyPrefix]
    static void SettingsShow(SettingsPanel __instance)
    {
        // Runs as a prefix so the tab exists before the panel's own Show logic runs; a failure is
        // logged and the panel still opens.
        try { ModsTab.GetOrCreate(__instance); }
        catch (System.Exception e) { Plugin.Logger.LogError($"Could not add the Mods tab: {e}"); }
    }

    // Vanilla tab handling is skipped while the Mods page is shown
    [HarmonyPatch(typeof(SettingsPanel), nameof(SettingsPanel.TabSelected))]
    [HarmonyPrefix]
    static bool SettingsTabSelected(SettingsPanel __instance)
        => !ModsTab.IsShowingMods(__instance);

    // The tab button lives inside the settings panel and won't exist yet at
    // menu time, so the main menu gets its own "Mods" button that opens the
    // settings panel on the Mods page.
    [HarmonyPatch(typeof(MainMenuUI), nameof(MainMenuUI.Start))]
    [HarmonyPostfix]
    static void MainMenuStart(MainMenuUI __instance)
    {
        // Checked once at menu start, so changing the option takes effect on the next menu load.
        if (!Plugin.MenuButton.Value) return;
        try { AddMenuButton(__instance); }
        catch (System.Exception e) { Plugin.Logger.LogError($"Could not add the Mods menu button: {e}"); }
    }

    // Clone the settings button rather than making a button from scratch, so
    // it gets the game's font, sound and focus handling for free.
    static void AddMenuButton(MainMenuUI menu)
    {
        var template = menu.settingsButton;
        if (template == null) return;

        var parent = template.transform.parent;
        // The clone is only placed by sibling index, which needs a layout group to position it.
        if (parent.GetComponent<LayoutGroup>() == null)
        {
            Plugin.Logger.LogWarning("Main menu buttons have no layout group, skipping the Mods button");
            return;
        }

        var go = Object.Instantiate(template.gameObject, parent);
        go.name = "NivalisModsButton";
        // Placed directly after the settings button.
        go.transform.SetSiblingIndex(template.transform.GetSiblingIndex() + 1);
        // Without this, localization could rewrite the "Mods" text back to the settings label.
        UiUtil.StripLocalization(go);

        // Write every TMP label on the button so whichever one ends up
        // displayed reads "Mods".
        foreach (var label in go.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true))
            label.text = "Mods";

        var button = go.GetComponent<Button>();
        // Replacing the event drops the cloned settings listener, so a click does not also run the
        // original action.
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener((System.Action)(() =>
        {
            menu.OpenSettingsPanel();
            // The panel must be open first; the Mods page is selected frames later by ModsDriver.
            ModsDriver.RequestModsTab(menu.settingsPanel);
        }));
    }
}

/// Handles the delayed tab selection after a panel opens and ticks every
/// open editor each frame.
public class ModsDriver : MonoBehaviour
{
    static SettingsPanel _pending;
    static int _pendingFrames;

    public ModsDriver(System.IntPtr ptr) : base(ptr) { }

    // The Mods page is selected a couple of frames after the panel opens.
    public static void RequestModsTab(SettingsPanel panel)
    {
        _pending = panel;
        _pendingFrames = 2;
    }

    void Update()
    {
        // The counter is decremented only while a request is pending; with 2 frames the tab opens
        // on the second Update after the request. A newer request replaces an older one.
        if (_pending != null && --_pendingFrames <= 0)
        {
            // Cleared before showing, so a throwing ShowMods is logged once and not retried every
            // frame.
            var panel = _pending; _pending = null;
            try { ModsTab.GetOrCreate(panel)?.ShowMods(); }
            catch (System.Exception e) { Plugin.Logger.LogError($"Could not open the Mods tab: {e}"); }
        }

        // via ToList: a failing tab gets removed while iterating
        foreach (var tab in ModsTab.All.ToList())
        {
            try { tab.Tick(); }
            catch (System.Exception e)
            {
                Plugin.Logger.LogError($"Mods tab update failed: {e}");
                // A tab that throws once is dropped and no longer ticked, so one bad tab cannot
                // spam the log each frame.
                ModsTab.Remove(tab);
            }
        }
    }

    void OnApplicationQuit() => ModsTab.SaveAll();
}
