/*
 * Edit-mode component that, on its first Update while run is true, swaps the GameObject's Text for
 * a ZText. It copies each Text property value onto the ZText property with the same name when that
 * property is writable, then removes itself.
 */
using System;
using System.Reflection;
using aux;
using UnityEditor;
using UnityEngine;
using UnityEngine.UI;

[ExecuteInEditMode]
public class TextReplacer : MonoBehaviour
{
    [SerializeField] private bool run = true;

	void Update () 
	{
	    if (run)
	    {
	        // Cleared first so later edit-mode Update calls skip the swap.
	        run = false;

	        //init vars
	        var go = this.gameObject;

	        var uiText = GetComponent<Text>();

	        var unityFieldValues = TypeHelper.GetProperties(uiText);
            var textFieldValues = new System.Collections.Generic.Dictionary<string, object>();

	        foreach (var pair in unityFieldValues)
	        {
	            textFieldValues[pair.Name] = pair.GetValue(uiText, null);
	        }

	        // All Text values are already captured in the dictionary, so the component can be
	        // removed before ZText is added.
	        DestroyImmediate(uiText);
	        var zText = go.AddComponent<ZText>();

	        var hasException = false;

            unityFieldValues = TypeHelper.GetProperties(zText);
	        foreach (var zfield in unityFieldValues)
	        {
                object value;
	            if (!textFieldValues.TryGetValue(zfield.Name, out value))
	                continue;
                
                //write operation
	            try
	            {
                    if (!zfield.CanWrite)
                        continue;

	                zfield.SetValue(zText, value, null);
	            }
	            catch (Exception)
	            {
	                // A failing property is skipped and the loop goes on with the rest.
	                hasException = true;
	            }
	        }

	        zText.material = null;

	        if (hasException)
	            Debug.LogError("error: " + hasException);
            
            DestroyImmediate(this); //to stop this replacing
	    }
	}
}
