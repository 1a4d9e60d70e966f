using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using Nivalis;
using NivalisSettings;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The plug-in's patches are process-wide and ModSettings is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Plays the loader and the game: the plug-in is loaded once per run, as the loader does it, with
/// its config folder in a new temporary folder; each test builds its own main menu and window,
/// drives them as a player would, and reads the screen, the log or the .cfg files.
/// </summary>
public abstract class GameTest : IDisposable
{
    protected static readonly string ConfigDir;
    static readonly StringWriter _log = new();
    readonly int _logStart;
    readonly List<GameObject> _menus = new();
    protected MainMenuUI Menu;

    static GameTest()
    {
        ConfigDir = Directory.CreateTempSubdirectory("modsettings-tests").FullName;
        Paths.ConfigPath = ConfigDir;
        // A value already in the file is kept when the plug-in binds it.
        File.WriteAllText(Path.Combine(ConfigDir, Plugin.Guid + ".cfg"), "[Menu]\nMenuButton = false\n");
        Console.SetOut(_log);
        IL2CPPChainloader.Instance.LoadPlugin(typeof(Plugin));
    }

    protected GameTest() => _logStart = _log.GetStringBuilder().Length;

    /// <summary>The whole log of the run, and what this test added to it.</summary>
    protected static string FullLog => _log.ToString();
    protected string Log => _log.ToString()[_logStart..];

    protected SettingsPanel Settings => Menu.settingsPanel;

    protected static void Frame(int count = 1)
    {
        for (int i = 0; i < count; i++) Application.RunFrame();
    }

    /// <summary>The main menu, after its first frame; the game's objects can be changed before it.</summary>
    protected MainMenuUI OpenMenu(Action<MainMenuUI> change = null)
    {
        Menu = GameUi.BuildMainMenu();
        _menus.Add(Menu.transform.parent.gameObject);
        change?.Invoke(Menu);
        Frame();
        return Menu;
    }

    protected void OpenSettings()
    {
        if (Menu == null) OpenMenu();
        Menu.settingsButton.Click();
        Frame();
    }

    protected void OpenModsPage()
    {
        OpenSettings();
        Tab("Mods").Click();
        Frame();
    }

    protected Toggle Tab(string label) => Settings.togglesGroup.toggles.First(t => Texts(t.gameObject).Contains(label));

    protected bool ModsShown => Settings.togglesGroup.ShownPanel.name == "NivalisModsPanel";

    /// <summary>The visible texts under an object, in order.</summary>
    protected static List<string> Texts(GameObject root)
        => root.GetComponentsInChildren<TextMeshProUGUI>(false).Select(t => t.text).ToList();

    protected List<string> Screen => Texts(Settings.gameObject);

    /// <summary>The visible row whose label reads so.</summary>
    protected GameObject Row(string label)
        => Settings.GetComponentsInChildren<TextMeshProUGUI>(false).Single(t => t.text == label).transform.parent.gameObject;

    /// <summary>What a row shows beside its label.</summary>
    protected string Shown(string label) => string.Join(" ", Texts(Row(label)).Skip(1));

    protected ConfigFile NewConfig(string name)
        => new(Path.Combine(ConfigDir, name + "-" + Guid.NewGuid().ToString("N") + ".cfg"), false);

    public void Dispose()
    {
        // Closing the window first hands the open page's configs back to saving on set.
        if (Menu != null)
        {
            Settings.Hide();
            Frame();
        }
        _menus.ForEach(UnityEngine.Object.DestroyImmediate);
        // The tests' own pages and plug-ins have ids that start with "test.".
        foreach (var page in ModSettings.RegisteredPages.Where(p => p.Id.StartsWith("test.")).ToList())
            ModSettings.Unregister(page.Id);
        Plugin.MenuButton.Value = false;
        Plugin.ShowAllPlugins.Value = false;
        Plugin.DumpUi.Value = false;
    }
}
