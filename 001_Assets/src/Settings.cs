/*
 * Persists settings objects to PlayerPrefs by reflection and defines Paramerters, the live
 * settings holder. SettingsSerializer walks the members that TypeHelper returns, skips those it
 * reports as not serializable, and stores or reads each one under its PlayerPrefs key, keeping
 * bools as 0/1 ints and enums as ints. Paramerters wraps each setting in a property whose setter
 * returns early on an unchanged value and otherwise stores it and raises a matching event, so
 * listeners hear only real changes. Some settings are linked: OverallQuality rewrites the graphics
 * flags, HDR recomputes AntiAliasing, and the SSAO and Lighting setters are gated by availability
 * flags.
 */
using System;
using System.Text;
using System.Xml.Serialization;

using UnityEngine;

using aux;
using settings;

namespace settings
{
	/// <summary>
	/// Empty marker attribute: only its presence on a member matters.
	/// </summary>
	public sealed class NonSerializedPropertyAttribute : Attribute { }

	/// <summary>
	/// Carries a fixed PlayerPrefs key string, set once by the constructor; ServerUrl uses it with
	/// "CloudServerUrl".
	/// </summary>
	public sealed class PlayerPerfsKeyAttribute : Attribute
	{
		public PlayerPerfsKeyAttribute(string key)
		{
			this.Key = key;
		}

		public string Key { get; private set; }
	}

	public static class SettingsSerializer
	{
		/// <summary>
		/// Dispatches on the member's declared type, not on the runtime type of value. A bool is
		/// written as the int 1 or 0 and an enum as its int value; any other type is logged and
		/// nothing is stored.
		/// </summary>
		private static void SetPref(string key, System.Type type, object value)
		{
			if (type == typeof(float))
			{
				PlayerPrefs.SetFloat(key, (float)value);
				return;
			}
			if (type == typeof(int))
			{
				PlayerPrefs.SetInt(key, (int)value);
				return;
			}
			if (type == typeof(string))
			{
				PlayerPrefs.SetString(key, value as string);
				return;
			}
			if (type == typeof(bool))
			{
				PlayerPrefs.SetInt(key, (bool)value ? 1 : 0);
				return;
			}
			if (type.IsEnum)
			{
				PlayerPrefs.SetInt(key, (int)value);
				return;
			}
			DebugConsole.LogError(string.Format("Unknown type '{0}' to store in PlayerPrefs", type));
		}

		/// <summary>
		/// Returns null when the key is absent, which Load treats as "keep the current value". A
		/// stored bool is true only for exactly 1, and an enum comes back as a boxed int, not as
		/// the enum type.
		/// </summary>
		private static object GetPref(string key, System.Type type)
		{
			if (!PlayerPrefs.HasKey(key))
			{
				return null;
			}
			if (type == typeof(float))
			{
				return PlayerPrefs.GetFloat(key);
			}
			if (type == typeof(int))
			{
				return PlayerPrefs.GetInt(key);
			}
			if (type == typeof(string))
			{
				return PlayerPrefs.GetString(key);
			}
			if (type == typeof(bool))
			{
				return PlayerPrefs.GetInt(key) == 1;
			}
			if (type.IsEnum)
			{
				return PlayerPrefs.GetInt(key);
			}
			DebugConsole.LogError(string.Format("Unknown type '{0}' to get from PlayerPrefs", type));
			return null;
		}

		/// <summary>
		/// Each member is handled in its own try block, so a failing member is logged and the rest
		/// are still written. The outer try only covers fetching the member list.
		/// </summary>
		public static void Save<T>(T instance)
		{
			try
			{
				System.Reflection.MemberInfo[] fields = TypeHelper.GetFields(typeof(T));
				foreach (System.Reflection.MemberInfo member in fields)
				{
					try
					{
						if (!TypeHelper.Serializable(member))
						{
							continue;
						}
						string key = TypeHelper.GetPlayerPrefKey(member);
						object value = TypeHelper.GetFieldValue(member, instance);
						SetPref(key, TypeHelper.GetFieldType(member), value);
					}
					catch (Exception ex)
					{
						DebugConsole.LogError(string.Format("Exception: {0}", ex));
					}
				}
			}
			catch (Exception ex)
			{
				DebugConsole.LogError(string.Format("Exception: {0}", ex));
			}
		}

