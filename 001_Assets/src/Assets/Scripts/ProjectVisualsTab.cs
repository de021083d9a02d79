/*
 * Binds the project visual settings controls to an IVisualTabModel. Each control event writes
 * directly into the model, and the model's change event redraws every control from the model
 * through Refresh. A fresh model is built when the tab is about to appear, or when a project loads
 * while the tab is visible; it is dropped when the project unloads. The apply button records usage
 * statistics and then pushes the model's changes. Leaving the tab unsubscribes from the model and
 * reverts unapplied edits. Screen interactivity follows whether a model exists.
 */
using project.settings;
using UnityEngine;
using aux;
using vim;
using Color = UnityEngine.Color;
using ui5;
using threading;
using UnityEngine.UI;
using vib;
using DorviLin;

public class ProjectVisualsTab : TabScreen
{	
	[SerializeField]	RadioGroup5	isSketchModeActiveElement;
	[SerializeField]	CanvasGroup	sketchModeBlocker;
	[SerializeField]	RadioGroup5	sketchModeLineTypelement;
	[SerializeField]	Button	selectSketchModeColorButton;
	[SerializeField]	Graphic	sketchModeColorElement;
	[SerializeField]	ButtonToggle5	retainBackgroundElement;
	[SerializeField]	RadioGroup5	areShadowsActiveElement;
	[SerializeField]	PictureThumbnail	watermarkController;
	[SerializeField]	Text	messageText;
	[SerializeField]	Button	applyChangesBtton;

	private		IVisualTabModel	_model;

	public ProjectVisualsTab() : base() {}

	protected override void Awake()
	{
		base.Awake();
	
		// This handler is attached once and never removed. A loaded project gets a new model, but
		// only while the tab is visible; an unloaded project clears the model.
		ProjectOpener.Instance.LoadedProjectChanged +=
			delegate( Project project)
				{
					if ( project != null)
					{
						Initialize();
					}
					else
					{
						Model = null;
					}
					
					Refresh();
				};
		
		isSketchModeActiveElement.OnItemClicked +=
			delegate( RadioGroupItem5 item)
				{
					// The flag is true only for an off-to-on switch, where item 0 means on. For
					// example, with the model off, clicking item 0 sets it to true. Any later
					// click overwrites it, so clicking item 1 afterwards sets it back to false.
					bool iSketchActive = !Model.IsSketchModeActive;
					Model.IsSketchModeActive = item.Id == 0;
					WasUseSketchModeActivated = iSketchActive && Model.IsSketchModeActive;
				};

		// line type
		
		sketchModeLineTypelement.OnItemClicked +=
			delegate( RadioGroupItem5  item)
			{
				// Radio item ids are cast directly to LineWidthEnum values.
				Model.SketchModeLineWidth =( LineWidthEnum) item.Id;
			};

		selectSketchModeColorButton.onClick.AddListener( HandlerOnSelectSketchModeColor);

		retainBackgroundElement.clickCallback +=
			delegate(){Model.DoesRetainBackground = !Model.DoesRetainBackground;};

		areShadowsActiveElement.OnItemClicked +=
			delegate( RadioGroupItem5 item)
				{
					Model.AreShadowsActive = ( item.Id == 0);
				};

		watermarkController.OnThumbnailFilePathWasChanged +=
			delegate( string path)
				{
					string prevPath = Model.WatermarkFilePath;
					Model.WatermarkFilePath = path;
					// The flag is true only when a different, non-empty path is chosen; clearing
					// the path or choosing the same one resets it to false.
					WasWatermakAdded = ! ( prevPath == path) && !string.IsNullOrEmpty( path);
				};

		applyChangesBtton.onClick.AddListener( HandlerOnApplyChangesClick);
		watermarkController.Initialize();
	}

	
	private void HandlerOnSelectSketchModeColor()
	{
		try
		{
			// The picker reports an ABGR colour, which is converted to ARGB before it is stored. A
			// cancelled pick leaves the model unchanged.
			System.Action<bool, int> onCompleteColorPaletteAction = delegate( bool approved, int color)
				{
					if (!approved)
					{
						return;
					}					
					Model.SketchModeColor = UnityHelpers.abgr2argb(color);
				};

			NativeDialogs.OpenColorPicker( onCompleteColorPaletteAction);
		}
		catch ( System.Exception ex)
		{
			// Failures while opening the native picker are only logged.
			Debug.LogException( ex);
		} 
	}

	private bool WasUseSketchModeActivated { get; set; }
	private bool WasWatermakAdded { get; set; }
	
	/// <summary>
	/// Statistics are recorded before the apply, and each flag is cleared so an activation is
	/// counted once. A null process takes the plain warning path; otherwise the base class tracks
	/// the asynchronous apply.
	/// </summary>
	private void HandlerOnApplyChangesClick()
	{
		if ( Model == null)
		{
			return;
		}
		if ( WasUseSketchModeActivated)
		{
			Statistics.AddStat( StatActionType.USED_SKETCH_MODE);
			WasUseSketchModeActivated = false;
		}
				
		if ( WasWatermakAdded)
		{
			Statistics.AddStat( StatActionType.ADD_WATERMARK_IN_PROJECT_EDIT);
			WasWatermakAdded = false;
		}

		vibAsyncProcess asyncProcess = Model.ApplyChanges();
		
		if ( asyncProcess == null)
		{
			Trace.Warning( aux.UserText.ChangesApplied);
		}
		else
		{
			ApplyChangesProcess( asyncProcess);
		}
	}
	
