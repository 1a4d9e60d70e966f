using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;

namespace NivalisSettings;

/// <summary>
/// Another mod registers itself (typically in Load()) to get a page in the
/// Mods tab.
/// </summary>
public static class ModSettings
{
	public const string Guid = Plugin.Guid;

	/// <summary>Bumped on every registration change so the driver can rebuild.</summary>
	internal static int Version { get; private set; }

	static readonly List<ModPage> _pages = new();
	static readonly Dictionary<string, ModPage> _autoPages = new();

	/// <summary>
	/// Add a settings page for your plugin and return it. Calling it again with
	/// the same plugin returns the existing page, so a mod's Load() can run more
	/// than once without stacking duplicate pages.
	/// </summary>
	public static ModPage Register(BasePlugin plugin, string displayName = null)
	{
		if (plugin == null) throw new ArgumentNullException(nameof(plugin));
		var meta = MetadataHelper.GetMetadata(plugin);
		return Register(meta.GUID, displayName ?? meta.Name, plugin.Config);
	}

	public static ModPage Register(string id, string displayName, ConfigFile config)
	{
		if (string.IsNullOrEmpty(id)) throw new ArgumentException("id is required", nameof(id));
		if (config == null) throw new ArgumentNullException(nameof(config));

		// Lookup is by id only, so a second call with a different name or config returns the first
		// page unchanged.
		var page = _pages.FirstOrDefault(p => p.Id == id);
		if (page != null) return page; // idempotent: keep the existing page
		page = new ModPage(id, displayName ?? id, config);
		_pages.Add(page);
		Changed();
		return page;
	}

	public static void Unregister(string id)
	{
		// Version only changes when a page was actually removed; unknown ids are a no-op.
		if (_pages.RemoveAll(p => p.Id == id) > 0) Changed();
	}

	public static IReadOnlyList<ModPage> RegisteredPages => _pages;

	/// <summary>
	/// Any edit to a page, including renaming or reordering, bumps this counter; consumers compare
	/// it to know when to rebuild.
	/// </summary>
	internal static void Changed() => Version++;

	/// <summary>Registered pages plus auto-discovered ones, ordered for display.</summary>
	internal static List<ModPage> VisiblePages()
	{
		var shown = new List<ModPage>(_pages);

		if (Plugin.ShowAllPlugins.Value)
		{
			foreach (var info in IL2CPPChainloader.Instance.Plugins.Values)
			{
				// Plugins that are not BasePlugin or have no config entries get no auto page.
				if (info.Instance is not BasePlugin bp || bp.Config.Count == 0) continue;
				var id = info.Metadata.GUID;
				// Registered pages win over auto-discovery, and this add-on's own page is never
				// auto-added.
				if (id == Guid || _pages.Any(p => p.Id == id)) continue;
				// Auto pages are cached by GUID so the same ModPage instance is returned across
				// calls, keeping identity stable.
				if (!_autoPages.TryGetValue(id, out var auto))
					_autoPages[id] = auto = new ModPage(id, info.Metadata.Name, bp.Config);
				shown.Add(auto);
			}
		}

		// Sort keys: own page last, then Order ascending, then name, so equal Order values fall
		// back to alphabetical.
		return shown
			.OrderBy(p => p.Id == Guid ? 1 : 0) // own page last
			.ThenBy(p => p.Order)
			.ThenBy(p => p.DisplayName)
			.ToList();
	}
}

/// <summary>
/// One mod's page in the editor.
/// </summary>
public sealed class ModPage
{
	/// <summary>
	/// Hidden entries and labels are keyed by entry instance, so they only match entries from this
	/// page's Config.
	/// </summary>
	readonly HashSet<ConfigEntryBase> _hidden = new();
	readonly HashSet<string> _hiddenSections = new();
	readonly Dictionary<ConfigEntryBase, string> _labels = new();
	readonly Dictionary<string, string> _sectionLabels = new();
	readonly List<(string section, string label, Action onClick)> _buttons = new();

