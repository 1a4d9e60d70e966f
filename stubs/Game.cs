// Stand-in for the game: its Settings window, tab controller, tab panels and setting rows, its main
// menu, and a builder that makes the menu and the window in code, as the game's prefabs would.
// Only what the plug-in touches is here; the vanilla settings themselves do nothing.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Nivalis.UI;
using Nivalis.UI.Concrete;
using Nivalis.UI.InGameMenu;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Nivalis
{
    public class SettingsPanel : MonoBehaviour
    {
        public WindowToggleController togglesGroup;

        public bool IsVisible { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Show()
        {
            gameObject.SetActive(true);
            IsVisible = true;
            TabSelected();
        }

        public void Hide()
        {
            IsVisible = false;
            gameObject.SetActive(false);
        }

        /// <summary>The window's tab handling: brings up the panel of the game's own tab whose toggle is on, else the first.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TabSelected()
        {
            var controller = togglesGroup;
            if (controller == null) return;
            int tab = 0;
            for (int i = 0; i < controller.toggles.Length; i++)
            {
                if (controller.toggles[i].isOn && controller.panels[i] is SettingsTabPanel) { tab = i; break; }
            }
            for (int i = 0; i < controller.toggles.Length; i++) controller.toggles[i].SetIsOnWithoutNotify(i == tab);
            controller.SwitchToPanel(controller.panels[tab]);
        }
    }

    public class MainMenuUI : MonoBehaviour
    {
        public Button settingsButton;
        public SettingsPanel settingsPanel;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start() => settingsButton.onClick.AddListener((System.Action)OpenSettingsPanel);

        public void OpenSettingsPanel() => settingsPanel.Show();
    }

    /// <summary>The game's localisation: puts the text of its term back on the label every frame.</summary>
    public class LocalizedLabel : MonoBehaviour
    {
        public string term;

        void Update() => GetComponent<TextMeshProUGUI>().text = term;
    }

    public class SettingUIElementBase : MonoBehaviour { }

    /// <summary>Host: builds the game's main menu and its Settings window.</summary>
    public static class GameUi
    {
        public static MainMenuUI BuildMainMenu()
        {
            var canvas = new GameObject("Canvas");
            var menu = Make("MainMenu", canvas.transform).AddComponent<MainMenuUI>();
            var buttons = Make("Buttons", menu.transform);
            buttons.AddComponent<VerticalLayoutGroup>();
            MakeButton("Continue", buttons.transform, "Continue");
            menu.settingsButton = MakeButton("Settings", buttons.transform, "Settings");
            MakeButton("Quit", buttons.transform, "Quit");
            menu.settingsPanel = BuildSettingsWindow(canvas.transform);
            return menu;
        }

        static SettingsPanel BuildSettingsWindow(Transform parent)
        {
            var window = Make("SettingsWindow", parent);
            window.SetActive(false);
            window.AddComponent<CanvasGroup>();
            var settings = window.AddComponent<SettingsPanel>();
            Text("Title", window.transform, "Settings", 0, localized: true);
            var tabs = Make("Tabs", window.transform);
            tabs.AddComponent<HorizontalLayoutGroup>();
            var controller = settings.togglesGroup = tabs.AddComponent<WindowToggleController>();
            var panels = Make("Panels", window.transform).transform;

            var gameplay = TabPanel<GameplaySettingsUI>(panels, "GameplayPanel", out var content);
            gameplay.scroll = content.parent.parent.gameObject.AddComponent<ScrollRect>();
            gameplay.scroll.content = (RectTransform)content;
            gameplay.mouseSensitivity = SliderRow(content, "MouseSensitivity", "Mouse Sensitivity");
            gameplay.horizontalSensitivity = SliderRow(content, "HorizontalSensitivity", "Horizontal Sensitivity");
            gameplay.verticalSensitivity = SliderRow(content, "VerticalSensitivity", "Vertical Sensitivity");
            gameplay.invertYAxis = ToggleRow(content, "InvertYAxis", "Invert Y Axis");
            gameplay.disableHeadBob = ToggleRow(content, "DisableHeadBob", "Disable Head Bob");
            gameplay.mouseInvertLook = ToggleRow(content, "MouseInvertLook", "Invert Mouse Look");
            var language = gameplay.language = Row<ChoiceSettingUI>(content, "Language", "Language");
            MakeButton("Previous", language.transform, "<", 150, localized: false);
            language.choiceName = Text("Choice", language.transform, "English", 250);
            MakeButton("Next", language.transform, ">", 350, localized: false);
            TabPanel<SettingsTabPanel>(panels, "AudioPanel", out var audio);
            SliderRow(audio, "MasterVolume", "Master Volume");
            TabPanel<SettingsTabPanel>(panels, "VideoPanel", out var video);
            ToggleRow(video, "Fullscreen", "Fullscreen");

            var names = new[] { "Gameplay", "Audio", "Video" };
            var toggles = new Toggle[names.Length];
            var tabPanels = new UISubPanel[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                int index = i;
                var tab = Make(names[i] + "Tab", tabs.transform, 120 * i);
                tab.AddComponent<Image>();
                Text("Label", tab.transform, names[i], 0, localized: true);
                toggles[i] = tab.AddComponent<Toggle>();
                toggles[i].onValueChanged.AddListener((System.Action<bool>)(on => controller.ToggleValueChanged(on, index)));
                tabPanels[i] = panels.GetChild(i).GetComponent<UISubPanel>();
                tabPanels[i]._parentWindow_k__BackingField = settings;
                var selected = new UnityEvent();
                selected.AddListener((System.Action)settings.TabSelected);
                controller.events.Add(selected);
            }
            controller.toggles = toggles;
            controller.panels = tabPanels;
            return settings;
        }

        /// <summary>A tab's panel: a scroll view whose content holds the rows, then Apply, Reset and Restore Defaults.</summary>
        static T TabPanel<T>(Transform parent, string name, out Transform content) where T : SettingsTabPanel
        {
            var go = Make(name, parent);
            go.SetActive(false);
            var canvasGroup = go.AddComponent<CanvasGroup>();
            var scroll = Make("Scroll", go.transform);
            content = Make("Content", Make("Viewport", scroll.transform).transform).transform;
            content.gameObject.AddComponent<VerticalLayoutGroup>();
            var buttons = Make("Buttons", go.transform);
            buttons.AddComponent<HorizontalLayoutGroup>();
            var panel = go.AddComponent<T>();
            panel._canvasGroup = canvasGroup;
            panel.applyButton = MakeButton("Apply", buttons.transform, "Apply");
            panel.resetButton = MakeButton("Reset", buttons.transform, "Reset");
            panel.restoreDefaultsButton = MakeButton("RestoreDefaults", buttons.transform, "Restore Defaults");
            return panel;
        }

        static T Row<T>(Transform content, string name, string label) where T : SettingUIElementBase
        {
            var row = Make(name, content);
            row.AddComponent<LayoutElement>().preferredHeight = 48;
            Text("Label", row.transform, label, -300, localized: true);
            return row.AddComponent<T>();
        }

        static SliderSettingUI SliderRow(Transform content, string name, string label)
        {
            var row = Row<SliderSettingUI>(content, name, label);
            row.slider = Make("Slider", row.transform, 50).AddComponent<Slider>();
            row.slider.fillRect = (RectTransform)Make("Fill", Make("Fill Area", row.slider.transform).transform).transform;
            row.valueText = Text("Value", row.transform, "0.00", 300);
            return row;
        }

        static ToggleSettingUI ToggleRow(Transform content, string name, string label)
        {
            var row = Row<ToggleSettingUI>(content, name, label);
            row.toggle = Make("Toggle", row.transform, 250).AddComponent<Toggle>();
            Make("Checkmark", row.toggle.transform).AddComponent<Image>();
            return row;
        }

        static GameObject Make(string name, Transform parent, float x = 0)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            ((RectTransform)go.transform).anchoredPosition = new Vector2(x, 0);
            return go;
        }

        static TextMeshProUGUI Text(string name, Transform parent, string text, float x, bool localized = false)
        {
            var label = Make(name, parent, x).AddComponent<TextMeshProUGUI>();
            label.text = text;
            if (localized) label.gameObject.AddComponent<LocalizedLabel>().term = text;
            return label;
        }

        static Button MakeButton(string name, Transform parent, string caption, float x = 0, bool localized = true)
        {
            var button = Make(name, parent, x).AddComponent<Button>();
            button.gameObject.AddComponent<Image>();
            Text("Text", button.transform, caption, 0, localized);
            return button;
        }
    }
}

