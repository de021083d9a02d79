/*
 * Reports user-driven movement through act and position changes through upd, by hooking
 * ScrollRect's input callbacks and value event.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// A scroll view that tells when the user moves it (act: wheel or drag) and when its position changes (upd),
/// so that scroll views shown side by side can follow the one the user moves.
/// </summary>
public class MyScroll : UnityEngine.UI.ScrollRect
{
	public event Action act = () => { };
	public event Action upd = () => { };

	protected override void Awake()
	{
		base.Awake();
		onValueChanged.AddListener(p => upd());
	}

	public override void OnScroll(PointerEventData e)
	{
		// Raised before the base call, so listeners hear of it before the content moves.
		act();
		base.OnScroll(e);
	}

	public override void OnBeginDrag(PointerEventData e)
	{
		act();
		base.OnBeginDrag(e);
	}

	protected override void LateUpdate()
	{
		base.LateUpdate();
		// Also raised every frame after ScrollRect's own update, so followers get a call each
		// frame whether or not the value changed.
		upd();
	}
}