		/// <summary>
		/// Returns false only when fetching the member list throws. A failure on a single member is
		/// logged and skipped, and the method still returns true. Members with no stored key keep
		/// their current values.
		/// </summary>
		public static bool Load<T>(T instance)
		{
			try
			{
				System.Reflection.MemberInfo[] fields = TypeHelper.GetFields(typeof(T));
				foreach (System.Reflection.MemberInfo member in fields)
				{
					try
					{
						if (!TypeHelper.Serializable(member))
						{
							continue;
						}
						string playerPrefKey = TypeHelper.GetPlayerPrefKey(member);
						object pref = GetPref(playerPrefKey, TypeHelper.GetFieldType(member));
						if (pref == null)
						{
							continue;
						}
						// SetFieldValue works on an object reference, so for a struct T the value
						// is boxed, changed inside the box and then copied back into the local
						// instance.
						object target = instance; // box value-types
						TypeHelper.SetFieldValue(member, target, pref);
						instance = (T)target; // unbox value-types
					}
					catch (Exception ex)
					{
						DebugConsole.LogError(string.Format("Exception: {0}", ex));
					}
				}
			}
			catch (Exception ex)
			{
				DebugConsole.LogError(string.Format("Exception: {0}", ex));
				return false;
			}
			return true;
		}
	}

	public sealed class Paramerters
	{
		public event System.Action<SupportedLanguageEnum> OnCurrentLanguageWasChanged;
		/// <summary>
		/// None marks the language as not yet chosen, so the first real assignment always differs
		/// and raises the event.
		/// </summary>
		private SupportedLanguageEnum _currentLanguage = SupportedLanguageEnum.None;
		public SupportedLanguageEnum CurrentLanguage
		{
			get { return _currentLanguage; }
			set
			{
				if (_currentLanguage == value)
					return;
				_currentLanguage = value;
				if (OnCurrentLanguageWasChanged != null)
				{
					OnCurrentLanguageWasChanged(_currentLanguage);
				}
			}
		}

		public event System.Action<bool> OnShowIssueBubblesIn3DChanged;
		private bool _ShowIssueBubblesIn3D = true;
		public bool ShowIssueBubblesIn3D
		{
			get { return _ShowIssueBubblesIn3D; }
			set
			{
				if (_ShowIssueBubblesIn3D == value)
					return;
				_ShowIssueBubblesIn3D = value;
				if (OnShowIssueBubblesIn3DChanged != null)
				{
					OnShowIssueBubblesIn3DChanged(_ShowIssueBubblesIn3D);
				}
			}
		}

		/// <summary>
		/// Unlike most settings here, this one has no change event; the setter only stores the
		/// value.
		/// </summary>
		private bool _navigationEnable = true;
		public bool NavigationEnable
		{
			get
			{ return _navigationEnable; }
			set
			{
				if (_navigationEnable == value)
					return;
				_navigationEnable = value;
			}
		}

		[NonSerializedProperty]
		public bool IsGameNavigation
		{
			// True in Game navigation mode, and also whenever fly mode is off, whatever the mode
			// is.
			get { return NavigationMode == NavigationModeEnum.Game || !FeaturesHlp.Instance.FlyMode; }
		}

