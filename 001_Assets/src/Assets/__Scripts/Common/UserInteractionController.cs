/*
 * Turns confirmation, warning and error messages from aux.Trace into a two-button dialog. Each
 * Receive call stores the texts and sets DoesSomethingHappen, whose setter raises its event and
 * calls Refresh to lay out the buttons and show the container. A button click clears the state,
 * then passes the decision and the stored callback to OnUserMadeDicision listeners. Call
 * Initialize once to wire the buttons, and Subscribe before any message can arrive.
 */
namespace ui.common {
	using iGUI;
	using System;
	using UnityEngine;
	using ui.screens;

	/// <summary>
	/// Shows confirmation window on messages received from <see cref="aux.Trace"/>.
	/// </summary>
	[Serializable]
	public sealed class UserInteractionController {
		#region Events
		/// <summary>
		/// Raised only when the flag actually flips, carrying the new value.
		/// </summary>
		public event Action<bool> OnDoesSomethingHappenWasChanged;
		public event Action<MessageBoxWindow.UserDecisionEnum, Func<bool, bool>> OnUserMadeDicision;
		#endregion Events

		[SerializeField] private Animatable containerAnimation;
		[SerializeField] private Element messageElement;
		[SerializeField] private Element okElement;
		[SerializeField] private Element cancelElement;
		[SerializeField] private Element informationElement;
		bool _doesSomethingHappen;
		string message;
		string okTitle;
		string cancelTitle;
		/// <summary>
		/// Stays null for warnings and errors, and is passed unchanged to OnUserMadeDicision
		/// listeners.
		/// </summary>
		Func<bool, bool> externalConfirmationAction;
		#region Public
		public void Refresh() {
			if(DoesSomethingHappen) {
				messageElement.Title = message;
				okElement.Title = okTitle;
				cancelElement.Title = cancelTitle;
				// A button whose caption is empty is disabled. Enabled flags are set before
				// positions because each setX reads the other button's flag. For example, a
				// warning has no cancel caption, so Ok moves to 0.5.
				okElement.setEnabled(!String.IsNullOrEmpty(okElement.Title));
				cancelElement.setEnabled(!String.IsNullOrEmpty(cancelElement.Title));
				okElement.setX(cancelElement.enabled ? 0.0f : 0.5f);
				cancelElement.setX(okElement.enabled ? 1.0f : 0.5f);
			}

			// The container is in its original state exactly when no message is pending.
			containerAnimation.OriginalState = !DoesSomethingHappen;
		}

		public bool DoesSomethingHappen {
			get {
				return _doesSomethingHappen;
			}
			set {
				// Equal values return early, so the event and Refresh run only on a real change.
				if(_doesSomethingHappen == value) return;
				_doesSomethingHappen = value;
				if(OnDoesSomethingHappenWasChanged != null) {
					OnDoesSomethingHappenWasChanged(_doesSomethingHappen);
				}
				Refresh();
			}
		}

		public void Initialize() {
			okElement.clickCallback += () => this.ApplyUserDecision(MessageBoxWindow.UserDecisionEnum.Ok);
			cancelElement.clickCallback += () => this.ApplyUserDecision(MessageBoxWindow.UserDecisionEnum.Cancel);

			// The information element stays disabled while the container animates, and afterwards
			// it is enabled only if the animation ended transparent.
			containerAnimation.AnimationStarted += (bool transparent) => {
				informationElement.setEnabled(false);
			};
			containerAnimation.AnimationFinished += (bool transparent) => {
				informationElement.setEnabled(transparent);
			};
		}

		/// <summary>
		/// Clears the fields directly rather than through the setter, so no change event fires and
		/// Refresh is not called.
		/// </summary>
		public void Reset() {
			Unsubscribe();
			message = string.Empty;
			_doesSomethingHappen = false;
		}
		#endregion

		#region Private
		void ApplyUserDecision(MessageBoxWindow.UserDecisionEnum decision) {
			// State is cleared before listeners run, so a handler that triggers a new message gets
			// it shown rather than wiped.
			message = String.Empty;
			DoesSomethingHappen = false;
			if (OnUserMadeDicision != null) {
				OnUserMadeDicision(decision, externalConfirmationAction);
			}
		}
		#endregion

		#region Subscription
		/// <summary>
		/// Each call adds another set of handlers, so pair it with Unsubscribe to avoid duplicate
		/// dialogs.
		/// </summary>
		public void Subscribe() {
			aux.Trace.ConfermationReceiver += this.Receive;
			aux.Trace.ErrorReceiver += this.ReceiveError;
			aux.Trace.WarningReceiver += this.ReceiveWarning;
		}

		public void Unsubscribe() {
			aux.Trace.ConfermationReceiver -= this.Receive;
			aux.Trace.ErrorReceiver -= this.ReceiveError;
			aux.Trace.WarningReceiver -= this.ReceiveWarning;
		}

		void Receive(string message, string okTitle, string cancelTitle, Func<bool, bool> action) {
			this.message = message;
			this.okTitle = okTitle;
			this.cancelTitle = cancelTitle;
			this.externalConfirmationAction = action;
			DoesSomethingHappen = true;
		}

		void ReceiveWarning(string message, string title) {
			// Warnings show only the Ok button captioned with the title. Errors show only Cancel.
			Receive(message, title, String.Empty, null);
		}

		void ReceiveError(string message, string title) {
			Receive(message, String.Empty, title, null);
		}
		#endregion
	}
}
