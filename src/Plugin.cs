/*
 * Loads the plugin: binds three config entries, registers with ModSettings while passing DumpUi to
 * Hide, injects and attaches the ModsDriver component, then applies the MenuPatches Harmony
 * patches.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using Nivalis;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NivalisSettings;

[BepInPlugin(Guid, "Nivalis Settings", Version)]
public class Plugin : BasePlugin
{
    public const string Guid = "com.ixratra.nivalissettings";
    public const string Version = "1.0.0";

    /// <summary>
    /// Static copy of the plugin's Log, assigned in Load, so static code can log.
    /// </summary>
    internal static new ManualLogSource Logger;
    internal static ConfigEntry<bool> MenuButton, ShowAllPlugins, DumpUi;

    public override void Load()
    {
        Logger = Log;
        MenuButton = Config.Bind("Menu", "MenuButton", true, "Add a \"Mods\" button to the main/pause menu (takes effect when the menu is created).");
        ShowAllPlugins = Config.Bind("Menu", "ShowAllPlugins", false, "Also list plugins that don't use the ModSettings API (shows all their config entries).");
        DumpUi = Config.Bind("Debug", "DumpUi", false, "Write the Settings window hierarchy to the log when the Mods tab is built.");

        ModSettings.Register(this, "Mod Settings")
            .Hide(DumpUi);

        // The managed type must be registered with the IL2CPP runtime before AddComponent can
        // create it.
        ClassInjector.RegisterTypeInIl2Cpp<ModsDriver>();
        AddComponent<ModsDriver>();

        // Patches only the methods declared in MenuPatches.
        new Harmony(Guid).PatchAll(typeof(MenuPatches));
        Log.LogInfo($"Nivalis Settings {Version} loaded");
    }
}
