/*
 * Ruler mode window. The units combo box and the settings units are bound both ways through the
 * item Id cast to UnitsEnum. Close reverts to the previous feature state. Screen changes start or
 * stop the ruler.
 */
namespace ui.screens {
	using iGUI;
	using UnityEngine;
	using aux;
	using application.logic;
	using ui.common;
	using settings;

	/// <summary>
	/// Window screen which is active when program view in <see cref="application.logic.ScreensEnum.RULER_SCREEN"/>.
	/// </summary>
	public class RulerWindow : ui.common.Screen {
		#region Inspector
		[SerializeField] Area close;
		[SerializeField] ExpandableComboBox units;
		#endregion

		#region Monobehaviour
		protected override void Start() {
			base.Start();

			close.clickCallback += () => {
				Singleton<FeaturesController>.Instance.RevertState();
			};
			// A selection writes the setting. The setting's change event then re-selects the same
			// Id, which keeps several views consistent.
			units.Items.OnSelectedItemChanged += (RadioGroupItem item) => {
				Singleton<SettingsService>.Instance.CurrentSettings.Units = (UnitsEnum)(item.Id);
			};
			Singleton<SettingsService>.Instance.CurrentSettings.UnitsChanged += (UnitsEnum unit) => {
				units.Items.SelectedItemId = (int)unit;
			};
			units.Items.SelectedItemId = (int)Singleton<SettingsService>.Instance.CurrentSettings.Units;
		}
		#endregion

		#region Screen
		protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to) {
			// Overlays and modal screens leave the ruler running.
			if(to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX || to == ScreensEnum.MODAL_SCREEN) {
				return;
			}

			// The window is minimized on every other screen but the ruler screen, and minimizing
			// disables the ruler.
			Minimized = to != ScreensEnum.RULER_SCREEN;
			if(Minimized) {
				Singleton<Ruler>.Instance.Disable();
			} else if(!Singleton<Ruler>.Instance.IsActive()) {
				Singleton<RightPanel>.Instance.Child = null;
				Singleton<Ruler>.Instance.SetNormalsMode();
			}
		}
		#endregion
	}
}
