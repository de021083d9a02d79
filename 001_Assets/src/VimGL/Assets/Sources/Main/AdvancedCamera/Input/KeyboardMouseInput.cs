/*
 * Routes camera input events to the advanced camera. Each handler drops an event unless its gate
 * conditions hold, then forwards the same event to the matching Inject method on advancedCamera.
 * Keyboard, gamepad, mouse-move and axis handlers are attached and detached together through the
 * InputSubscribe/InputUnsubscribe overrides. The mouse wheel is subscribed once in Awake and uses
 * its own navigation-state gate instead of IsActive.
 */
using System;
using UnityEngine;
using InteractiveCamera;

public class KeyboardMouseInput : StandalongPlatfornInput
{
    public KeyboardMouseInput() : base()
    {

	}

	/// <summary>
	/// Each Subscribe here has a matching Unsubscribe in InputUnsubscribe with the same handler; if
	/// one is added without the other, the handler stays attached.
	/// </summary>
	protected override void InputSubscribe()
	{
        Events.Subscribe<MouseMove>(OnMouseMove);
        Events.Subscribe<KeyboardButtonsHolded>(OnKeyboardButtonsHolded);
        Events.Subscribe<KeyboardButtonsUp>(OnKeyboardButtonsUp);

        Events.Subscribe<GamepadButtonsHolded>(OnGamepadButtonsHolded);
        Events.Subscribe<GamepadButtonsUp>(OnGamepadButtonsUp);

        // The two OnMovementAxisHolded and OnLookAxisHolded overloads are picked by event type, so
        // keyboard and gamepad axes reach different Inject methods.
        Events.Subscribe<MovementAxis>(OnMovementAxisHolded);
        Events.Subscribe<LookAxis>(OnLookAxisHolded);

        Events.Subscribe<MovementAxisGamepad>(OnMovementAxisHolded);
        Events.Subscribe<LookAxisGamepad>(OnLookAxisHolded);
    }

    protected override void InputUnsubscribe()
	{
        Events.Unsubscribe<MouseMove>(OnMouseMove);
        Events.Unsubscribe<KeyboardButtonsHolded>(OnKeyboardButtonsHolded);
        Events.Unsubscribe<KeyboardButtonsUp>(OnKeyboardButtonsUp);

        Events.Unsubscribe<GamepadButtonsHolded>(OnGamepadButtonsHolded);
        Events.Unsubscribe<GamepadButtonsUp>(OnGamepadButtonsUp);

        Events.Unsubscribe<MovementAxis>(OnMovementAxisHolded);
        Events.Unsubscribe<LookAxis>(OnLookAxisHolded);
        
        Events.Unsubscribe<MovementAxisGamepad>(OnMovementAxisHolded);
        Events.Unsubscribe<LookAxisGamepad>(OnLookAxisHolded);
	}

    /// <summary>
    /// MouseWheel is subscribed here and never in InputSubscribe, so InputUnsubscribe does not
    /// detach it.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();
        Events.Subscribe<MouseWheel>(OnMouseWheel);
    }
	
	private void OnMouseWheel(MouseWheel ev)
	{
        // Outside this navigation mode, the wheel is ignored while the scene root is missing, the
        // pointer is over a GUI element, an input field has focus, or the navigation state is
        // incompatible.
        if (!NavigationManager.IsThisNavigationMode)
        {
            if(Scene.vimRoot == null || iGUIHelper.IsMouseOverAnyElement || UIHelper.IsSomeInputFieldFocused)
                return;

            if (!NavigationManager.IsThisNavigationCompatibleState) 
                return;
        }
		advancedCamera.InjectMouseWheel(ev);
	}

	private void OnMouseMove(MouseMove ev)
	{
        // Mouse movement checks only IsActive; unlike the key and axis handlers, it is still
        // forwarded while an input field has focus.
        if(!IsActive) 
             return;

        advancedCamera.InjectMouseMove(ev);
	}

	private void OnGamepadButtonsUp(GamepadButtonsUp ev)
	{
        if(!IsActive) 
             return;

        // Keys typed into a focused input field must not also move the camera.
        if (UIHelper.IsSomeInputFieldFocused)
            return;

        advancedCamera.InjectGamepadButtonsUp(ev);
	}

	private void OnGamepadButtonsHolded(GamepadButtonsHolded ev)
	{
        if(!IsActive) 
             return;

        if (UIHelper.IsSomeInputFieldFocused)
            return;

        advancedCamera.InjectGamepadButtonsHolded(ev);
	}

	private void OnKeyboardButtonsHolded(KeyboardButtonsHolded ev)
	{
        if(!IsActive) 
             return;

        if (UIHelper.IsSomeInputFieldFocused)
            return;

        advancedCamera.InjectKeyboardButtonsHolded(ev);
	}

	private void OnKeyboardButtonsUp(KeyboardButtonsUp ev)
	{
        if(!IsActive) 
             return;

        if (UIHelper.IsSomeInputFieldFocused)
            return;

        advancedCamera.InjectKeyboardButtonsUp(ev);
	}

    private void OnMovementAxisHolded(MovementAxis e)
    {
        if(!IsActive) 
             return;

        if (UIHelper.IsSomeInputFieldFocused)
            return;

        advancedCamera.InjectMovementAxis(e);
    }

    private void OnLookAxisHolded(LookAxis e)
    {
        if(!IsActive) 
             return;

        if (UIHelper.IsSomeInputFieldFocused)
            return;

        advancedCamera.InjectLookAxis(e);
    }

    private void OnMovementAxisHolded(MovementAxisGamepad e)
    {
        if(!IsActive) 
             return;

        if (UIHelper.IsSomeInputFieldFocused)
            return;

        advancedCamera.InjectMovementAxisGamepad(e);
    }

    private void OnLookAxisHolded(LookAxisGamepad e)
    {
        if(!IsActive) 
             return;

        if (UIHelper.IsSomeInputFieldFocused)
            return;

        advancedCamera.InjectLookAxisGamepad(e);
    }
}
