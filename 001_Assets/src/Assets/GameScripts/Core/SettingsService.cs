/*
 * Holds the application's live settings, keeps them saved to storage, and applies them to the
 * running game. On Awake it builds a set of defaults, loads the stored values into the live
 * object, and then replaces the loaded quality with the level Unity is already running. After that
 * it subscribes a full save to almost every change event, so each edit is written at once; a final
 * save also runs when the quitter singleton raises its quit event. The Reset methods copy groups
 * of default values into the live object, so their changes go through the same events, saves and
 * quality handler.
 */
using settings;
using UnityEngine;

// ReSharper disable once CheckNamespace
public partial class SettingsService : MonoBehaviour
{
	public Camera[] cameras;

	/// <summary>
	/// Readonly, so the handlers attached in Awake always stay on this one instance for the
	/// component's lifetime.
	/// </summary>
	private readonly Paramerters _currentSettings = new Paramerters();

	private void Awake()
	{
		// Only quality and language are set here; every other default keeps whatever Paramerters
		// gives it initially.
		DefaultSettings = new Paramerters
		{
			OverallQuality = Paramerters.OptimalQualityLevel,
			CurrentLanguage = SupportedLanguageEnum.English,
		};

		aux.Singleton<ApplicationQuitter>.Instance.OnQuit += OnAppQuit;
		// Load runs before any handler below is attached, so values restored from storage do not
		// trigger saves or quality changes.
		SettingsSerializer.Load(CurrentSettings);

		// Unity's active quality level overrides the stored one. The quality handler is not
		// attached yet, so this assignment does not call SetQualityLevel.
		CurrentSettings.OverallQuality = (QualityLevel)QualitySettings.GetQualityLevel();

		// From here on, any change to OverallQuality is pushed into Unity through
		// UnityGameQualityChanged.
		CurrentSettings.OverallQualityChanged += UnityGameQualityChanged;

		// Every handler saves the whole settings object, not just the field that changed.
		CurrentSettings.UnitsChanged += value => SettingsSerializer.Save(CurrentSettings);

		CurrentSettings.SSAOChanged += value => SettingsSerializer.Save(CurrentSettings);
		CurrentSettings.ToneMappingChanged += value => SettingsSerializer.Save(CurrentSettings);
		CurrentSettings.HDRChanged += value => SettingsSerializer.Save(CurrentSettings);
		CurrentSettings.GlassReflectionChanged += value => SettingsSerializer.Save(CurrentSettings);
		CurrentSettings.SunShaftsChanged += value => SettingsSerializer.Save(CurrentSettings);
		CurrentSettings.FogChanged += value => SettingsSerializer.Save(CurrentSettings);
		CurrentSettings.LightingChanged += value => SettingsSerializer.Save(CurrentSettings);

		// This event passes both the previous and the new mode, so the lambda takes two
		// parameters.
		CurrentSettings.NavigationModeChanged += (from, to) => SettingsSerializer.Save(CurrentSettings);
		CurrentSettings.Navigation3dConnexionModeChanged += value => SettingsSerializer.Save(CurrentSettings);
		CurrentSettings.MouseInertiaChanged += value => SettingsSerializer.Save(CurrentSettings);
		CurrentSettings.MouseInvertionHorizontalChanged += value => SettingsSerializer.Save(CurrentSettings);
		CurrentSettings.MouseInvertionVerticalChanged += value => SettingsSerializer.Save(CurrentSettings);
		CurrentSettings.MouseSensitivityChanged += value => SettingsSerializer.Save(CurrentSettings);
		CurrentSettings.KeyboardSensitivityChanged += value => SettingsSerializer.Save(CurrentSettings);
		CurrentSettings.LeftHanderChanged += value => SettingsSerializer.Save(CurrentSettings);
		CurrentSettings.ZoomSensitivityChanged += value => SettingsSerializer.Save(CurrentSettings);

		CurrentSettings.FOVChanged += value => SettingsSerializer.Save(CurrentSettings);
		CurrentSettings.VisibilityDistanceChanged += value => SettingsSerializer.Save(CurrentSettings);
		CurrentSettings.CameraHeightChanged += value => SettingsSerializer.Save(CurrentSettings);

		CurrentSettings.OnChangedTutorialShowOnStartup += value => SettingsSerializer.Save(CurrentSettings);

		CurrentSettings.VideoResulutionChanged += value => SettingsSerializer.Save(CurrentSettings);
		CurrentSettings.SoundEnableChanged += value => SettingsSerializer.Save(CurrentSettings);
		CurrentSettings.SoundDeviceChanged += value => SettingsSerializer.Save(CurrentSettings);

		CurrentSettings.ServerUrlChanged += value => SettingsSerializer.Save(CurrentSettings);
		// The handler below fires only on later changes, so the loaded URL is copied into the web
		// client here once.
		amazon.lib.Web.ServerUrl = CurrentSettings.ServerUrl;
		CurrentSettings.ServerUrlChanged += value => amazon.lib.Web.ServerUrl = value;

		CurrentSettings.OnCurrentLanguageWasChanged += value => SettingsSerializer.Save(CurrentSettings);
		CurrentSettings.OnDoesSelectNavigationModeWasChanged += value => SettingsSerializer.Save(CurrentSettings);
		CurrentSettings.OnIglooWideChanged += value => SettingsSerializer.Save(CurrentSettings);
	}

