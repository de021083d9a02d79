/*
 * Looks up one property of a scene object by key, ignoring case under the current culture. The two
 * eco-score keys and unnamed entries are skipped, and an unknown key or a missing property list
 * gives an empty string.
 */
using UnityEngine;
using System.Collections;

public class ObjectDescriptionHelper {
	public static string GetDescriptionKeyValue(SceneBuilder2.ObjectColliderMem obj, string keyValue) {
		SceneBuilder2.ObjectColliderMem obj2 = obj;

		System.Collections.Generic.IList<vim.EntryStringString> props = obj2.LoadProperties();
		if (props == null)
			return string.Empty;

		
		foreach (vim.EntryStringString p in props) 
		{
			if (p.key == "evvirel_data" || p.key == "ecoScorecard")
				continue;

			string value = p.value.Trim();
			string name = p.key;

			if (string.IsNullOrEmpty(name))
				continue;

			if ( string.Equals(name, keyValue, System.StringComparison.CurrentCultureIgnoreCase))
				return value;
		}

		return string.Empty;
	}
}