namespace Nivalis.UI
{
    public enum Ease { Linear, OutQuad }

    /// <summary>One tab's page of a window.</summary>
    public class UISubPanel : MonoBehaviour
    {
        public float fadeInTimeOverride = -1f, fadeOutTimeOverride = -1f;
        public Ease ease = Ease.OutQuad;
        public bool startVisible;
        public CanvasGroup _canvasGroup;
        public SettingsPanel _parentWindow_k__BackingField;

        public void Show() => SetVisible(true);
        public void Hide() => SetVisible(false);
        public void SetInvisibleImmediate() => SetVisible(false);

        void SetVisible(bool visible)
        {
            if (_canvasGroup != null) _canvasGroup.alpha = visible ? 1f : 0f;
            gameObject.SetActive(visible);
        }
    }

    /// <summary>A window's tabs: one toggle, one panel and one event per tab.</summary>
    public class WindowToggleController : MonoBehaviour
    {
        public Il2CppReferenceArray<Toggle> toggles;
        public Il2CppReferenceArray<UISubPanel> panels;
        public System.Collections.Generic.List<UnityEvent> events = new();

        public UISubPanel ShownPanel { get; private set; }

        public void SwitchToPanel(UISubPanel panel)
        {
            if (ShownPanel != null) ShownPanel.Hide();
            ShownPanel = panel;
            panel.Show();
        }

        /// <summary>A tab turned on: its panel comes up, the other tabs turn off, and its event runs.</summary>
        public void ToggleValueChanged(bool on, int index)
        {
            if (!on) return;
            for (int i = 0; i < toggles.Length; i++)
                if (i != index) toggles[i].SetIsOnWithoutNotify(false);
            SwitchToPanel(panels[index]);
            if (index < events.Count) events[index].Invoke();
        }
    }
}

namespace Nivalis.UI.Concrete
{
    public class SliderSettingUI : SettingUIElementBase
    {
        public Slider slider;
        public TextMeshProUGUI valueText;
    }

    public class ToggleSettingUI : SettingUIElementBase
    {
        public Toggle toggle;
    }

    public class ChoiceSettingUI : SettingUIElementBase
    {
        public TextMeshProUGUI choiceName;
    }
}

namespace Nivalis.UI.InGameMenu
{
    public class SettingsTabPanel : UISubPanel
    {
        public Button applyButton, resetButton, restoreDefaultsButton;
    }

    public class GameplaySettingsUI : SettingsTabPanel
    {
        public ScrollRect scroll;
        public SliderSettingUI mouseSensitivity, horizontalSensitivity, verticalSensitivity;
        public ToggleSettingUI invertYAxis, disableHeadBob, mouseInvertLook;
        public ChoiceSettingUI language;
    }
}