	/// <summary>
	/// A last save at quit also covers fields that have no save subscribed.
	/// </summary>
	private void OnAppQuit()
	{
		SettingsSerializer.Save(CurrentSettings);
	}

	public Paramerters DefaultSettings { get; private set; }

	/// <summary>
	/// Each assignment can raise its own change event and save, so a single reset may write the
	/// settings several times.
	/// </summary>
	public void ResetInput()
	{
		CurrentSettings.NavigationMode = DefaultSettings.NavigationMode;
		CurrentSettings.Navigation3dConnexionMode = DefaultSettings.Navigation3dConnexionMode;

		CurrentSettings.MouseInertia = DefaultSettings.MouseInertia;
		CurrentSettings.MouseSensitivity = DefaultSettings.MouseSensitivity;
		CurrentSettings.KeyboardSensitivity = DefaultSettings.KeyboardSensitivity;
		CurrentSettings.MouseInvertionVertical = DefaultSettings.MouseInvertionVertical;
		CurrentSettings.MouseInvertionHorizontal = DefaultSettings.MouseInvertionHorizontal;
		CurrentSettings.LeftHander = DefaultSettings.LeftHander;
		CurrentSettings.ZoomSensitivity = DefaultSettings.ZoomSensitivity;
	}

	/// <summary>
	/// The quality event applies the default level to Unity through UnityGameQualityChanged.
	/// </summary>
	public void ResetGraphics()
	{
		CurrentSettings.OverallQuality = DefaultSettings.OverallQuality;
	}

	public void ResetCamera()
	{
		CurrentSettings.FOV = DefaultSettings.FOV;
		CurrentSettings.VisibilityDistance = DefaultSettings.VisibilityDistance;
		CurrentSettings.CameraHeight = DefaultSettings.CameraHeight;
	}

	/// <summary>
	/// Besides the resolution, this also restores the sound enable flag and the sound device.
	/// </summary>
	public void ResetVideo()
	{
		CurrentSettings.VideoResolution = DefaultSettings.VideoResolution;
		CurrentSettings.SoundEnable = DefaultSettings.SoundEnable;
		CurrentSettings.SoundDevice = DefaultSettings.SoundDevice;
	}

	public Paramerters CurrentSettings
	{
		get { return _currentSettings; }
	}

	/// <summary>
	/// The check skips levels that are already active. For example, a request for level 2 while
	/// Unity runs level 2 returns at once. Passing true makes Unity apply expensive quality changes
	/// as well.
	/// </summary>
	private void UnityGameQualityChanged(QualityLevel qualityLevel)
	{
		var unityLevel = (QualityLevel) QualitySettings.GetQualityLevel();
		if( unityLevel == qualityLevel )
			return;

		QualitySettings.SetQualityLevel( (int)qualityLevel, true );
	}
}
