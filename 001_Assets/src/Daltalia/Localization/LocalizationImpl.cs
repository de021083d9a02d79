/*
 * Awake loads the language the settings hold and reloads on each change, raising
 * OnLanguageWasChanged once the texts are in. Load rebuilds the culture and the text table
 * together. Localize only reads the table, so it returns texts untranslated until Awake has run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using settings;
using UnityEngine;

namespace Daltalia.Localization
{
	/// <summary>
	/// Translates the interface's texts (written in English) into the language the settings name, and tells when
	/// that language changes. A language's texts come from StreamingAssets/localization/&lt;Language&gt;.txt,
	/// one "text&lt;tab&gt;translation" a line; a text with no translation stays as written.
	/// </summary>
	public sealed class LocalizationImpl : MonoBehaviour
	{
		public event Action OnLanguageWasChanged;

		private readonly Dictionary<string, string> texts = new Dictionary<string, string>();

		public static LocalizationImpl Instance
		{
			get { return aux.Singleton<LocalizationImpl>.Instance; }
		}

		public CultureInfo currentCulture { get; private set; }

		/// <summary>The language the name (a settings.SupportedLanguageEnum name) stands for, with the name it has
		/// in itself; null for a name no language has.</summary>
		public LanguageInfo Language(string id)
		{
			// Matched by English name among the neutral cultures, e.g. "French" gives the name
			// "français".
			var culture = CultureInfo.GetCultures(CultureTypes.NeutralCultures).FirstOrDefault(c => c.EnglishName == id);
			if (culture == null)
				return null;
			return new LanguageInfo { id = id, name = culture.NativeName };
		}

		public string Localize(string text, string context = null)
		{
			string translation;
			if (string.IsNullOrEmpty(text))
				return text;
			// A context key "context/text" wins over the plain one: Localize("Open", "Menu") tries
			// "Menu/Open", then "Open".
			if (context != null && texts.TryGetValue(context + "/" + text, out translation))
				return translation;
			return texts.TryGetValue(text, out translation) ? translation : text;
		}

		private void Awake()
		{
			var settings = aux.Singleton<SettingsService>.Instance.CurrentSettings;
			Load(settings.CurrentLanguage);
			settings.OnCurrentLanguageWasChanged += language =>
			{
				Load(language);
				if (OnLanguageWasChanged != null)
					OnLanguageWasChanged();
			};
		}

		private void Load(SupportedLanguageEnum language)
		{
			// None reads as English.
			if (language == SupportedLanguageEnum.None)
				language = SupportedLanguageEnum.English;
			// Falls back to the invariant culture when no neutral culture has that English name.
			currentCulture = CultureInfo.GetCultures(CultureTypes.NeutralCultures)
				.FirstOrDefault(c => c.EnglishName == language.ToString()) ?? CultureInfo.InvariantCulture;

			// Cleared first, so with no file for the language every text stays as written.
			texts.Clear();
			var path = Path.Combine(Path.Combine(Application.streamingAssetsPath, "localization"), language + ".txt");
			if (!File.Exists(path))
				return;
			foreach (var line in File.ReadAllLines(path))
			{
				var tab = line.IndexOf('\t');
				// Lines with no tab, or with a tab first, are skipped. A later line with the same
				// text overrides an earlier one, and the translation keeps any further tabs.
				if (tab > 0)
					texts[line.Substring(0, tab)] = line.Substring(tab + 1);
			}
		}
	}

	/// <summary>A language of the interface: its settings name and the name it has in itself.</summary>
	public sealed class LanguageInfo
	{
		public string id;
		public string name;
	}
}
