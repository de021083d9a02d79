/*
 * Animates an iGUIImage by cycling through textures over time at frequency; the component disables
 * itself when no image is found.
 */
using UnityEngine;
using System;
using iGUI;

[RequireComponent(typeof(iGUIImage))]
public class Indicator : MonoBehaviour {

	iGUIImage image;
	public Texture[] textures;
	private int currentIndex = -1;
	public float frequency = 0.5f;

	void Awake () 
	{
		currentIndex = 0;
		image = GetComponent<iGUIImage>();
		enabled = image != null;
	}
	void Update()
	{
		// Mathf.Repeat wraps time into [0, Length - 1) and Convert.ToInt32 rounds to the nearest
		// index, so the texture is set only when that index changes.
		int index = Convert.ToInt32 (Mathf.Repeat (Time.time*frequency, textures.Length-1));
		if (currentIndex != index)
		{
			currentIndex = index;
			setTexture (currentIndex);
		}
	}

	private void setTexture(int index)
	{
		if (index < textures.Length) 
		{
			image.image = textures[index];
		}
	}
}