	/// <summary>
	/// Refresh does nothing while the tab is hidden; ViewDidAppear calls it again. A null model
	/// shows defaults: sketch off (item 1), LineWidthEnum.Thing, a fixed colour, no retained
	/// background, shadows off and no watermark.
	/// </summary>
	protected override void Refresh()
	{
		if ( !IsVisible)
		{
			return;
		}

		Screen.IsInteractable = Model != null;

		isSketchModeActiveElement.SelectedItemId = ( Model != null && Model.IsSketchModeActive) ? ( int) 0 : ( int) 1;
		sketchModeBlocker.interactable = Model != null && Model.IsSketchModeActive;
		sketchModeLineTypelement.SelectedItemId = Model == null ? ( int) LineWidthEnum.Thing : ( int) Model.SketchModeLineWidth;

		int color = Model == null ? -392556545 : Model.SketchModeColor;
		Color unitycolor = (Color) UnityHelpers.argb2color(color);
		// Alpha is forced to 1, so the swatch is always opaque whatever the stored colour.
		unitycolor.a = 1;
		sketchModeColorElement.color = unitycolor;

		retainBackgroundElement.SetState( Model != null && Model.DoesRetainBackground); 
		areShadowsActiveElement.SelectedItemId = (( Model != null && Model.AreShadowsActive) ? ( int) 0 : ( int) 1);

		string waterMarkPath = Model == null ? string.Empty : Model.WatermarkFilePath;
		
		// The thumbnail path is reassigned only when it differs; otherwise the thumbnail is just
		// refreshed.
		if ( watermarkController.ThumbnailFilePath == waterMarkPath)
		{
			watermarkController.Refresh();
		}
		else
		{
			watermarkController.ThumbnailFilePath = waterMarkPath;
		}		

		applyChangesBtton.interactable = Model != null && Model.IsChanged;
	}

	/// <summary>
	/// Initialize would make the screen interactive through the Model setter, but interactivity is
	/// switched off again here. The Refresh in ViewDidAppear sets it from the model.
	/// </summary>
	public override void ViewWillAppear()
	{
		base.ViewWillAppear();

		messageText.text = string.Empty;
		
		Initialize();

		Screen.IsInteractable = false;
	}
	
	public override void ViewDidAppear()
	{
		base.ViewDidAppear();
		
		Refresh();
	}
	
	/// <summary>
	/// Unsubscribing stops a hidden tab from redrawing, but the model is kept so that
	/// ViewDidDisappear can revert it.
	/// </summary>
	public override void ViewWillDisappear()
	{
		base.ViewWillDisappear();
		
		if ( Model != null)
		{
			UnSubscribe( Model);
		}		
	}
	
	public override void ViewDidDisappear()
	{
		base.ViewDidDisappear();
		
		if ( Model != null)
		{
			Model.Revert();
		}
		// Pending statistics flags are dropped together with the reverted edits.
		WasWatermakAdded = false;
		WasUseSketchModeActivated = false;
	}
	
	protected override void ReceiveWarning( string message, string title)
	{
		messageText.text = message;
	}	
	
	protected override void ReceiveError( string message, string title)
	{
		messageText.text = message;
	}

	private void ClearTrace()
	{
		messageText.text = string.Empty;
	}

	/// <summary>
	/// Assigning the same instance is ignored. Otherwise handlers move from the old model to the
	/// new one. Removing handlers that were already removed on disappear has no effect for C#
	/// events.
	/// </summary>
	private IVisualTabModel Model
	{
		get
		{ 
			return _model;
		}
		
		set
		{
			if ( _model == value)
			{
				return;
			}
		
			if ( _model != null)
			{
				UnSubscribe( _model);
			}
		
			_model = value;
		
			if ( _model != null)
			{
				Subscribe( _model);
			}

			Screen.IsInteractable = _model != null;			
		}
	}

	private void Subscribe( IVisualTabModel model)
	{
		model.OnModelWasChanged += Refresh;
		// Any model change also clears the warning or error text shown in messageText.
		model.OnModelWasChanged += ClearTrace;
	}

	private void UnSubscribe( IVisualTabModel model)
	{
		model.OnModelWasChanged -= Refresh;
		model.OnModelWasChanged -= ClearTrace;
	}
	
	/// <summary>
	/// Every call builds a new VisualTabModelImpl from the currently loaded project, so the
	/// previous model is released through the Model setter.
	/// </summary>
	private void Initialize()
	{
		if ( !IsVisible)
		{
			return;
		}

		Model = new VisualTabModelImpl( ProjectOpener.Instance.LoadedProject);
	}
}
