/*
 * Adds a "Mods" page to the game's settings window by cloning the gameplay settings tab and
 * turning its rows into templates for BepInEx config entries. GetOrCreate keeps one ModsTab per
 * SettingsPanel. Create clones the gameplay panel, moves slider, toggle and choice row templates
 * into an inactive holder, builds the rows, wraps the clone in a UISubPanel and appends a tab
 * toggle to the window's tab controller. Tick runs each frame: it detects show and hide
 * transitions, rebuilds when ModSettings.Version changes, runs a delayed second layout pass and
 * polls for key rebinding. Each row registers a refresher closure that reads its entry, and while
 * the page is shown its config files defer saving until OnHidden.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Nivalis;
using Nivalis.UI;
using Nivalis.UI.Concrete;
using Nivalis.UI.InGameMenu;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace NivalisSettings
{
    /// <summary>
    /// The settings window's own tab layout, panel framework, scroll view and setting prefabs
    /// are reused for the Mods page.
    /// </summary>
    internal sealed class ModsTab
    {
        /// <summary>
        /// Number of Ticks after a build or show before the second Relayout. Because Tick
        /// decrements in the same call that set it, 2 gives: set to 2, decremented to 1 at once,
        /// then the next Tick reaches 0 and lays out again.
        /// </summary>
        private const int LayoutFrames = 2;

        /// <summary>
        /// The window this tab was added to; instances are matched to windows by its native
        /// Pointer.
        /// </summary>
        private SettingsPanel _settings;
        /// <summary>
        /// The window's tab controller, whose toggles and panels arrays are extended by one in
        /// AddTabToggle.
        /// </summary>
        private WindowToggleController _controller;
        private UISubPanel _panel;
        private Toggle _tabToggle;

        /// <summary>
        /// Inactive holder parented to the settings window; row templates and the new tab button
        /// are created under it before being placed.
        /// </summary>
        private GameObject _templates;
        private RectTransform _content;
        private ScrollRect _scroll;

        /// <summary>
        /// Rows cloned from the gameplay tab. _slider and _toggle are required by Create; _choice
        /// may be null, and callers fall back to slider rows.
        /// </summary>
        private Template _slider, _toggle, _choice;
        private TextMeshProUGUI _headerStyle;
        /// <summary>
        /// Measured from the slider template and used as the base height for every row and header.
        /// </summary>
        private float _rowHeight;

        /// <summary>
        /// Show state seen by the previous Tick, used to detect the change to shown or hidden.
        /// </summary>
        private bool _visible;
        private int _relayoutFrames;
        /// <summary>
        /// Entry waiting for a key press; while it is non-null, Tick polls the keyboard through
        /// CaptureRebind.
        /// </summary>
        private ConfigEntryBase _rebinding;
        private Action _rebindRefresh;

        /// <summary>
        /// One closure per row that copies the entry's current value into the UI without raising
        /// change events.
        /// </summary>
        private readonly List<Action> _refreshers = new();
        /// <summary>
        /// Config files that have rows on the current page; their SaveOnConfigSet flag is switched
        /// off while editing and back on when hidden or rebuilt.
        /// </summary>
        private readonly HashSet<ConfigFile> _configs = new();
        /// <summary>
        /// Compared with ModSettings.Version to notice mods that registered after the last build;
        /// BuildRows stores the version it built from.
        /// </summary>
        private int _builtVersion = -1;

        /// <summary>
        /// Shared by all windows; GetOrCreate and Tick remove entries whose window or panel has
        /// been destroyed.
        /// </summary>
        private static readonly List<ModsTab> _tabs = new();
        public static IReadOnlyList<ModsTab> All => _tabs;

        private sealed class Template
        {
            /// <summary>
            /// Root of the row, moved under the holder. LabelPath and ValuePath are paths relative
            /// to it, resolved again in each clone with UiUtil.Find, and may be null.
            /// </summary>
            public GameObject Go;
            public string LabelPath;
            public string ValuePath;
        }

        public static ModsTab GetOrCreate(SettingsPanel settings)
        {
            // Dead tabs are pruned first, so a destroyed window cannot be matched. The loop
            // compares native pointers rather than interop wrapper references.
            _tabs.RemoveAll(t => !t.Alive);
            foreach (var tab in _tabs)
                if (tab._settings.Pointer == settings.Pointer) return tab;
            var created = new ModsTab();
            // On failure nothing is registered, so a later call for the same window tries Create
            // again.
            if (!created.Create(settings)) return null;
            _tabs.Add(created);
            return created;
        }

        public static void Remove(ModsTab tab) => _tabs.Remove(tab);

        public static bool IsShowingMods(SettingsPanel settings)
        {
            // Returns false when no live tab belongs to this window.
            foreach (var tab in _tabs)
                if (tab.Alive && tab._settings.Pointer == settings.Pointer) return tab.ModsShown;
            return false;
        }

        /// <summary>
        /// Saves whatever a visible Mods tab has open right now.
        /// </summary>
        public static void SaveAll()
        {
            // Only visible tabs are saved. _visible stays true, so if the page is still open
            // afterwards, later edits save immediately until the next hide or rebuild switches
            // deferral back on.
            foreach (var tab in _tabs)
                if (tab._visible) tab.OnHidden();
        }

        /// <summary>
        /// UnityEngine.Object equality also treats destroyed objects as null, so this turns false
        /// once the window or panel is destroyed.
        /// </summary>
        private bool Alive => _settings != null && _panel != null;
        private bool ModsShown
        {
            get
            {
                // The page counts as shown only when the controller's current panel is the same
                // native object as our cloned panel.
                var shown = _controller.ShownPanel;
                return shown != null && shown.Pointer == _panel.Pointer;
            }
        }

        /// <summary>"Menu -> Mods" from the pause menu: open the settings window on our tab.</summary>
        public void ShowMods()
        {
            // Setting isOn raises onValueChanged, whose listener from AddTabToggle passes our
            // index to the controller, so no explicit switch is made here.
            if (!_tabToggle.isOn) {
                _tabToggle.isOn = true;
                return;
            }
            // The toggle is already on but another panel is shown, so the switch is requested
            // directly.
            if (!ModsShown) _controller.SwitchToPanel(_panel);
        }

        /// <summary>
        /// Called every frame by the settings-window patch, so the page is up to date whenever
        /// it is visible and picks up mods that registered after it was built.
        /// </summary>
        public void Tick()
        {
            // The window or panel was destroyed: the tab drops itself from the registry and does
            // nothing more.
            if (!Alive) { _tabs.Remove(this); return; }

            // The page needs both the window visible and our panel selected; the comparison with
            // _visible fires OnShown or OnHidden once per transition.
            bool show = _settings.IsVisible && ModsShown;
            if (show && !_visible) OnShown();
            else if (!show && _visible) OnHidden();
            _visible = show;
            if (!show) return;

            // A mod registered while the page is open. Rows are rebuilt in place, and BeginEditing
            // runs again because BuildRows put the old files back on auto-save and replaced
            // _configs.
            if (_builtVersion != ModSettings.Version) {
                BuildRows();
                Refresh();
                BeginEditing();
                Relayout();
                _relayoutFrames = LayoutFrames;
            }
            // Second layout pass after the delay set by LayoutFrames, once the first pass has
            // settled sizes.
            if (_relayoutFrames > 0 && --_relayoutFrames == 0) Relayout();
            // The keyboard is polled only while a key row is waiting for input.
            if (_rebinding != null) CaptureRebind();
        }

        /// <summary>
        /// The game builds its VerticalLayoutGroups and ContentSizeFitters once and then leaves
        /// them dormant; our cloned panel needs them running to size itself, and they have to be
        /// settled before the panel is faded in or it pops open at full height.
        /// </summary>
        private void Relayout()
        {
            // Passing true includes inactive children, so every layout and input component in the
            // clone is switched on.
            foreach (var layout in _panel.GetComponentsInChildren<LayoutGroup>(true)) layout.enabled = true;
            foreach (var fitter in _panel.GetComponentsInChildren<ContentSizeFitter>(true)) fitter.enabled = true;
            foreach (var element in _panel.GetComponentsInChildren<LayoutElement>(true)) element.enabled = true;
            foreach (var scroll in _panel.GetComponentsInChildren<ScrollRect>(true)) scroll.enabled = true;
            foreach (var selectable in _panel.GetComponentsInChildren<Selectable>(true)) selectable.enabled = true;

            // Width is forced to fill the column while heights come from each row's LayoutElement,
            // which SetHeight fixes.
            var group = _content.GetComponent<VerticalLayoutGroup>();
            if (group != null) {
                group.childControlWidth = true;
                group.childForceExpandWidth = true;
                group.childControlHeight = true;
                group.childForceExpandHeight = false;
            }
            // Both rects are rebuilt immediately instead of waiting for the next canvas update.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_content);
            LayoutRebuilder.ForceRebuildLayoutImmediate(_panel.GetComponent<RectTransform>());
        }

        private void OnShown()
        {
            // Rows are rebuilt only when the version is stale, but values are always refreshed
            // because they may have changed while the page was hidden.
            if (_builtVersion != ModSettings.Version) BuildRows();
            Refresh();
            BeginEditing();
            Relayout();
            _relayoutFrames = LayoutFrames;

            // Optional diagnostic dump of the built panel hierarchy to the log.
            if (Plugin.DumpUi.Value) {
                var dump = new System.Text.StringBuilder("Mods tab hierarchy:\n");
                UiUtil.Dump(_panel.transform, dump);
                Plugin.Logger.LogInfo(dump.ToString());
            }
        }

        /// <summary>
        /// Values are changed a whole page at a time, so each change does not have to hit the
        /// disk; OnHidden is the single save.
        /// </summary>
        private void BeginEditing()
        {
            foreach (var config in _configs) config.SaveOnConfigSet = false;
        }

        private void OnHidden()
        {
            // Hiding cancels a pending rebind, so the keyboard is not captured after the page
            // closes.
            _rebinding = null;
            foreach (var config in _configs) {
                // Each file is saved separately, so one failing save is logged and does not stop
                // the others. Auto-save is restored even after a failure.
                try {
                    config.Save();
                } catch (Exception ex) {
                    Plugin.Logger.LogError($"Could not save {config.ConfigFilePath}: {ex.Message}");
                }
                config.SaveOnConfigSet = true;
            }
        }

        /// <summary>Refreshes every row from its current value.</summary>
        private void Refresh()
        {
            foreach (var refresh in _refreshers) refresh();
        }

        private bool Create(SettingsPanel settings)
        {
            _settings = settings;
            // Uses the window's togglesGroup reference, or searches its children, including
            // inactive ones.
            _controller = settings.togglesGroup ?? settings.GetComponentInChildren<WindowToggleController>(true);
            // Every later step indexes the toggles and panels arrays, so a missing or empty
            // controller aborts before anything is built.
            if (_controller == null || _controller.toggles == null || _controller.panels == null || _controller.toggles.Length == 0) {
                Plugin.Logger.LogWarning("Settings window has no tab controller, Mods tab not added");
                return false;
            }
            if (Plugin.DumpUi.Value) {
                var settingsDump = new System.Text.StringBuilder("Settings window hierarchy:\n");
                UiUtil.Dump(settings.transform, settingsDump);
                Plugin.Logger.LogInfo(settingsDump.ToString());
            }

            // Panels come through as the base type from IL2CPP, so TryCast picks the first one
            // that really is a GameplaySettingsUI.
            var gameplay = _controller.panels.Select(p => p?.TryCast<GameplaySettingsUI>()).FirstOrDefault(p => p != null);
            if (gameplay == null) {
                Plugin.Logger.LogWarning("Gameplay settings tab not found, Mods tab not added");
                return false;
            }

            // Row templates live under an inactive holder parented to the settings window.
            _templates = new GameObject("NivalisModsTemplates");
            // The holder is deactivated before anything is put under it, so the clone stays
            // inactive in the hierarchy and invisible while it is being altered.
            _templates.SetActive(false);
            _templates.transform.SetParent(settings.transform, false);

            var copy = Object.Instantiate(gameplay.gameObject, _templates.transform);
            copy.name = "NivalisModsPanel";
            var gameplayCopy = copy.GetComponent<GameplaySettingsUI>();
            _scroll = gameplayCopy.scroll;
            // The scroll view's content is where rows are stacked; without it there is nowhere to
            // place rows, so the holder is destroyed.
            _content = _scroll != null ? _scroll.content : null;
            if (_content == null) {
                Plugin.Logger.LogWarning("Gameplay tab has no scroll view, Mods tab not added");
                Object.Destroy(_templates);
                return false;
            }

            // First available row of each kind serves as the template; sliders supply the value
            // text, toggles have none.
            var rowTemplate = gameplayCopy.mouseSensitivity ?? gameplayCopy.horizontalSensitivity ?? gameplayCopy.verticalSensitivity;
            var toggleTemplate = gameplayCopy.invertYAxis ?? gameplayCopy.disableHeadBob ?? gameplayCopy.mouseInvertLook;
            _slider = rowTemplate != null
                ? MakeTemplate(rowTemplate, rowTemplate.valueText != null ? rowTemplate.valueText.transform : null)
                : null;
            _toggle = toggleTemplate != null ? MakeTemplate(toggleTemplate, null) : null;
            // Choice rows use their choiceName text as the value; this template is optional.
            _choice = gameplayCopy.language != null
                ? MakeTemplate(gameplayCopy.language, gameplayCopy.language.choiceName != null ? gameplayCopy.language.choiceName.transform : null)
                : null;
            if (_slider == null || _toggle == null) {
                Plugin.Logger.LogWarning("Gameplay tab rows not found, Mods tab not added");
                Object.Destroy(_templates);
                return false;
            }
            // Row height and header font both come from the slider template, so headers match the
            // game's rows.
            _rowHeight = UiUtil.RowHeight(_slider.Go);
            // Headers borrow the look of the slider row's label.
            _headerStyle = UiUtil.Find(_slider.Go.transform, _slider.LabelPath)?.GetComponent<TextMeshProUGUI>();

            // The buttons are reached through the GameplaySettingsUI fields, so this must run
            // before that script is destroyed.
            SetUpButtons(gameplayCopy);
            UiUtil.StripLocalization(copy);

            // The gameplay script is removed at once so its logic does not act on the cloned page.
            Object.DestroyImmediate(gameplayCopy);
            // MakeTemplate has already moved the template roots out of content, so clearing leaves
            // only the templates behind.
            ClearContent();
            if (_content.GetComponent<LayoutGroup>() == null) {
                // Content has no layout of its own, so give it one that stacks the rows.
                var group = _content.gameObject.AddComponent<VerticalLayoutGroup>();
                group.childControlHeight = true;
                group.childControlWidth = true;
                group.childForceExpandHeight = false;
                group.childForceExpandWidth = true;
                var fitter = _content.gameObject.AddComponent<ContentSizeFitter>();
                fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            }
            // The panel component does not exist yet; BuildRows only touches the content and
            // configs.
            BuildRows();

            // The new sub-panel copies the gameplay panel's fade timing, easing and parent window,
            // so switching tabs behaves like the built-in tabs.
            _panel = copy.AddComponent<UISubPanel>();
            _panel.fadeInTimeOverride = gameplay.fadeInTimeOverride;
            _panel.fadeOutTimeOverride = gameplay.fadeOutTimeOverride;
            _panel.ease = gameplay.ease;
            _panel.startVisible = false;
            _panel._canvasGroup = copy.GetComponent<CanvasGroup>();
            _panel._parentWindow_k__BackingField = gameplay._parentWindow_k__BackingField;
            // Moved out of the inactive holder into the gameplay panel's parent, directly after
            // it.
            copy.transform.SetParent(gameplay.transform.parent, false);
            copy.transform.SetSiblingIndex(gameplay.transform.GetSiblingIndex() + 1);
            // Starts hidden; the controller fades it in when the Mods tab is selected.
            _panel.SetInvisibleImmediate();

            // Must follow the _panel setup, because the panel is stored in the controller's panels
            // array.
            AddTabToggle();
            Plugin.Logger.LogInfo("Mods tab added to the Settings window");
            return true;
        }

        private Template MakeTemplate(Component rowUi, Transform value)
        {
            // The label is not always a child of the object carrying the script, so walk up
            // until a common root holds both parts instead of assuming either location.
            var root = rowUi.transform;
            while (UiUtil.FindLabel(root, value) == null && root.parent != null && root.parent != _content) root = root.parent;
            var label = UiUtil.FindLabel(root, value);
            var template = new Template {
                Go = root.gameObject,
                LabelPath = label != null ? UiUtil.PathFrom(root, label.transform) : null,
                ValuePath = UiUtil.PathFrom(root, value),
            };
            // Reparenting out of content keeps the template alive when ClearContent runs; the
            // holder keeps it inactive.
            root.SetParent(_templates.transform, false);
            UiUtil.StripLocalization(template.Go);
            UiUtil.StripSettingScripts(template.Go);
            UiUtil.StripRowHelpers(template.Go);
            return template;
        }

        /// <summary>
        /// Apply and Reset are hidden because values change live; Restore Defaults resets every
        /// mod setting on the page.
        /// </summary>
        private void SetUpButtons(SettingsTabPanel copy)
        {
            // Apply and Reset are hidden rather than destroyed.
            foreach (var unused in new[] { copy.applyButton, copy.resetButton }) {
                if (unused != null) unused.gameObject.SetActive(false);
            }
            var restore = copy.restoreDefaultsButton;
            if (restore != null) {
                // A fresh event drops every listener the clone carried over from the gameplay tab,
                // so only ResetAll runs.
                restore.onClick = new Button.ButtonClickedEvent();
                restore.onClick.AddListener((Action)ResetAll);
                restore.interactable = true;
            }
        }

        /// <summary>
        /// Copies the last tab button, label included, and grows the window's tab arrays and the
        /// controller's event lists by one so the toggle group and panel switching route through us.
        /// </summary>
        private void AddTabToggle()
        {
            var toggles = _controller.toggles;
            var panels = _controller.panels;
            // The last existing tab is the model for the new button's look and position.
            var modelButton = toggles[toggles.Length - 1];

            var obj = Object.Instantiate(modelButton.gameObject, _templates.transform);
            obj.name = "NivalisModsTab";
            UiUtil.StripLocalization(obj);
            // Every text under the button is set, since localization was stripped and would
            // otherwise leave the copied name.
            foreach (var label in obj.GetComponentsInChildren<TextMeshProUGUI>(true)) label.text = "Mods";

            // Placed right after the last tab; without a layout group on the row, it is offset
            // by the spacing between the last two tabs.
            var parent = modelButton.transform.parent;
            obj.transform.SetParent(parent, false);
            obj.transform.SetSiblingIndex(modelButton.transform.GetSiblingIndex() + 1);
            // Example: last two tabs at x = 0 and x = 200, so the new tab goes to 200 + (200 - 0)
            // = 400. With a layout group the sibling index alone places it.
            if (parent.GetComponent<LayoutGroup>() == null && toggles.Length >= 2) {
                var before = toggles[toggles.Length - 2].GetComponent<RectTransform>();
                var after = modelButton.GetComponent<RectTransform>();
                obj.GetComponent<RectTransform>().anchoredPosition = after.anchoredPosition + (after.anchoredPosition - before.anchoredPosition);
            }

            _tabToggle = obj.GetComponent<Toggle>();
            // Replacing the event drops the cloned listeners, which would have reported the model
            // tab's index.
            _tabToggle.onValueChanged = new Toggle.ToggleEvent();
            _tabToggle.SetIsOnWithoutNotify(false);

            // The new tab takes the old length as its index; for example four tabs give index 4
            // and arrays of length 5.
            int index = toggles.Length;
            var newToggles = new Il2CppReferenceArray<Toggle>(index + 1);
            var newPanels = new Il2CppReferenceArray<UISubPanel>(index + 1);
            // IL2CPP arrays cannot grow, so both are copied into longer arrays and assigned back,
            // keeping toggles and panels parallel.
            for (int i = 0; i < index; i++) { newToggles[i] = toggles[i]; newPanels[i] = panels[i]; }
            newToggles[index] = _tabToggle;
            newPanels[index] = _panel;
            _controller.toggles = newToggles;
            _controller.panels = newPanels;
            // The events list is extended only when it was parallel to the toggles, so it stays
            // parallel.
            if (_controller.events != null && _controller.events.Count == index) _controller.events.Add(new UnityEngine.Events.UnityEvent());

            // Copied into locals so the listener keeps this controller and index.
            var controller = _controller;
            _tabToggle.onValueChanged.AddListener((Action<bool>)(on => controller.ToggleValueChanged(on, index)));
        }

        private void ClearContent()
        {
            // Iterates from the end because DestroyImmediate removes the child at once and shifts
            // later indices.
            for (int i = _content.childCount - 1; i >= 0; i--) Object.DestroyImmediate(_content.GetChild(i).gameObject);
        }

        /// <summary>Rebuilds the page for the current set of registered mods and entries.</summary>
        private void BuildRows()
        {
            // A rebuild invalidates the pending rebind and all old refresher closures, whose rows
            // are about to be destroyed.
            _rebinding = null;
            _refreshers.Clear();
            // Files from the old page go back to auto-save; callers that are showing the page call
            // BeginEditing again for the new set.
            foreach (var config in _configs) config.SaveOnConfigSet = true;
            _configs.Clear();
            ClearContent();

            var pages = ModSettings.VisiblePages();
            foreach (var page in pages) {
                _configs.Add(page.Config);
                AddHeader(page.DisplayName, modTitle: true);
                var sections = page.Layout();
                foreach (var (section, items) in sections) {
                    // Section headers appear only when a page has more than one section.
                    if (sections.Count > 1) AddHeader(page.GetSectionLabel(section), modTitle: false);
                    foreach (var item in items) {
                        // A failing entry is logged and skipped so the rest of the page still
                        // builds.
                        try { AddItem(page, item); }
                        catch (Exception ex) { Plugin.Logger.LogError($"Could not add setting {item.Entry?.Definition.Key ?? item.ButtonLabel}: {ex}"); }
                    }
                }
            }
            if (pages.Count == 0) AddHeader("No mods use the settings API", modTitle: false);
            _builtVersion = ModSettings.Version;
            // Resets the scroll to the top after a rebuild.
            if (_scroll != null) _scroll.verticalNormalizedPosition = 1f;
        }

        private void AddHeader(string text, bool modTitle)
        {
            var go = new GameObject(modTitle ? "ModTitle" : "Section");
            go.transform.SetParent(_content, false);
            var label = go.AddComponent<TextMeshProUGUI>();
            if (_headerStyle != null) {
                label.font = _headerStyle.font;
                label.fontSharedMaterial = _headerStyle.fontSharedMaterial;
                label.color = _headerStyle.color;
                // Example: a 20-point label style gives 27-point mod titles and 21-point section
                // headers.
                label.fontSize = _headerStyle.fontSize * (modTitle ? 1.35f : 1.05f);
            }
            label.fontStyle = modTitle ? FontStyles.Bold | FontStyles.UpperCase : FontStyles.Italic;
            label.alignment = TextAlignmentOptions.BottomLeft;
            // TextMeshPro margins are left, top, right, bottom: section headers are indented 16
            // against 8 for titles, with 6 below each.
            label.margin = new Vector4(modTitle ? 8f : 16f, 0f, 0f, 6f);
            label.raycastTarget = false;
            label.text = text;
            // Example: with 50-unit rows, titles are 65 high and section headers 45.
            SetHeight(go, _rowHeight * (modTitle ? 1.3f : 0.9f));
        }

        private void AddItem(ModPage page, ModPage.Item item)
        {
            // Items without an entry are mod buttons.
            if (item.Entry == null) { AddButton(item.ButtonLabel, item.ButtonAction); return; }

            var entry = item.Entry;
            var label = page.GetLabel(entry);
            var type = entry.SettingType;
            var options = GetOptions(entry);

            // Order matters: bools first, then enums and listed values, so a number with an
            // AcceptableValueList becomes a choice; only unmatched numbers become sliders, and any
            // remaining type is shown as read-only text.
            if (type == typeof(bool)) AddToggle(entry, label);
            else if (options != null) AddChoice(entry, label, options);
            else if (type == typeof(float) || type == typeof(int) || type == typeof(double)) AddSlider(entry, label);
            else if (type == typeof(string) && IsKeySetting(entry)) AddKey(entry, label);
            else AddReadOnly(entry, label);
        }
        // --- row constructors ---------------------------------------------------------------

        private GameObject Spawn(Template template, string label, out TextMeshProUGUI value)
        {
            // The row is activated explicitly because the template lives under the inactive
            // holder.
            var go = Object.Instantiate(template.Go, _content);
            go.name = "Setting";
            go.SetActive(true);
            var labelText = UiUtil.Find(go.transform, template.LabelPath)?.GetComponent<TextMeshProUGUI>();
            if (labelText != null) labelText.text = label;
            value = UiUtil.Find(go.transform, template.ValuePath)?.GetComponent<TextMeshProUGUI>();
            SetHeight(go, _rowHeight);
            return go;
        }

        private static void SetHeight(GameObject go, float height)
        {
            // A cloned row may carry a LayoutElement that ignores layout; force it into the
            // column at a fixed height.
            var element = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
            element.ignoreLayout = false;
            element.minHeight = height;
            element.preferredHeight = height;
            element.flexibleHeight = 0;
            var rect = go.GetComponent<RectTransform>();
            // The rect height is set too, for when no layout group sizes the row.
            rect.sizeDelta = new Vector2(rect.sizeDelta.x, height);
        }

        private void AddToggle(ConfigEntryBase entry, string label)
        {
            var go = Spawn(_toggle, label, out _);
            var toggle = go.GetComponentInChildren<Toggle>(true);
            // A fresh event removes the cloned row's gameplay listeners, so only the entry is
            // written.
            toggle.onValueChanged = new Toggle.ToggleEvent();
            toggle.onValueChanged.AddListener((Action<bool>)(on => entry.BoxedValue = on));
            // SetIsOnWithoutNotify stops a refresh from writing the value back into the entry.
            _refreshers.Add(() => toggle.SetIsOnWithoutNotify((bool)entry.BoxedValue));
        }

        private void AddSlider(ConfigEntryBase entry, string label)
        {
            var go = Spawn(_slider, label, out var valueText);
            var slider = go.GetComponentInChildren<Slider>(true);
            var type = entry.SettingType;
            var isInt = type == typeof(int);
            GetRange(entry, out var min, out var max);
            // The range drives both rounding and display precision; see RoundForRange and
            // FormatNumber.
            float range = max - min;

            void ShowValue(float v)
            {
                if (valueText != null) valueText.text = FormatNumber(v, range, isInt);
            }

            slider.onValueChanged = new Slider.SliderEvent();
            slider.minValue = min;
            slider.maxValue = max;
            slider.wholeNumbers = isInt;
            slider.onValueChanged.AddListener((Action<float>)(v => {
                // The stored value is converted to the entry's own type, since BoxedValue is typed
                // object.
                if (isInt) entry.BoxedValue = Mathf.RoundToInt(v);
                else if (type == typeof(double)) entry.BoxedValue = (double)RoundForRange(v, range);
                else entry.BoxedValue = RoundForRange(v, range);
                // The label shows the value read back from the entry after storing, not the raw
                // slider position.
                ShowValue(Convert.ToSingle(entry.BoxedValue));
            }));
            _refreshers.Add(() => {
                float current = Convert.ToSingle(entry.BoxedValue);
                slider.SetValueWithoutNotify(current);
                ShowValue(current);
            });
        }

        private void AddChoice(ConfigEntryBase entry, string label, object[] options)
        {
            Button[] buttons = null;
            TextMeshProUGUI valueText = null;
            GameObject go = null;

            // A value not in the options gives index -1, which Math.Max turns into 0.
            int CurrentIndex() => Math.Max(0, Array.FindIndex(options, o => Equals(o, entry.BoxedValue)));
            void SetFromSlider(float v)
            {
                entry.BoxedValue = options[Mathf.Clamp(Mathf.RoundToInt(v), 0, options.Length - 1)];
                if (valueText != null) valueText.text = entry.BoxedValue.ToString();
            }
            void Step(int delta)
            {
                // Example: three options at index 0 stepping back give (0 - 1 + 3) % 3 = 2, the
                // last option.
                int i = (CurrentIndex() + delta + options.Length) % options.Length;
                entry.BoxedValue = options[i];
                valueText.text = options[i].ToString();
            }

            // Buttons are sorted left to right: the leftmost steps back, the rightmost forward,
            // wrapping at both ends.
            if (_choice != null) {
                go = Spawn(_choice, label, out valueText);
                // Sorted by world x so the leftmost button steps back and the rightmost forward.
                buttons = go.GetComponentsInChildren<Button>(true).OrderBy(b => b.transform.position.x).ToArray();
            }
            // Fewer than two buttons or no value text means arrows cannot work; the half-built row
            // is destroyed and a slider over option indices is used.
            if (buttons == null || buttons.Length < 2 || valueText == null) {
                // No arrows available; fall back to a slider over the same options.
                if (go != null) Object.Destroy(go);
                go = Spawn(_slider, label, out valueText);
                var slider = go.GetComponentInChildren<Slider>(true);
                slider.onValueChanged = new Slider.SliderEvent();
                slider.minValue = 0;
                // Example: four options give a whole-number slider from 0 to 3.
                slider.maxValue = options.Length - 1;
                slider.wholeNumbers = true;
                slider.onValueChanged.AddListener((Action<float>)SetFromSlider);
                _refreshers.Add(() => { slider.SetValueWithoutNotify(CurrentIndex()); if (valueText != null) valueText.text = entry.BoxedValue.ToString(); });
                return;
            }

            // Only the outermost buttons are wired, with fresh events replacing their cloned
            // listeners.
            buttons[0].onClick = new Button.ButtonClickedEvent();
            buttons[0].onClick.AddListener((Action)(() => Step(-1)));
            buttons[buttons.Length - 1].onClick = new Button.ButtonClickedEvent();
            buttons[buttons.Length - 1].onClick.AddListener((Action)(() => Step(+1)));
            _refreshers.Add(() => valueText.text = entry.BoxedValue.ToString());
        }

        private void AddKey(ConfigEntryBase entry, string label)
        {
            TextMeshProUGUI valueText = null;
            // While this entry is waiting, the row shows the prompt; otherwise it shows the bound
            // key name in brackets.
            void ShowKey() => valueText.text = _rebinding == entry ? "Press a key...  (Esc = cancel)" : $"[ {entry.BoxedValue} ]";
            valueText = AddClickableRow(label, () => {
                _rebinding = entry;
                // After capture or cancel, CaptureRebind calls this to refresh every row, which
                // puts this row back to the key name.
                _rebindRefresh = Refresh;
                // Show the prompt immediately.
                ShowKey();
            });
            _refreshers.Add(ShowKey);
        }

        private void AddButton(string label, Action action)
        {
            var valueText = AddClickableRow(label, () => {
                // An action that throws is logged, and the page is still refreshed because the
                // action may have changed values.
                try { action?.Invoke(); }
                catch (Exception ex) { Plugin.Logger.LogError($"Mod button '{label}' failed: {ex}"); }
                Refresh();
            });
            valueText.text = "[ Run ]";
        }

        private void AddReadOnly(ConfigEntryBase entry, string label)
        {
            var valueText = SpawnValueRow(label, out _);
            // A null value is shown as empty text.
            _refreshers.Add(() => valueText.text = entry.BoxedValue?.ToString() ?? "");
        }

        private TextMeshProUGUI SpawnValueRow(string label, out GameObject go)
        {
            TextMeshProUGUI valueText;
            if (_choice != null) {
                // Arrows painted with nothing to press them are worse than none.
                go = Spawn(_choice, label, out valueText);
                // The choice row's arrow buttons are hidden so the row only displays a value.
                foreach (var button in go.GetComponentsInChildren<Button>(true)) button.gameObject.SetActive(false);
            } else {
                // No choice row to clone: use a slider row and make it inert.
                go = Spawn(_slider, label, out valueText);
                // The slider is disabled and its fill area hidden, unless the fill's grandparent
                // is the row root itself.
                var slider = go.GetComponent<Slider>();
                if (slider != null) slider.interactable = false;
                var fillArea = go.GetComponentInChildren<Slider>(true)?.fillRect?.parent?.parent;
                if (fillArea != null && fillArea != go.transform) fillArea.gameObject.SetActive(false);
            }
            // The cloned row has no text for the value: add one.
            if (valueText == null) {
                var text = new GameObject("Value");
                text.AddComponent<RectTransform>();
                text.transform.SetParent(go.transform, false);
                valueText = text.AddComponent<TextMeshProUGUI>();
                if (_headerStyle != null) {
                    valueText.font = _headerStyle.font;
                    valueText.fontSize = _headerStyle.fontSize;
                    valueText.color = _headerStyle.color;
                }
                valueText.alignment = TextAlignmentOptions.MidlineRight;
            }
            return valueText;
        }

        /// <summary>
        /// A value row with a transparent button over the whole row, so it can be clicked
        /// anywhere - used for key rebinding and mod buttons.
        /// </summary>
        private TextMeshProUGUI AddClickableRow(string label, Action onClick)
        {
            var valueText = SpawnValueRow(label, out var go);

            var overlay = new GameObject("Click");
            var rect = overlay.AddComponent<RectTransform>();
            overlay.transform.SetParent(go.transform, false);
            // Anchors at both corners with zero offsets stretch the overlay over the whole row.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            var element = overlay.AddComponent<LayoutElement>();
            // Ignoring layout keeps the overlay out of the row's own layout group.
            element.ignoreLayout = true;
            var image = overlay.AddComponent<Image>();
            // The clear Image gives the button a raycast target without drawing anything.
            image.color = Color.clear;
            var button = overlay.AddComponent<Button>();
            button.transition = Selectable.Transition.None;
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener((Action)onClick);
            return valueText;
        }

        private void ResetAll()
        {
            foreach (var page in ModSettings.VisiblePages()) {
                // Resets every visible entry on every page. While the page is shown saving is
                // deferred, so the defaults reach disk when the page is hidden.
                foreach (var entry in page.VisibleEntries()) entry.BoxedValue = entry.DefaultValue;
            }
            Refresh();
        }
        // --- key rebinding ------------------------------------------------------------------

        private static Key[] _keys;

        private void CaptureRebind()
        {
            var kb = Keyboard.current;
            if (kb == null) return;
            // Escape cancels without changing the entry, which is why BuildKeyList leaves it out.
            if (kb.escapeKey.wasPressedThisFrame) { _rebinding = null; _rebindRefresh?.Invoke(); return; }
            // The key list is built once and shared by all tabs.
            _keys ??= BuildKeyList(kb);
            foreach (var key in _keys) {
                // The first pressed key in enum order wins; its name is stored as the string
                // value.
                if (!kb[key].wasPressedThisFrame) continue;
                _rebinding.BoxedValue = key.ToString();
                _rebinding = null;
                _rebindRefresh?.Invoke();
                return;
            }
        }

        /// <summary>Every key the installed Input System version supports.</summary>
        private static Key[] BuildKeyList(Keyboard kb)
        {
            var list = new List<Key>();
            foreach (Key key in Enum.GetValues(typeof(Key))) {
                // None is not a real key and Escape is reserved for cancelling.
                if (key == Key.None || key == Key.Escape) continue;
                // The keyboard indexer can throw for enum values that have no control, and those
                // keys are skipped.
                try { if (kb[key] != null) list.Add(key); } catch (Exception) { /* not a usable control */ }
            }
            return list.ToArray();
        }
        // --- metadata -----------------------------------------------------------------------

        private static object[] GetOptions(ConfigEntryBase entry)
        {
            // Enums offer every defined value as an option.
            if (entry.SettingType.IsEnum) return Enum.GetValues(entry.SettingType).Cast<object>().ToArray();
            var acceptable = entry.Description.AcceptableValues;
            // The generic argument is unknown here, so AcceptableValueList<T> is detected and read
            // through reflection. Any other constraint gives null and no choice row.
            if (acceptable != null && acceptable.GetType().IsGenericType && acceptable.GetType().GetGenericTypeDefinition() == typeof(AcceptableValueList<>)) {
                var values = acceptable.GetType().GetProperty("AcceptableValues")?.GetValue(acceptable) as Array;
                return values?.Cast<object>().ToArray();
            }
            return null;
        }

        /// <summary>A setting is a key binding when it says so or its value is a key name.</summary>
        private static bool IsKeySetting(ConfigEntryBase entry) =>
            entry.Definition.Key.EndsWith("Key") ||
            Enum.GetNames(typeof(Key)).Contains(entry.BoxedValue as string, StringComparer.OrdinalIgnoreCase);

        private static void GetRange(ConfigEntryBase entry, out float min, out float max)
        {
            // A declared AcceptableValueRange of float, int or double gives the slider bounds
            // directly.
            switch (entry.Description.AcceptableValues) {
            case AcceptableValueRange<float> f: min = f.MinValue; max = f.MaxValue; return;
            case AcceptableValueRange<int> i: min = i.MinValue; max = i.MaxValue; return;
            case AcceptableValueRange<double> d: min = (float)d.MinValue; max = (float)d.MaxValue; return;
            }
            // No declared range: guess one around the default.
            float defaultValue = Convert.ToSingle(entry.DefaultValue);
            // Example: default 0.5 gives 0 to 2; default -3 gives -12 to 12; default 0 gives 0 to
            // 1.
            min = Mathf.Min(0f, defaultValue * 4);
            max = Mathf.Max(1f, Mathf.Abs(defaultValue) * 4);
        }

        private static float RoundForRange(float value, float range)
        {
            // Keep fine ranges (mouse sensitivity) fine and coarse ones readable.
            int digits = range <= 2 ? 3 : range <= 20 ? 2 : range <= 200 ? 1 : 0;
            return (float)Math.Round(value, digits);
        }

        private static string FormatNumber(float value, float range, bool isInt)
        {
            // Display follows the same thresholds as RoundForRange, but any range above 20 shows
            // one decimal, including ranges above 200 that are rounded to whole numbers.
            if (isInt) return ((int)value).ToString();
            if (range <= 2) return value.ToString("0.000");
            if (range <= 20) return value.ToString("0.00");
            return value.ToString("0.0");
        }
    }
}
