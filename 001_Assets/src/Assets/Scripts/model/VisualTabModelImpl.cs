/*
 * Edits a project's editor scene settings JSON. Load reads it into working fields and into a
 * second set of baseline fields (those ending in 0). Each setter recomputes IsChanged by comparing
 * the working fields with the baseline and raises OnModelWasChanged. ApplyChanges writes the
 * working values back into the JSON and launches the editor through an asynchronous process. A
 * repository notification reloads everything from storage.
 */
using System;
using vim;
using vib;
using vib.db;
using amazon.lib;
using threading;
using aux;
using UnityEngine;
using System.IO;
using LitJson;
using DorviLin;

namespace project.settings
{
	using Hash = vim.Hash;
	/// <summary>
	/// Only the most recently built instance stays subscribed to Prj4_ChangedEditorSettings;
	/// constructing another one unsubscribes the previous instance.
	/// </summary>
	public sealed class VisualTabModelImpl : IVisualTabModel
	{
		private Project	proj;
		private static VisualTabModelImpl	instance;

		public VisualTabModelImpl( Project proj)
		{
			this.proj = proj;
			if ( instance != null)
			{
				RevisionControl.Instance.Prj4_ChangedEditorSettings -= instance.dbChanged;
			}
			instance = this;
			
			RevisionControl.Instance.Prj4_ChangedEditorSettings += instance.dbChanged;
			// Loads without raising the change event; the caller subscribes afterwards and
			// refreshes itself.
			Load();
		}
		string _waterMarkPath;
		string _waterMarkPath0;
		bool requestWatermark	=	false;
		bool _isSketchModeActive;
		bool _isSketchModeActive0;
		int _sketchModeColor;
		int _sketchModeColor0;
		LineWidthEnum _linwWidth;
		LineWidthEnum _linwWidth0;
		bool _doesRetainBackground;
		bool _doesRetainBackground0;
		bool _areShadowsActive;
		bool _areShadowsActive0;
		
		public event Action OnModelWasChanged;
		
		private void EditorSceneSettingsLoaded()
		{
			JsonData json = proj.Prj4_EditorSceneSettingsJson();

			if ( json == null)
			{
				return;
			}
			
			JsonData settings;
			// The watermark path is read only when watermarkEnabled is true; otherwise it is
			// cleared. If the settings section is missing, the previous path is kept.
			if ( json.TryGetValue("settings", out settings))
			{
				bool watermarkEnabled;
				if ( settings.TryGetValue("watermarkEnabled", out watermarkEnabled) && watermarkEnabled)
				{
					settings.TryGetValue("watermarkPath", out _waterMarkPath);
				}
				else
				{
					_waterMarkPath = null;
				}
			}
			
			JsonData lm_settings;
			if ( json.TryGetValue("lm_settings", out lm_settings))
			{
				lm_settings.TryGetValue("bSketchMode", out _isSketchModeActive);
				string str;
				if ( lm_settings.TryGetValue("SketchColor", out str))
				{
					// The colour is parsed as hex after the leading '#' is removed. For example,
					// "#FF8000" gives 16744448. A parse failure leaves 0.
					str = str.Trim();
					if ( str[0] == '#')
					{
						str = str.Substring(1);
					}
					int.TryParse( str, System.Globalization.NumberStyles.HexNumber, null, out _sketchModeColor);
				}
				bool _isThick;
				lm_settings.TryGetValue("bSketchThickLine", out _isThick);
				// The boolean maps to Thick when true and Thing otherwise.
				_linwWidth = _isThick ? LineWidthEnum.Thick : LineWidthEnum.Thing;
				
				lm_settings.TryGetValue("bRetainBackground", out _doesRetainBackground);

				lm_settings.TryGetValue("isRealtimeShadows", out _areShadowsActive);
			}
			
			// The loaded values become the new baseline that SomethingChanges compares against.
			_waterMarkPath0 = _waterMarkPath;
			_isSketchModeActive0 = _isSketchModeActive;
			_sketchModeColor0 = _sketchModeColor;
			_linwWidth0 = _linwWidth;
			_doesRetainBackground0 = _doesRetainBackground;
			_areShadowsActive0 = _areShadowsActive;
		}
		
