/*
 * Tests of the plug-in's public settings API, all run against the one plug-in that GameTest loads
 * per run. Loading must bind the plug-in's entries and register its own page. Register and
 * Unregister must check their arguments and move a version counter. Visible pages must come in a
 * fixed order, a page's layout must apply its hides, labels and buttons, and ShowAllPlugins must
 * give other loaded plug-ins automatic pages. Every id here starts with "test." so that GameTest's
 * Dispose unregisters these pages and resets the plug-in's three settings after each test.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using NivalisSettings;
using Xunit;

public class LoadTests : GameTest
{
    [Fact]
    public void Load_BindsItsEntriesRegistersItsPageAndLogs()
    {
        // Before loading, GameTest seeded this file with only the Menu section and MenuButton, so
        // ShowAllPlugins, the Debug section and DumpUi can only have been written by the plug-in's
        // own binds.
        var file = File.ReadAllText(Path.Combine(ConfigDir, Plugin.Guid + ".cfg"));
        Assert.Contains("[Menu]", file);
        Assert.Contains("MenuButton = false", file); // kept from the file
        Assert.Contains("ShowAllPlugins = false", file);
        Assert.Contains("[Debug]", file);
        Assert.Contains("DumpUi = false", file);
        Assert.False(Plugin.MenuButton.Value);

        Assert.True(IL2CPPChainloader.Instance.Plugins.ContainsKey(Plugin.Guid));
        var own = ModSettings.RegisteredPages.Single(p => p.Id == Plugin.Guid);
        Assert.Equal("Mod Settings", own.DisplayName);
        // DumpUi is bound but is not among the visible entries, so the Debug entry stays off the
        // plug-in's own page.
        Assert.Equal(new[] { "MenuButton", "ShowAllPlugins" }, own.VisibleEntries().Select(e => e.Definition.Key));
        // FullLog rather than Log, because loading ran in GameTest's static constructor, before
        // this test's log start was taken.
        Assert.Contains("[Info: Nivalis Settings] Nivalis Settings 1.0.0 loaded", FullLog);

        // Its driver ticks every frame: a Mods page asked for comes up on the second one.
        OpenSettings();
        ModsDriver.RequestModsTab(Settings);
        Frame(2);
        Assert.True(ModsShown);
    }
}

public class ModSettingsApiTests : GameTest
{
    [BepInPlugin("test.registered", "Registered Mod", "1.0")]
    class RegisteredMod : BasePlugin
    {
        public override void Load() => Config.Bind("General", "Speed", 1f, "How fast");
    }

    [Fact]
    public void Register_IsIdempotentChecksItsArgumentsAndUnregisters()
    {
        // NewConfig adds a fresh GUID to each file name, so no two configs share a .cfg file.
        var config = NewConfig("api");
        var page = ModSettings.Register("test.api", "Api", config);
        // A second Register under a taken id returns the first page unchanged; its name stays
        // "Api" and the new config is not used.
        Assert.Same(page, ModSettings.Register("test.api", "Other Name", NewConfig("other")));
        Assert.Equal("Api", page.DisplayName);
        Assert.Single(ModSettings.RegisteredPages, p => p.Id == "test.api");

        Assert.Throws<ArgumentNullException>(() => ModSettings.Register((BasePlugin)null));
        // An empty id gives ArgumentException, while a null plug-in or a null config gives
        // ArgumentNullException.
        Assert.Throws<ArgumentException>(() => ModSettings.Register("", "Empty", config));
        Assert.Throws<ArgumentNullException>(() => ModSettings.Register("test.noconfig", "No Config", null));

        // By plug-in: its GUID, its name and its config.
        var plugin = IL2CPPChainloader.Instance.LoadPlugin(typeof(RegisteredMod));
        var byPlugin = ModSettings.Register(plugin);
        Assert.Equal(("test.registered", "Registered Mod"), (byPlugin.Id, byPlugin.DisplayName));
        Assert.Same(plugin.Config, byPlugin.Config);

        // An unknown id leaves Version as it was, and a real removal changes it; only the
        // inequality is checked, not the direction of the change.
        int version = ModSettings.Version;
        ModSettings.Unregister("test.unknown");
        Assert.Equal(version, ModSettings.Version);
        ModSettings.Unregister("test.registered");
        Assert.DoesNotContain(ModSettings.RegisteredPages, p => p.Id == "test.registered");
        Assert.NotEqual(version, ModSettings.Version);
    }

    [Fact]
    public void VisiblePages_OwnPageLastThenOrderThenName()
    {
        ModSettings.Register("test.b", "Beta", NewConfig("b"));
        ModSettings.Register("test.a", "Alpha", NewConfig("a"));
        ModSettings.Register("test.z", "Zed", NewConfig("z")).Order = -1;

        // Zed sorts ahead because of its Order of -1, and Alpha comes before Beta by name although
        // it was registered later; the own page comes last.
        var names = ModSettings.VisiblePages().Where(p => p.Id is "test.a" or "test.b" or "test.z" or Plugin.Guid).Select(p => p.DisplayName);
        Assert.Equal(new[] { "Zed", "Alpha", "Beta", "Mod Settings" }, names);
    }

    [Fact]
    public void Layout_HidesLabelsAddsButtonsAndPutsDebugLast()
    {
        var config = NewConfig("layout");
        var debug = config.Bind("Debug", "Verbose", false, "");
        var hidden = config.Bind("General", "Secret", 1, "");
        var speed = config.Bind("General", "maxHP", 1f, "");
        config.Bind("General", "HPRegen", 1f, "");
        config.Bind("Cheats", "GodMode", false, "");
        config.Bind("Cheats", "SectionGrowth", 2, "");
        var page = ModSettings.Register("test.layout", "Layout", config)
            .Hide(hidden).HideSection("Cheats")
            .Label(speed, "Top Speed").SectionLabel("General", "Basics")
            .Button("Cheats", "Wipe", () => { }).Button("Extra", "Run", () => { });

        var layout = page.Layout();
        // Debug was bound first yet comes last; Cheats stays in the layout although it is hidden,
        // because it holds a button; Extra exists only through its button.
        Assert.Equal(new[] { "General", "Cheats", "Extra", "Debug" }, layout.Select(s => s.section));
        // A hidden section keeps its buttons.
        Assert.Equal("Wipe", Assert.Single(layout[1].items).ButtonLabel);
        // Secret, hidden by entry, drops out of General, and the labelled maxHP entry keeps its
        // key.
        Assert.Equal(new[] { speed.Definition.Key, "HPRegen" }, layout[0].items.Select(i => i.Entry.Definition.Key));
        Assert.Equal(debug, Assert.Single(layout[3].items).Entry);
        Assert.Equal("Basics", page.GetSectionLabel("General"));
        Assert.Equal("Extra", page.GetSectionLabel("Extra"));
        Assert.Equal("Top Speed", page.GetLabel(speed));
        // A section or entry with no label of its own gives its name as it stands, here "Extra"
        // and "HPRegen".
        Assert.Equal("HPRegen", page.GetLabel(config.Values.Single(e => e.Definition.Key == "HPRegen")));
        // These cases put a space before the G of SectionGrowth and before the H of maxHP, and
        // none between the H and the P of HP.
        Assert.Equal("Section Growth", ModPage.Nicify("SectionGrowth"));
        Assert.Equal("max HP", ModPage.Nicify("maxHP"));
    }
}

public class ShowAllPluginsTests : GameTest
{
    [BepInPlugin("test.unregistered", "Unregistered Mod", "1.0")]
    class UnregisteredMod : BasePlugin
    {
        public override void Load() => Config.Bind("General", "Volume", 5, "");
    }

    [BepInPlugin("test.empty", "Empty Mod", "1.0")]
    class EmptyMod : BasePlugin
    {
        public override void Load() { }
    }

    [BepInPlugin("test.selfregistered", "Self Registered", "1.0")]
    class SelfRegisteredMod : BasePlugin
    {
        public override void Load() => Config.Bind("General", "Size", 2, "");
    }

    /// <summary>
    /// This runs once, before this class's first test. UnregisteredMod binds an entry but is never
    /// registered, EmptyMod binds nothing, and SelfRegisteredMod is registered by the test under
    /// its own name.
    /// </summary>
    static ShowAllPluginsTests()
    {
        foreach (var type in new[] { typeof(UnregisteredMod), typeof(EmptyMod), typeof(SelfRegisteredMod) })
            IL2CPPChainloader.Instance.LoadPlugin(type);
    }

    [Fact]
    public void ShowAllPlugins_GivesOtherPluginsWithEntriesAnAutomaticPage()
    {
        ModSettings.Register((BasePlugin)IL2CPPChainloader.Instance.Plugins["test.selfregistered"].Instance, "Self");
        // ShowAllPlugins starts false, since Dispose resets it, so a plug-in that was never
        // registered has no page yet.
        Assert.DoesNotContain(ModSettings.VisiblePages(), p => p.Id == "test.unregistered");

        Plugin.ShowAllPlugins.Value = true;
        var pages = ModSettings.VisiblePages();
        var auto = Assert.Single(pages, p => p.Id == "test.unregistered");
        Assert.Equal("Unregistered Mod", auto.DisplayName);
        // A second call returns the same automatic page object, so pages are kept rather than
        // built again on each call.
        Assert.Same(auto, ModSettings.VisiblePages().Single(p => p.Id == "test.unregistered"));
        // A plug-in with no entries gets no automatic page.
        Assert.DoesNotContain(pages, p => p.Id == "test.empty");
        // The registered page keeps the name "Self" and is not doubled by an automatic one; the
        // own page also appears just once.
        Assert.Equal("Self", Assert.Single(pages, p => p.Id == "test.selfregistered").DisplayName);
        Assert.Single(pages, p => p.Id == Plugin.Guid);
    }
}
