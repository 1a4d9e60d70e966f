/*
 * Tests for the Mods tab that a settings plugin adds to the game's settings window. Each test
 * registers config pages through ModSettings, opens the menu or window with helpers inherited from
 * GameTest, and drives toggles, sliders and buttons. It then checks entry values, the shown text,
 * the config file on disk and the log. RegisterRowsPage fills the entry fields that most row tests
 * read, so it must run before those fields or FileText are used.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Nivalis.UI.InGameMenu;
using NivalisSettings;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

public class ModsTabTests : GameTest
{
    /// <summary>
    /// Three values for the choice rows to cycle through; Easy is the bound default, so stepping
    /// back from it wraps to Hard.
    /// </summary>
    enum Difficulty { Easy, Normal, Hard }

    /// <summary>A thing a mod may bind whose text can't be had.</summary>
    class Broken
    {
        /// <summary>
        /// Turning the bound value into text throws, which the last test uses to make the tab's
        /// update fail.
        /// </summary>
        public override string ToString() => throw new InvalidOperationException("broken");
    }

    /// <summary>
    /// Set only by RegisterRowsPage; FileText reads this file's path.
    /// </summary>
    ConfigFile _config;
    ConfigEntry<bool> _godMode;
    ConfigEntry<int> _lives;
    ConfigEntry<float> _speed;
    ConfigEntry<double> _gravity;
    ConfigEntry<Difficulty> _difficulty;
    ConfigEntry<string> _color, _toggleKey, _jump;

    /// <summary>A page with one entry of each kind.</summary>
    ModPage RegisterRowsPage()
    {
        _config = NewConfig("rows");
        _godMode = _config.Bind("General", "GodMode", false, "");
        // Range 1 to 9, so a slider value of 12.4 later ends as 9.
        _lives = _config.Bind("General", "Lives", 3, new ConfigDescription("", new AcceptableValueRange<int>(1, 9)));
        // Range 0 to 2; setting 1.23456 is expected to store 1.235 and show "1.000" style text,
        // three decimals for this ranged float.
        _speed = _config.Bind("General", "Speed", 1f, new ConfigDescription("", new AcceptableValueRange<float>(0f, 2f)));
        // No declared range, so the slider range is taken from the default: 0 to 10 for 2.5.
        _gravity = _config.Bind("General", "Gravity", 2.5, "");
        _difficulty = _config.Bind("General", "Difficulty", Difficulty.Easy, "");
        // A three-value list, so three steps forward from Red come back to Red.
        _color = _config.Bind("General", "Color", "Red", new ConfigDescription("", new AcceptableValueList<string>("Red", "Green", "Blue")));
        _toggleKey = _config.Bind("Keys", "ToggleKey", "F5", "");
        _jump = _config.Bind("Keys", "Jump", "Space", "");
        // Not kept in a field; the tests expect it shown as "00:05:00" with no selectable control.
        _config.Bind("Keys", "Interval", TimeSpan.FromMinutes(5), "");
        // The returned page is what callers use to add buttons or hide entries.
        return ModSettings.Register("test.rows", "Rows Mod", _config);
    }

    /// <summary>
    /// Read from disk on each access, so asserts see only what has been saved, not the in-memory
    /// values.
    /// </summary>
    string FileText => File.ReadAllText(_config.ConfigFilePath);

    [Fact]
    public void ModsTab_FollowsTheLastTabAndShowsEveryPage()
    {
        var config = NewConfig("tab");
        config.Bind("General", "Speed", 1f, "");
        config.Bind("Cheats", "GodMode", false, "");
        ModSettings.Register("test.tab", "Tab Mod", config);

        OpenSettings();
        Frame(2);
        Tab("Mods").Click();
        Frame();

        Assert.True(ModsShown);
        // Names are split into words ("GodMode" to "God Mode"), and the unranged Speed shows two
        // decimals. The plugin's own page follows with its Menu Button and Show All Plugins
        // entries.
        Assert.Equal(new[] {
            "Settings", "Gameplay", "Audio", "Video", "Mods",
            "Tab Mod", "General", "Speed", "1.00", "Cheats", "God Mode",
            "Mod Settings", "Menu Button", "Show All Plugins",
            "Restore Defaults" }, Screen);
    }

    [Fact]
    public void ModsTab_WithNoPages_SaysSo()
    {
        // The plugin's own page is kept so the finally block can register it again and hide
        // DumpUi, leaving the page list as later tests expect.
        var own = ModSettings.RegisteredPages.Single(p => p.Id == Plugin.Guid);
        ModSettings.Unregister(Plugin.Guid);
        try
        {
            OpenModsPage();
            Assert.Contains("No mods use the settings API", Screen);
        }
        finally
        {
            ModSettings.Register(Plugin.Guid, own.DisplayName, own.Config).Hide(Plugin.DumpUi);
        }
    }

    [Fact]
    public void ToggleSliderAndReadOnlyRows_EditTheirEntries()
    {
        RegisterRowsPage();
        OpenModsPage();

        Row("God Mode").GetComponentInChildren<Toggle>(false).Click();
        Assert.True(_godMode.Value);

        // Setting the slider value applies at once, with no Frame needed.
        Row("Speed").GetComponentInChildren<Slider>(false).value = 1.23456f;
        Assert.Equal(1.235f, _speed.Value);
        Assert.Equal("1.235", Shown("Speed"));

        Row("Lives").GetComponentInChildren<Slider>(false).value = 12.4f;
        Assert.Equal(9, _lives.Value);
        Assert.Equal("9", Shown("Lives"));

        // No declared range: guessed from the default, 2.5 gives 0 to 10.
        var gravity = Row("Gravity").GetComponentInChildren<Slider>(false);
        Assert.Equal((0f, 10f), (gravity.minValue, gravity.maxValue));
        gravity.value = 7.777f;
        // 7.777 becomes 7.78 for this unranged double, matching the two-decimal text.
        Assert.Equal(7.78, _gravity.Value, 5);
        Assert.Equal("7.78", Shown("Gravity"));

        Assert.Equal("00:05:00", Shown("Interval"));
        // No selectable control means the TimeSpan row can't be edited.
        Assert.Empty(Row("Interval").GetComponentsInChildren<Selectable>(false));
    }

    [Fact]
    public void ChoiceRows_ArrowsWrapBothWays()
    {
        RegisterRowsPage();
        OpenModsPage();
        // Index 0 is the left arrow and index 1 the right; left from Easy wraps to Hard, right
        // from Hard wraps back to Easy.
        var difficulty = Row("Difficulty").GetComponentsInChildren<Button>(false);
        difficulty[0].Click();
        Assert.Equal(Difficulty.Hard, _difficulty.Value);
        Assert.Equal("< Hard >", Shown("Difficulty"));
        difficulty[1].Click();
        Assert.Equal(Difficulty.Easy, _difficulty.Value);

        var color = Row("Color").GetComponentsInChildren<Button>(false);
        // Red to Green to Blue to Red; a fourth click then shows Green.
        for (int i = 0; i < 3; i++) color[1].Click();
        Assert.Equal("Red", _color.Value);
        color[1].Click();
        Assert.Equal("< Green >", Shown("Color"));
    }

    [Fact]
    public void ChoiceRows_WithoutTheWindowsChoiceRow_BecomeSliders()
    {
        RegisterRowsPage();
        // Clearing the language field before the window is built takes away the choice row to
        // copy, so choices fall back to a slider over the indices 0 to 2.
        OpenMenu(menu => menu.settingsPanel.GetComponentInChildren<GameplaySettingsUI>(true).language = null);
        OpenModsPage();

        var slider = Row("Difficulty").GetComponentInChildren<Slider>(false);
        Assert.Equal((0f, 2f), (slider.minValue, slider.maxValue));
        // Index 2 is Hard.
        slider.value = 2;
        Assert.Equal(Difficulty.Hard, _difficulty.Value);
        Assert.Equal("Hard", Shown("Difficulty"));
    }

    [Fact]
    public void KeyRows_StoreTheNextKeyPressed_EscCancels()
    {
        RegisterRowsPage();
        OpenModsPage();
        Assert.Equal("[ Space ]", Shown("Jump")); // a key by its value

        Row("Toggle Key").GetComponentInChildren<Button>(false).Click();
        Assert.Equal("Press a key...  (Esc = cancel)", Shown("Toggle Key"));
        // The pressed key is only read on the next frame, hence the Frame call before the assert.
        Keyboard.current.Press(Key.F7);
        Frame();
        Assert.Equal("F7", _toggleKey.Value);
        Assert.Equal("[ F7 ]", Shown("Toggle Key"));

        Row("Toggle Key").GetComponentInChildren<Button>(false).Click();
        // Escape ends the wait without changing the stored F7.
        Keyboard.current.Press(Key.Escape);
        Frame();
        Assert.Equal("F7", _toggleKey.Value);
        Assert.Equal("[ F7 ]", Shown("Toggle Key"));
    }

    [Fact]
    public void ButtonRows_RunTheirActionAndLogAFailure()
    {
        // Both buttons are chained on the page returned by RegisterRowsPage.
        RegisterRowsPage()
            .Button("General", "Max Lives", () => _lives.Value = 9)
            .Button("General", "Explode", () => throw new InvalidOperationException("boom"));
        OpenModsPage();

        Assert.Equal("[ Run ]", Shown("Max Lives"));
        Row("Max Lives").GetComponentInChildren<Button>(false).Click();
        Assert.Equal(9, _lives.Value);
        Assert.Equal("9", Shown("Lives"));

        Row("Explode").GetComponentInChildren<Button>(false).Click();
        // The thrown exception is logged with its type and message rather than passed on.
        Assert.Contains("[Error: Nivalis Settings] Mod button 'Explode' failed: System.InvalidOperationException: boom", Log);
    }

    [Fact]
    public void Saving_WaitsUntilThePageIsLeftOrTheGameQuits()
    {
        RegisterRowsPage();
        OpenModsPage();
        Row("God Mode").GetComponentInChildren<Toggle>(false).Click();
        // Even after a frame the file still holds false: saving is held back while the page is
        // open.
        Frame();
        Assert.Contains("GodMode = false", FileText);

        Tab("Gameplay").Click();
        Frame();
        Assert.Contains("GodMode = true", FileText);
        // Leaving the page writes the file and turns SaveOnConfigSet back on.
        Assert.True(_config.SaveOnConfigSet);

        Tab("Mods").Click();
        Frame();
        Row("Lives").GetComponentInChildren<Slider>(false).value = 7;
        Assert.Contains("Lives = 3", FileText);
        // Quitting writes the change made while the page was open.
        Application.Quit();
        Assert.Contains("Lives = 7", FileText);
    }

    [Fact]
    public void RestoreDefaults_ResetsVisibleEntriesOnly()
    {
        var page = RegisterRowsPage();
        // Bound after registration and hidden, so it is neither shown nor reset.
        var seed = _config.Bind("General", "Seed", 42, "");
        page.Hide(seed);
        OpenModsPage();
        // Values are set directly, not through the controls, before the reset.
        _speed.Value = 0.5f;
        seed.Value = 7;

        Row("Restore Defaults").GetComponent<Button>().Click();
        Assert.Equal(1f, _speed.Value);
        Assert.Equal("1.000", Shown("Speed"));
        Assert.Equal(7, seed.Value);
    }

    [Fact]
    public void MenuButton_OpensTheModsPageTwoFramesAfterItsClick()
    {
        Plugin.MenuButton.Value = true;
        OpenMenu();
        Assert.Equal(new[] { "Continue", "Settings", "Mods", "Quit" }, Texts(Menu.gameObject));

        // The third button is the added Mods button, placed between Settings and Quit.
        Menu.GetComponentsInChildren<Button>(false)[2].Click();
        Assert.True(Settings.IsVisible);
        Frame();
        // One frame after the click the page is not yet shown; it appears on the second.
        Assert.False(ModsShown);
        Frame();
        Assert.True(ModsShown);
        Assert.True(Tab("Mods").isOn);

        Plugin.MenuButton.Value = false;
        Assert.DoesNotContain("Mods", Texts(OpenMenu().gameObject));
    }

    [Fact]
    public void ReopeningTheWindowOnTheModsPage_StaysThere()
    {
        OpenModsPage();
        Settings.Hide();
        Frame();
        OpenSettings();
        Assert.True(ModsShown);
        // Selecting a tab again keeps the Mods page shown.
        Settings.TabSelected();
        Assert.True(ModsShown);

        Tab("Audio").Click();
        // Clicking another tab still switches panels after the reopen.
        Assert.Equal("AudioPanel", Settings.togglesGroup.ShownPanel.name);
    }

    [Fact]
    public void APageRegisteredWhileTheModsPageIsOpen_ShowsUpAtOnce()
    {
        OpenModsPage();
        RegisterRowsPage();
        // One frame is enough for the new page to appear while the tab is open.
        Frame();
        Assert.Contains("Rows Mod", Screen);

        Row("God Mode").GetComponentInChildren<Toggle>(false).Click();
        Assert.Contains("GodMode = false", FileText);
        // The plugin's own config also has saving held back while the page is open.
        Assert.False(Plugin.MenuButton.ConfigFile.SaveOnConfigSet);
    }

    [Fact]
    public void DumpUi_WritesTheHierarchiesToTheLog()
    {
        Plugin.DumpUi.Value = true;
        OpenSettings();
        Assert.Contains("Settings window hierarchy:", Log);
        // Each hierarchy line is indented by depth and lists its components in brackets.
        Assert.Contains("  Tabs [RectTransform HorizontalLayoutGroup WindowToggleController ]", Log);
        Assert.DoesNotContain("Mods tab hierarchy:", Log);

        Tab("Mods").Click();
        Frame();
        // The Mods tab hierarchy is only logged once that tab is shown.
        Assert.Contains("Mods tab hierarchy:\nNivalisModsPanel [", Log);
    }

    [Fact]
    public void Failures_AreLoggedAndTheWindowAndMenuStillOpen()
    {
        // No tab controller: a warning, and the window opens without the tab.
        OpenMenu(menu => UnityEngine.Object.DestroyImmediate(menu.settingsPanel.togglesGroup));
        OpenSettings();
        Assert.Contains("[Warning: Nivalis Settings] Settings window has no tab controller, Mods tab not added", Log);
        Assert.True(Settings.IsVisible);

        // A menu button that can't be added.
        Plugin.MenuButton.Value = true;
        // Detaching the settings button from its parent leaves no place to add the Mods button.
        OpenMenu(menu => menu.settingsButton.transform.SetParent(null, false));
        Assert.Contains("Could not add the Mods menu button", Log);
        OpenSettings();
        Assert.True(Settings.IsVisible);

        // A page that can't be built: the window still opens, without the tab.
        var nameless = NewConfig("nameless");
        // A null section name makes building the page fail.
        nameless.Bind(null, "Orphan", 1, "");
        nameless.Bind("General", "Size", 1, "");
        ModSettings.Register("test.nameless", "Nameless", nameless);
        OpenMenu();
        OpenSettings();
        Assert.Contains("Could not add the Mods tab", Log);
        Assert.True(Settings.IsVisible);
    }

    [Fact]
    public void ATabWhoseUpdateThrows_IsLoggedAndDropped()
    {
        OpenModsPage();
        var broken = NewConfig("broken");
        broken.SaveOnConfigSet = false;
        broken.Bind("General", "Thing", new Broken(), "");
        ModSettings.Register("test.broken", "Broken Mod", broken);
        Frame();
        Assert.Contains("Mods tab update failed", Log);
        // After the failure the tab is dropped from ModsTab.All, and the next frame adds nothing
        // to the log, so the error is logged once.
        Assert.Empty(ModsTab.All);
        int length = Log.Length;
        Frame();
        Assert.Equal(length, Log.Length);
    }
}
