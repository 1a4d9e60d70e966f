/*
 * Two example plug-ins bind config entries in their Load methods, covering bool, int, float, enum,
 * string, double, TimeSpan and list-limited string values. SurvivalTweaks keeps some of the
 * returned entries and hands them to a chain of ModSettings calls on the result of Register(this).
 * Lantern only binds its entries.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using NivalisSettings;

namespace Example;

/// <summary>A mod that gives its settings a page through the ModSettings API.</summary>
[BepInPlugin("example.survivaltweaks", "Survival Tweaks", "1.0.0")]
public class SurvivalTweaks : BasePlugin
{
    public enum Difficulty { Easy, Normal, Hard }

    public override void Load()
    {
        Config.Bind("General", "GodMode", false, "Take no damage.");
        // Bind passes a value read from the file through this range's Clamp, so a stored 12 comes
        // back as 9 and a stored 0 as 1.
        var lives = Config.Bind("General", "Lives", 3, new ConfigDescription("Lives per run.", new AcceptableValueRange<int>(1, 9)));
        var speed = Config.Bind("General", "WalkSpeed", 1f, new ConfigDescription("Walking speed multiplier.", new AcceptableValueRange<float>(0.5f, 2f)));
        Config.Bind("General", "Difficulty", Difficulty.Normal, "How hard the enemies hit.");
        Config.Bind("General", "MapKey", "M", "The key that opens the map.");
        Config.Bind("World", "Gravity", 9.81, "Gravity in m/s2 (no declared range).");
        // The match is case-sensitive, so a stored "rain" or "Fog" is replaced by "Clear", the
        // list's first entry.
        Config.Bind("World", "Weather", "Clear", new ConfigDescription("Weather at the start.", new AcceptableValueList<string>("Clear", "Rain", "Snow")));
        Config.Bind("World", "AutosaveInterval", TimeSpan.FromMinutes(5), "Shown read-only: edit it in the file.");
        var seed = Config.Bind("World", "Seed", 12345, "Not on the page: edit it in the file.");

        // The button's action captures lives; setting it to 9 when it already holds 9 does
        // nothing, because Value returns early on an equal value.
        ModSettings.Register(this)
            .Label(speed, "Walk Speed")
            .SectionLabel("General", "Player")
            .Hide(seed)
            .Button("General", "Max Lives", () => lives.Value = 9);
    }
}

/// <summary>A mod that binds entries but has no page of its own: it shows up with ShowAllPlugins.</summary>
[BepInPlugin("example.lantern", "Lantern", "1.0.0")]
public class Lantern : BasePlugin
{
    public override void Load()
    {
        Config.Bind("Light", "Brightness", 0.8f, new ConfigDescription("Lantern brightness.", new AcceptableValueRange<float>(0f, 1f)));
        Config.Bind("Light", "Flicker", true, "Whether the flame flickers.");
    }
}