		public event System.Action<NavigationModeEnum, NavigationModeEnum> NavigationModeChanged;
		private NavigationModeEnum _navigationMode;
		/// <summary>
		/// Setting this changes the mode without raising NavigationModeChanged. Its getter is
		/// private, so reads go through NavigationMode.
		/// </summary>
		[NonSerializedProperty]
		public NavigationModeEnum NavigationModeSilent
		{
			private get { return _navigationMode; }
			set
			{
				if (_navigationMode == value)
					return;
				_navigationMode = value;
			}
		}
		public NavigationModeEnum NavigationMode
		{
			get
			{
				return NavigationModeSilent;
			}
			set
			{
				if (NavigationModeSilent == value)
					return;

				// Captured before the write so that handlers receive the previous mode first and
				// the new mode second.
				NavigationModeEnum prevMode = NavigationModeSilent;

				NavigationModeSilent = value;
				if (NavigationModeChanged != null)
				{
					NavigationModeChanged(prevMode, value);
				}

			}
		}

		public event System.Action<UnitsEnum> UnitsChanged;
		private UnitsEnum _units;
		public UnitsEnum Units
		{
			get { return _units; }
			set 
			{ 
				if(_units == value)
					return;
				_units = value;
				if(UnitsChanged != null)
					UnitsChanged(_units);
			}
		}
			
		public event System.Action<Navigation3dConnexionModeEnum> Navigation3dConnexionModeChanged;
		private Navigation3dConnexionModeEnum _navigation3dConnexionMode = Navigation3dConnexionModeEnum.Helicopter;
		public Navigation3dConnexionModeEnum Navigation3dConnexionMode
		{
			get { return _navigation3dConnexionMode; }
			set
			{
				if (_navigation3dConnexionMode == value)
					return;
				_navigation3dConnexionMode = value;
				if (Navigation3dConnexionModeChanged != null)
				{
					Navigation3dConnexionModeChanged(_navigation3dConnexionMode);
				}
			}
		}

		public event System.Action<float> MouseInertiaChanged;
		private float _mouseInertia = 0.7f;
		public float MouseInertia
		{
			get { return _mouseInertia; }
			set
			{
				// Mathf.Approximately treats values within a tiny float tolerance as equal, so a
				// near-identical assignment raises no event. The other float settings below do the
				// same.
				if (Mathf.Approximately(_mouseInertia, value))
					return;
				_mouseInertia = value;
				if (MouseInertiaChanged != null)
				{
					MouseInertiaChanged(_mouseInertia);
				}
			}
		}

		public event System.Action<float> MouseSensitivityChanged;
		private float _mouseSensitivity = 0.35f;
		public float MouseSensitivity
		{
			get { return _mouseSensitivity; }
			set
			{
				if (Mathf.Approximately(_mouseSensitivity, value))
					return;
				_mouseSensitivity = value;
				if (MouseSensitivityChanged != null)
				{
					MouseSensitivityChanged(_mouseSensitivity);
				}
			}
		}

		public event System.Action<float> KeyboardSensitivityChanged;
		private float _keyboardSensitivity = 0.4f;
		public float KeyboardSensitivity
		{
			get { return _keyboardSensitivity; }
			set
			{
				if (Mathf.Approximately(_keyboardSensitivity, value))
					return;
				_keyboardSensitivity = value;
				if (KeyboardSensitivityChanged != null)
				{
					KeyboardSensitivityChanged(_keyboardSensitivity);
				}
			}
		}

		public event System.Action<bool> MouseInvertionVerticalChanged;
		private bool _mouseInvertionVertical;
		public bool MouseInvertionVertical
		{
			get { return _mouseInvertionVertical; }
			set
			{
				if (_mouseInvertionVertical == value)
					return;
				_mouseInvertionVertical = value;
				if (MouseInvertionVerticalChanged != null)
				{
					MouseInvertionVerticalChanged(_mouseInvertionVertical);
				}
			}
		}

		public event System.Action<bool> MouseInvertionHorizontalChanged;
		private bool _mouseInvertionHorizontal;
		public bool MouseInvertionHorizontal
		{
			get { return _mouseInvertionHorizontal; }
			set
			{
				if (_mouseInvertionHorizontal == value)
					return;
				_mouseInvertionHorizontal = value;
				if (MouseInvertionHorizontalChanged != null)
				{
					MouseInvertionHorizontalChanged(_mouseInvertionHorizontal);
				}
			}
		}