	string _displayName;
	int _order;

	internal ModPage(string id, string displayName, ConfigFile config)
	{
		Id = id;
		_displayName = displayName;
		Config = config;
	}

	public string Id { get; }
	public ConfigFile Config { get; }

	public string DisplayName
	{
		get => _displayName;
		set { _displayName = value; ModSettings.Changed(); }
	}

	public int Order
	{
		get => _order;
		set { _order = value; ModSettings.Changed(); }
	}

	public ModPage Hide(ConfigEntryBase entry)
	{
		_hidden.Add(entry);
		ModSettings.Changed();
		return this;
	}

	public ModPage HideSection(string section)
	{
		_hiddenSections.Add(section);
		ModSettings.Changed();
		return this;
	}

	public ModPage Label(ConfigEntryBase entry, string label)
	{
		_labels[entry] = label;
		ModSettings.Changed();
		return this;
	}

	public ModPage SectionLabel(string section, string label)
	{
		_sectionLabels[section] = label;
		ModSettings.Changed();
		return this;
	}

	/// <summary>Add a button to a section, e.g. to wipe a row of generated entries.</summary>
	public ModPage Button(string section, string label, Action onClick)
	{
		_buttons.Add((section, label, onClick));
		ModSettings.Changed();
		return this;
	}

	internal string GetLabel(ConfigEntryBase entry)
		=> _labels.TryGetValue(entry, out var label) ? label : Nicify(entry.Definition.Key);

	internal string GetSectionLabel(string section)
		=> _sectionLabels.TryGetValue(section, out var label) ? label : section;

	internal readonly struct Item
	{
		public readonly ConfigEntryBase Entry; // used for entries
		public readonly string ButtonLabel;    // used for buttons
		public readonly Action ButtonAction;

		public Item(ConfigEntryBase entry) { Entry = entry; ButtonLabel = null; ButtonAction = null; }
		public Item(string label, Action action) { Entry = null; ButtonLabel = label; ButtonAction = action; }
	}

	/// <summary>The page's content grouped by section, visible parts only.</summary>
	internal List<(string section, List<Item> items)> Layout()
	{
		var sections = new List<(string section, List<Item> items)>();
		List<Item> Get(string name)
		{
			foreach (var s in sections) if (s.section == name) return s.items;
			var list = new List<Item>();
			sections.Add((name, list));
			return list;
		}

		// Sections appear in the order their first entry occurs in Config, and buttons join
		// existing sections or add new ones after them.
		foreach (var entry in Config.Values)
		{
			// A hidden section also hides its entries, but buttons added to that section are still
			// shown.
			if (_hidden.Contains(entry)) continue;
			if (_hiddenSections.Contains(entry.Definition.Section)) continue;
			Get(entry.Definition.Section).Add(new Item(entry));
		}
		foreach (var (section, label, action) in _buttons)
			Get(section).Add(new Item(label, action));

		// Debug section last
		return sections.OrderBy(s => s.section == "Debug" ? 1 : 0).ToList();
	}

	/// <summary>
	/// Buttons are excluded, since only items carrying an entry are returned.
	/// </summary>
	internal IEnumerable<ConfigEntryBase> VisibleEntries()
		=> Layout().SelectMany(s => s.items).Where(i => i.Entry != null).Select(i => i.Entry);

	/// <summary>"SectionGrowth" -> "Section Growth".</summary>
	internal static string Nicify(string key)
	{
		var sb = new System.Text.StringBuilder(key.Length + 4);
		for (int i = 0; i < key.Length; i++)
		{
			char c = key[i];
			// A space goes only where an uppercase letter follows a non-uppercase one, so runs
			// stay together: "HPRegen" becomes "HPRegen", "maxHP" becomes "max HP".
			if (i > 0 && char.IsUpper(c) && !char.IsUpper(key[i - 1])) sb.Append(' ');
			sb.Append(c);
		}
		return sb.ToString();
	}
}
