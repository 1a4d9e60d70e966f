// The start: plays the loader and the game. Loads the plug-in and the example mods through the
// stand-in loader (their .cfg files go to ./config), builds the game's main menu, prints the screen,
// then runs one typed command and one frame at a time.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Unity.IL2CPP;
using Example;
using Nivalis;
using NivalisSettings;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

foreach (var plugin in new[] { typeof(Plugin), typeof(SurvivalTweaks), typeof(Lantern) })
    IL2CPPChainloader.Instance.LoadPlugin(plugin);
var menu = GameUi.BuildMainMenu();
// One frame runs before the first print, so MainMenuUI.Start hooks the Settings button and the
// LocalizedLabel updates run before anything is read.
Application.RunFrame();
var controls = Print();
Console.WriteLine("Commands: click N, slide N VALUE, key NAME, wait N, close, quit");

string line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    int frames = 1;
    // N counts from 1 into the list from the last Print. With five controls, "click 3" picks
    // controls[2]. An N that is out of range or not a number leaves control null, so click falls
    // to default.
    Selectable control = words.Length > 1 && int.TryParse(words[1], out var n) && n >= 1 && n <= controls.Count ? controls[n - 1] : null;
    switch (words[0])
    {
        case "click" when control != null:
            control.Click();
            break;
        // The invariant culture makes "0.5" parse on any locale; a control that is not a Slider
        // also falls to default.
        case "slide" when control is Slider slider && words.Length > 2 && float.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var value):
            slider.value = value;
            break;
        // Enum.TryParse ignores case here and also accepts a number, so "key 5" parses too.
        case "key" when words.Length > 1 && Enum.TryParse<Key>(words[1], true, out var key) && key != Key.None:
            Keyboard.current.Press(key);
            break;
        // On success the count replaces the single frame, so "wait 3" runs three frames before the
        // next print.
        case "wait" when words.Length > 1 && int.TryParse(words[1], out frames) && frames >= 1:
            break;
        case "close":
            menu.settingsPanel.Hide();
            break;
        case "quit":
            Application.Quit();
            return;
        default:
            Console.WriteLine($"Not understood: {line.Trim()} (try click N, slide N VALUE, key NAME, wait N, close, quit)");
            // Skips the frame and the reprint, so the numbering from the last print stays valid.
            continue;
    }
    // Each accepted command, close included, advances at least one frame before reprinting, so
    // Start, Update and end-of-frame destroys happen before the screen is read again.
    for (int i = 0; i < frames; i++) Application.RunFrame();
    controls = Print();
}
// Reached when input ends; quit returns after its own Quit call, so Quit runs once either way.
Application.Quit();

// The visible texts of the window that is up, in order: a row's texts and controls on one line,
// each control numbered with its value.
List<Selectable> Print()
{
    // While the settings window is visible, only it is printed; otherwise only the main menu's
    // subtree is printed.
    var root = menu.settingsPanel.IsVisible ? menu.settingsPanel.transform : menu.transform;
    var numbered = new List<Selectable>();
    var lines = new List<(Transform row, string text)>();
    void Walk(Transform t)
    {
        // Checking activeSelf is enough, because the children of a skipped object are never
        // visited.
        if (!t.gameObject.activeSelf) return;
        // The climb stops at the child of the nearest LayoutGroup, which is the row. In a slider
        // row under Content, the label, slider and value text all map to that row. With no layout
        // group above, the object is its own row.
        var row = t;
        while (row.parent != null && row.parent.GetComponent<LayoutGroup>() == null) row = row.parent;
        if (row.parent == null) row = t;
        foreach (var component in t.GetComponents<Component>())
        {
            string token = null;
            // Only interactable, enabled Selectables are numbered; any other Selectable is neither
            // numbered nor printed.
            if (component is Selectable s && s.interactable && s.enabled)
            {
                numbered.Add(s);
                token = $"[{numbered.Count}]" + s switch
                {
                    Toggle toggle => toggle.isOn ? " (on)" : " (off)",
                    Slider slider => $" ({slider.minValue}..{slider.maxValue})",
                    _ => "",
                };
            }
            else if (component is TextMeshProUGUI text && text.text.Length > 0)
                token = text.fontStyle.HasFlag(FontStyles.UpperCase) ? text.text.ToUpperInvariant() : text.text;
            if (token == null) continue;
            // Only the last line is compared, so tokens share a line only while no other row's
            // token comes between them; the depth-first walk keeps a row's descendants together.
            if (lines.Count > 0 && lines[^1].row == row) lines[^1] = (row, lines[^1].text + " " + token);
            else lines.Add((row, token));
        }
        for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i));
    }
    Walk(root);
    Console.WriteLine();
    Console.WriteLine(string.Join(Environment.NewLine, lines.Select(l => "  " + l.text)));
    return numbered;
}