		public event System.Action<bool> LeftHanderChanged;
		private bool _leftHander;
		public bool LeftHander
		{
			get { return _leftHander; }
			set
			{
				if (_leftHander == value)
					return;
				_leftHander = value;
				if (LeftHanderChanged != null)
				{
					LeftHanderChanged(_leftHander);
				}
			}
		}	

		public event System.Action<float> ZoomSensitivityChanged;
		private float _zoomSensitivity = 0.5f;
		public float ZoomSensitivity
		{
			get { return _zoomSensitivity; }
			set
			{
				if (Mathf.Approximately(_zoomSensitivity, value))
					return;
				_zoomSensitivity = value;
				if (ZoomSensitivityChanged != null)
				{
					ZoomSensitivityChanged(_zoomSensitivity);
				}
			}
		}

		public event System.Action<bool> OnDoesSelectNavigationModeWasChanged;
		private bool _doesSelectNavigationMode = true;
		public bool ShowNavigationModeOn3D
		{
			get
			{
				return _doesSelectNavigationMode;
			}
			set
			{
				if (_doesSelectNavigationMode == value)
					return;
				_doesSelectNavigationMode = value;
				if (OnDoesSelectNavigationModeWasChanged != null)
				{
					OnDoesSelectNavigationModeWasChanged(_doesSelectNavigationMode);
				}
			}
		}

		public event System.Action<bool> OnChangedTutorialShowOnStartup;
		private bool _doesTutorialShowOnStartup = true;
		public bool DoesTutorialShowOnStartup
		{
			get { return _doesTutorialShowOnStartup; }
			set
			{
				if (_doesTutorialShowOnStartup == value)
					return;
				_doesTutorialShowOnStartup = value;
				if (OnChangedTutorialShowOnStartup != null)
				{
					OnChangedTutorialShowOnStartup(_doesTutorialShowOnStartup);
				}
			}
		}

		public event System.Action<QualityLevel> OverallQualityChanged;
		private QualityLevel _overallQuality = QualityLevel.None;
		public QualityLevel OverallQuality
		{
			get { return _overallQuality; }
			set
			{
				if (_overallQuality == value)
					return;
				// The level is stored before the event and before ApplyCustomQualityLevel, so
				// handlers and DetermineAntiAliasing already see the new level. The dependent
				// flags are only updated after the event has fired.
				_overallQuality = value;
				if (OverallQualityChanged != null)
				{
					OverallQualityChanged(_overallQuality);
				}
				ApplyCustomQualityLevel(_overallQuality);
			}
		}

		public event System.Action<int> ScreenShotIntervalChanged;
		private int _screenShotInterval = 2000;
		[NonSerializedProperty]
		public int ScreenShotInterval
		{
			get { return _screenShotInterval; }
			set
			{
				if (_screenShotInterval == value)
					return;
				_screenShotInterval = value;
				if (ScreenShotIntervalChanged != null)
				{
					ScreenShotIntervalChanged(_screenShotInterval);
				}
			}
		}

		public event System.Action<bool> SSAOChanged;
		public bool _ssao;
		public bool SSAO
		{
			get { return _ssao; }
			set
			{
				// Assignments are ignored while SSAOChangable is false, including the ones
				// ApplyCustomQualityLevel makes.
				if (!SSAOChangable || _ssao == value)
					return;
				_ssao = value;
				if (SSAOChanged != null)
				{
					SSAOChanged(_ssao);
				}
			}
		}