		void Load( bool fire = false)
		{
			var cnt = proj.GetContent( ContentType.editorSceneSettings);
			if ( cnt == null)
			{
				return;
			}
			// Local content is parsed at once, and the event is raised only if requested.
			// Otherwise the content is fetched first. The callback applies the result only if this
			// project is still the loaded one, and then always raises the event.
			if ( cnt.IsLocalExistByIndex())
			{
				EditorSceneSettingsLoaded();
				if ( fire)
				{
					FierOnModelWasChanged();
				}
			}
			else
			{
				RevisionControl.Prj4_RequestContentByIndex( cnt, 0,( ResultInfo resinfo, string path)=>{
					if ( resinfo.IsOk && proj == ProjectOpener.Instance.LoadedProject)
					{
						EditorSceneSettingsLoaded();
						FierOnModelWasChanged();
					}
				});
			}
		}

		private void dbChanged()
		{
			// IsChanged is cleared before reloading, so stored settings replace any unapplied
			// edits.
			if ( proj.IsOpened)
			{
				IsChanged = false;
				Load( fire:true);
			}
		}
		
		private bool WaterMarkFilesEquals()
		{											
			// Paths equal apart from case count as the same file. If either path is empty, they
			// differ. Otherwise the two files' hashes are compared, and a read failure counts as
			// different.
			if ( string.Compare( _waterMarkPath, _waterMarkPath0, true) == 0)
			{
				return true;
			}

			if ( string.IsNullOrEmpty( _waterMarkPath0) || string.IsNullOrEmpty( _waterMarkPath))
			{
				return false;
			
			}
			try{				
				ulong h1 = Hash.file( filePath: _waterMarkPath0);
				ulong h2 = Hash.file( filePath: _waterMarkPath);
				
				return h1 == h2;
			}
			catch{}
			
			return false;
		}
		
		/// <summary>
		/// Colour, line width and background retention count only while sketch mode is on. For
		/// example, with sketch mode off, a new colour alone leaves IsChanged false.
		/// </summary>
		private bool SomethingChanges
		{
			get {
				return
					!WaterMarkFilesEquals()
					
					|| ( _isSketchModeActive != _isSketchModeActive0)
					
					|| ( _isSketchModeActive && ( _sketchModeColor != _sketchModeColor0
						|| _linwWidth != _linwWidth0
						|| _doesRetainBackground != _doesRetainBackground0)
					    )
					|| ( _areShadowsActive != _areShadowsActive0)
					;
			}
		}
		
		public string WatermarkFilePath
		{
			get 
			{
				// A path is returned only when the file exists locally. Otherwise the watermark
				// content is requested, setters are blocked until the request answers, and null is
				// returned. The callback clears the path on failure and raises the change event so
				// listeners read the path again. Each read while the file is absent starts another
				// request.
				if ( string.IsNullOrEmpty( _waterMarkPath))
				{
					return null;
				}
				if (File.Exists(_waterMarkPath))
				{
					return _waterMarkPath;
				}
				var cnt = proj.GetContent( ContentType.watermarkPicture);
				if ( cnt != null)
				{
					requestWatermark = true;	
					RevisionControl.Prj4_RequestContentByIndex( cnt, 0,( ResultInfo resinfo, string path)=>{
						requestWatermark = false;
						if ( proj == ProjectOpener.Instance.LoadedProject)
						{
							if ( !resinfo.IsOk)
							{
								_waterMarkPath = null;
							}
							FierOnModelWasChanged();
						}
					});
				}			
				return null;
			}

			set 
			{
				if ( string.Compare( _waterMarkPath, value, true)== 0)
				{
					return;
				}
				// Edits are ignored while a watermark download is pending.
				if ( requestWatermark)
				{
					return;
				}
				
				_waterMarkPath = value;
				IsChanged = SomethingChanges;
				FierOnModelWasChanged();
			}
		}	