		public event System.Action<bool> SSAOAvailabilityChanged;
		[NonSerialized]
		private bool _ssaoChangable = true;
		[NonSerializedProperty]
		public bool SSAOChangable
		{
			get { return _ssaoChangable; }
			set
			{
				if (_ssaoChangable == value)
					return;
				_ssaoChangable = value;
				if (SSAOAvailabilityChanged != null)
				{
					SSAOAvailabilityChanged(_ssaoChangable);
				}
			}
		}

		public event System.Action<bool> ToneMappingChanged;
		private bool _toneMapping;
		public bool ToneMapping
		{
			get { return _toneMapping; }
			set
			{
				if (_toneMapping == value)
					return;
				_toneMapping = value;
				if (ToneMappingChanged != null)
				{
					ToneMappingChanged(_toneMapping);
				}
			}
		}

		public event System.Action<bool> HDRChanged;
		private bool _hdr;
		public bool HDR
		{
			get { return _hdr; }
			set
			{
				if (_hdr == value)
					return;
				_hdr = value;
				// _hdr is written first because the AntiAliasing setter recomputes from HDR; as a
				// result AntiAliasingChanged fires before HDRChanged. The 0 or 8 passed here is
				// not stored as such.
				AntiAliasing = _hdr ? 0 : 8;
				if (HDRChanged != null)
				{
					HDRChanged(_hdr);
				}
			}
		}

		public event System.Action<int> AntiAliasingChanged;
		/// <summary>
		/// -1 means not computed yet; the getter fills it lazily on first read from HDR and
		/// OverallQuality.
		/// </summary>
		private int _antiAliasing = -1;
		[NonSerializedProperty]
		public int AntiAliasing
		{
			get
			{
				if (_antiAliasing == -1)
					_antiAliasing = DetermineAntiAliasing(HDR);
				return _antiAliasing;
			}
			private set
			{
				// The incoming value is always replaced by the computed count. For example,
				// assigning 2 under Beautiful quality without HDR on a non-touch, non-OSX platform
				// stores 4. The event fires only when the recomputed count changes.
				value = DetermineAntiAliasing(HDR);
				if (_antiAliasing == value)
					return;
				_antiAliasing = value;
				if (AntiAliasingChanged != null)
				{
					AntiAliasingChanged(_antiAliasing);
				}
			}
		}

		public event System.Action<bool> SunShaftsChanged;
		private bool _sunShafts;
		public bool SunShafts
		{
			get { return _sunShafts; }
			set
			{
				if (_sunShafts == value)
					return;
				_sunShafts = value;
				if (SunShaftsChanged != null)
				{
					SunShaftsChanged(_sunShafts);
				}
			}
		}

		public event System.Action<bool> FogChanged;
		private bool _fog;
		public bool Fog
		{
			get { return _fog; }
			set
			{
				if (_fog == value)
					return;
				_fog = value;
				if (FogChanged != null)
				{
					FogChanged(_fog);
				}
			}
		}

		public event System.Action<bool> GlassReflectionChanged;
		private bool _glassReflection;
		public bool GlassReflection
		{
			get { return _glassReflection; }
			set
			{
				if (_glassReflection == value)
					return;
				_glassReflection = value;
				if (GlassReflectionChanged != null)
				{
					GlassReflectionChanged(_glassReflection);
				}
			}
		}

		public event System.Action<bool> LightingAvailabilityChanged;
		[NonSerialized]
		private bool _lightingChangable = true;
		[NonSerializedProperty]
		public bool LightingChangable
		{
			get { return _lightingChangable; }
			set
			{
				if (_lightingChangable == value)
					return;
				_lightingChangable = value;
				if (LightingAvailabilityChanged != null)
				{
					LightingAvailabilityChanged(_lightingChangable);
				}
			}
		}
		public event System.Action<bool> LightingChanged;
		private bool _lighting;
		public bool Lighting
		{
			get { return _lighting; }
			set
			{
				// Checks the backing field _lightingChangable directly; while it is false,
				// assignments are dropped silently and no event is raised.
				if (!_lightingChangable || _lighting == value)
					return;
				_lighting = value;
				if (LightingChanged != null)
				{
					LightingChanged(_lighting);
				}
			}
		}
			
		public event System.Action<bool> OnIglooWideChanged;
		private bool _iglooWide = true;
		public bool IglooWide
		{
			get { return _iglooWide; }
			set
			{
				if (_iglooWide == value)
					return;
				_iglooWide = value;
				if (OnIglooWideChanged != null)
				{
					OnIglooWideChanged(_iglooWide);
				}
			}
		}

		public event System.Action<VideoResolutionEnum> VideoResulutionChanged;
		private VideoResolutionEnum _videoResolution = VideoResolutionEnum.P720;
		public VideoResolutionEnum VideoResolution
		{
			get
			{
				return _videoResolution;
			}
			set
			{
				if (_videoResolution == value)
					return;
				_videoResolution = value;
				if (VideoResulutionChanged != null)
				{
					VideoResulutionChanged(_videoResolution);
				}
			}
		}

		public event System.Action<string> SoundDeviceChanged;
		private string _soundDevice = string.Empty;
		public string SoundDevice
		{
			get { return _soundDevice; }
			set
			{
				// This string comparison is ordinal and case-sensitive, unlike the one in
				// ServerUrl.
				if (_soundDevice == value)
					return;
				_soundDevice = value;
				if (SoundDeviceChanged != null)
				{
					SoundDeviceChanged(_soundDevice);
				}
			}
		}

		public event System.Action<bool> SoundEnableChanged;
		private bool _soundEnable;
		public bool SoundEnable
		{
			get { return _soundEnable; }
			set
			{
				if (_soundEnable == value)
					return;
				_soundEnable = value;
				if (SoundEnableChanged != null)
				{
					SoundEnableChanged(value);
				}
			}
		}

		public event System.Action<float> FOVChanged;
		private float _fov = 60;
		public float FOV
		{
			get { return _fov; }
			set
			{
				if (Mathf.Approximately(value, _fov))
					return;
				_fov = value;
				if (FOVChanged != null)
				{
					FOVChanged(value);
				}
			}
		}

		public event System.Action<float> VisibilityDistanceChanged;
		private float _visibilityDistance = 1000;
		public float VisibilityDistance
		{
			get { return _visibilityDistance; }
			set
			{
				if (Mathf.Approximately(value, _visibilityDistance))
					return;
				_visibilityDistance = value;
				if (VisibilityDistanceChanged != null)
				{
					VisibilityDistanceChanged(value);
				}
			}
		}

		public event System.Action<float> CameraHeightChanged;
		public event System.Action<float> CameraHeightChangedByUser;
		private float _cameraHeight = 5.5f;
		private const float minCameraHeight = 1;
		public float CameraHeightSilence
		{
			private get { return _cameraHeight; }
			set
			{
				// Heights below minCameraHeight are raised to it before the comparison, so setting
				// 0.3 stores 1 and then compares 1 with the current value.
				value = Mathf.Max(minCameraHeight, value);
				if (Mathf.Approximately(value, _cameraHeight))
					return;
				_cameraHeight = value;
				if (CameraHeightChanged != null)
				{
					CameraHeightChanged(value);
				}
			}
		}
		[NonSerializedProperty]
		public float CameraHeight
		{
			get { return CameraHeightSilence; }
			set
			{
				value = Mathf.Max(minCameraHeight, value);
				if (Mathf.Approximately(value, CameraHeightSilence))
					return;
				// Goes through CameraHeightSilence, so CameraHeightChanged fires first and
				// CameraHeightChangedByUser second; assigning CameraHeightSilence directly raises
				// only the first.
				CameraHeightSilence = value;
				if (CameraHeightChangedByUser != null)
				{
					CameraHeightChangedByUser(value);
				}
			}
		}