		public bool IsSketchModeActive
		{
			get { return _isSketchModeActive;}
			
			set 
			{ 
				if ( _isSketchModeActive == value )
				{
					return;
				}
				
				_isSketchModeActive = value;			
				IsChanged = SomethingChanges;
				FierOnModelWasChanged();
			}
		}		
		
		public int SketchModeColor{
			get {return _sketchModeColor;}set{ 
				if ( _sketchModeColor == value )
				{
					return;
				}								
				_sketchModeColor = value;
				IsChanged = SomethingChanges;
				FierOnModelWasChanged();
			}
		}
		
		public LineWidthEnum SketchModeLineWidth {
			get {return _linwWidth;} set{ 
				if ( _linwWidth == value)
				{
					return;
				}
				_linwWidth = value;
				IsChanged = SomethingChanges;
				FierOnModelWasChanged();
			}
		}
		
		public bool DoesRetainBackground{
			get {return _doesRetainBackground;}
			set{ 
				if ( _doesRetainBackground == value)
				{
					return;
				}							
				_doesRetainBackground = value;
				IsChanged = SomethingChanges;
				FierOnModelWasChanged();
			}
		}

		public bool AreShadowsActive
		{
			get { return _areShadowsActive;}
			set
			{
				if ( _areShadowsActive == value)
				{
					return;
				}
				_areShadowsActive = value;
				IsChanged = SomethingChanges;
				FierOnModelWasChanged();
			}
		}

		private void FierOnModelWasChanged()
		{
			if ( OnModelWasChanged != null)
			{
				OnModelWasChanged();
			}
		}

		bool _isChanged;
		public bool IsChanged
		{
			get {
				return _isChanged;
			}
			private set {
				if ( _isChanged == value)
				{
					return;
				}
				_isChanged = value;
			}
		}
		
		public vibAsyncProcess ApplyChanges()
		{
			// Returns null when nothing differs from the baseline.
			if ( !IsChanged)
			{
				return null;
			}			
			try
			{
				// The existing JSON and its sections are reused, so keys not managed here are
				// kept.
				JsonData json = proj.Prj4_EditorSceneSettingsJson();
				if ( json == null)
				{
					json = new JsonData();
				}
				JsonData settings;
				if ( !json.TryGetValue("settings", out settings))
				{
					settings = new JsonData();
				}
				settings["watermarkEnabled"] = !string.IsNullOrEmpty( _waterMarkPath);
				settings["watermarkPath"] = _waterMarkPath;
				json["settings"] = settings;
				
				JsonData lm_settings;
				if ( !json.TryGetValue("lm_settings", out lm_settings))
				{
					lm_settings = new JsonData();
				}
				lm_settings["bSketchMode"] = _isSketchModeActive;
				// The colour is written as '#' plus at least six uppercase hex digits. For
				// example, 255 becomes "#0000FF".
				string c = "#" + _sketchModeColor.ToString("X06");
				lm_settings["SketchColor"] = c;
				lm_settings["bSketchThickLine"] = ( _linwWidth == LineWidthEnum.Thick);
				lm_settings["bRetainBackground"] = _doesRetainBackground;
				lm_settings["isRealtimeShadows"] = _areShadowsActive;
				json["lm_settings"] = lm_settings;			
				
				// The flag is cleared before the settings are stored and the editor is launched.
				// The returned process is finished by the editor through the Finish and Process
				// callbacks.
				IsChanged = false;
				proj.Prj4_UpdateEditorSceneSettingsJson( json);
				vibAsyncProcess asyncProcess = null;
				asyncProcess = new vibAsyncProcess();
				ViewerMaster.instance.LaunchEditorForApplyChanges( asyncProcess.Finish, asyncProcess.Process);
				return asyncProcess;
			}
			catch (Exception ex)
			{
				// Any failure is logged and reported as a null process, the same result as an
				// apply with nothing changed.
				Debug.LogException( ex);
				return null;
			}
		}
		
		public void Revert()
		{
			// Reloads without raising an event; the event is raised once below. When the content
			// is not stored locally, the baseline is restored later by the fetch callback.
			Load();
			IsChanged = false;			
			FierOnModelWasChanged();
		}
	}
}