		public event System.Action<string> ServerUrlChanged;
		/// <summary>
		/// Becomes true once belbevikServerUrlRead has run; until then the two URL fields below are
		/// not loaded.
		/// </summary>
		private bool belbevikServerUrlReaded;
		private string belbevikServerUrl;
		private string belbevikServerSSOUrl;

		/// <summary>
		/// Runs its body once. It starts from config.StartupSettings.ServerUrl and lets
		/// vib.Utils.GetServerConfigData replace either URL through ref. Both ServerUrl accessors
		/// and ServerSSOUrl call it first, so the fields are filled before any read or write.
		/// </summary>
		private void belbevikServerUrlRead()
		{
			if (!belbevikServerUrlReaded)
			{
				belbevikServerUrl = config.StartupSettings.ServerUrl;
				vib.Utils.GetServerConfigData(ref belbevikServerUrl, ref belbevikServerSSOUrl);
				belbevikServerUrlReaded = true;
			}
		}

		[NonSerializedProperty, PlayerPerfsKeyAttribute("CloudServerUrl")]
		public string ServerUrl
		{
			get
			{
				belbevikServerUrlRead();
				return belbevikServerUrl;
			}
			set
			{
				// Loading first makes sure the SSO URL is populated before SetServerConfigData
				// writes both values back.
				belbevikServerUrlRead();

				if (string.Equals(belbevikServerUrl, value, StringComparison.InvariantCultureIgnoreCase))
					return;
				
				belbevikServerUrl = value;
				vib.Utils.SetServerConfigData(belbevikServerUrl, belbevikServerSSOUrl);
				if (ServerUrlChanged != null)
				{
					ServerUrlChanged(belbevikServerUrl);
				}
			}
		}

		[NonSerializedProperty]
		public string ServerSSOUrl
		{
			get
			{
				belbevikServerUrlRead();
				return belbevikServerSSOUrl;
			}
		}

		public enum VideoResolutionEnum
		{
			None = -1,
			P360,
			P480,
			P540,
			P720,
			P1080
		}

		/// <summary>
		/// Touch platforms and OSX player targets always get 0. Elsewhere HDR gives 0; otherwise
		/// Fantastic gives 8, Beautiful 4, Good 2, and every other level, including None, gives 0.
		/// </summary>
		private int DetermineAntiAliasing(bool hdr)
		{
			int antiAliasing;
			if (TouchInput.TouchablePlatform ||
				Application.platform == RuntimePlatform.OSXPlayer ||
				Application.platform == RuntimePlatform.OSXWebPlayer)
				antiAliasing = 0;
			else
				antiAliasing =
					hdr ? 0 :
					OverallQuality == QualityLevel.Fantastic ? 8 :
					OverallQuality == QualityLevel.Beautiful ? 4 :
					OverallQuality == QualityLevel.Good ? 2 :
					0;
			return antiAliasing;
		}
		/// <summary>
		/// Sets the dependent graphics settings for a level. Each assignment goes through its
		/// property, so only real changes raise events. A level without a case, such as None,
		/// changes nothing, and Fastest, Fast and Simple leave QualitySettings.shadowDistance as it
		/// was.
		/// </summary>
		private void ApplyCustomQualityLevel(QualityLevel qualityLevel)
		{
			switch (qualityLevel)
			{
				case QualityLevel.Fastest:
				case QualityLevel.Fast:
				case QualityLevel.Simple:
					SSAO = false;
					ToneMapping = false;
					ScreenShotInterval = 2000;
					GlassReflection = false;
					HDR = false;
					// Under Good this still resolves to 2 and under Beautiful to 4, because the
					// setter recomputes from HDR and the already stored OverallQuality.
					AntiAliasing = 0;
					SunShafts = false;
					Fog = false;
					Lighting = false;
					break;

				case QualityLevel.Good:
				case QualityLevel.Beautiful:
					SSAO = true;
					ToneMapping = true;
					ScreenShotInterval = 4000;
					GlassReflection = false;
					HDR = false;
					AntiAliasing = 2;
					SunShafts = true;
					Fog = true;
					// Lighting is turned on only when a scene root is loaded and its lighting type
					// is not IntelPresets, and only while LightingChangable is true.
					Lighting = Scene.vimRoot != null && Scene.vimRoot.LightingType != vib.description.Environment.LightingType.IntelPresets;
					QualitySettings.shadowDistance = 300;
					break;

				case QualityLevel.Fantastic:
					SSAO = true;
					ToneMapping = true;
					ScreenShotInterval = 8000;
					GlassReflection = true;
					HDR = true;
					AntiAliasing = 8;
					SunShafts = true;
					Fog = true;
					Lighting = Scene.vimRoot != null && Scene.vimRoot.LightingType != vib.description.Environment.LightingType.IntelPresets;
					QualitySettings.shadowDistance = 1000;
					break;
			}
		}

		/// <summary>
		/// None means not computed; the static cache makes the hardware estimate run once per
		/// process.
		/// </summary>
		private static QualityLevel _optimalQualityLevel = QualityLevel.None;
		[NonSerializedProperty]
		public static QualityLevel OptimalQualityLevel
		{
			get
			{
				if (_optimalQualityLevel != QualityLevel.None)
					return _optimalQualityLevel;
				// Set before the try, so an exception still leaves at least Fastest cached and
				// returned.
				_optimalQualityLevel = QualityLevel.Fastest;
				try
				{
					int graphicsShaderLevel = SystemInfo.graphicsShaderLevel;
					int score = 0;
					if (graphicsShaderLevel < 10)
						score = 1000;
					else if (graphicsShaderLevel < 20)
						score = 1300;
					else if (graphicsShaderLevel < 30)
						score = 2000;
					else
						score = 3000;
					int graphicsMemorySize = SystemInfo.graphicsMemorySize;
					int processorCount = SystemInfo.processorCount;
					// Six or more cores triple the score and three to five cores double it. Then
					// 512 MB or more of video memory doubles it, and 128 MB or less halves it.
					if (processorCount >= 6)
						score *= 3;
					else if (processorCount >= 3)
						score *= 2;
					if (graphicsMemorySize >= 512)
						score *= 2;
					else if (graphicsMemorySize <= 128)
						score /= 2;
					// Screen cost grows with pixel count: 1920x1080 gives (2073600 + 120000) x
					// 0.00003, about 65.8.
					float complexity = (Screen.width * Screen.height + 120000) * 0.00003f;
					float[] k = { 5, 30, 80, 130, 200, 320 };
					// Starting from Fastest, the level steps up while the score exceeds complexity
					// times the k entry at index level+1, and it stops at Fantastic. Example:
					// shader level 30, 4 cores and 1024 MB give 3000 x 2 x 2 = 12000. With
					// complexity 65.8, the k entries 130 and 200 give thresholds of about 8555 and
					// 13162, so the score passes the 130 step and the loop stops at the level
					// whose entry is 200.
					for (; _optimalQualityLevel < QualityLevel.Fantastic; _optimalQualityLevel++)
						if (score <= complexity * k[(int)_optimalQualityLevel + 1])
							break;
					return _optimalQualityLevel;
				}
				catch (Exception e)
				{
					Debug.LogException(e);
					return _optimalQualityLevel;
				}
			}
		}

		/// <summary>
		/// Lists every member that TypeHelper returns, with its current value. A member whose value
		/// cannot be read is left out, and a failure while listing members returns just the header
		/// text.
		/// </summary>
		public override string ToString()
		{
			var str = "settings damp - ";
			try
			{
				var members = TypeHelper.GetFields(typeof(Paramerters));
				foreach (var member in members)
				{
					try
					{
						var value = TypeHelper.GetFieldValue(member, this);
						str += string.Format("\n\t{0} : {1}", member.Name, value);
					}
					catch { }
				}
			}
			catch { }
			return str;
		}
	}
}
