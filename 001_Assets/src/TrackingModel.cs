/*
 * Records and replays a camera path as a list of timed frames. AddFrame samples the 3D camera's
 * pose; GetFramesAsJSON turns the list into a TrakingFile JSON string. SetFrames and
 * SetFramesAcync rebuild the list from a project track's tracking content, copy the track's sound
 * into the cache folder, and then ask TrackingPresenter to connect the sound. GetFrame and
 * CalculateFrame answer lookups by time. EmptyTrackingModelImplementation answers the same
 * interface with empty results, while Frame is the runtime record and FrameJson its serialized
 * form.
 */
using System;
using System.Collections;
using System.Text;
using System.IO;
using System.Collections.Generic;

using UnityEngine;

using vib;
using aux;



using Vector3 = UnityEngine.Vector3;

public class TrackingModelImplementation : IDisposable, TrackingModel
{
	/// <summary>
	/// Lookups scan this list in order and assume timers never decrease.
	/// </summary>
	System.Collections.Generic.List<Frame> frames = new System.Collections.Generic.List<Frame>();

	/// <summary>
	/// ModifyExtension accepts either extension and appends the second when neither is present.
	/// </summary>
	const string soundFileExtension = ".mp2";
	const string soundFileExtension2 = ".aac";

	vib.Project.Track projectPresentTrack;
	string _soundFileName;
	MemoryStream preview;
	Texture2D firstFramePreview;

	#region Constructors and Dispose

	/// <summary>
	/// The track path must be non-empty, because its last element becomes Name.
	/// </summary>
	public TrackingModelImplementation (vib.Project.Track projectPresentTrack) {
		this.projectPresentTrack = projectPresentTrack;
		Name = projectPresentTrack.path[projectPresentTrack.path.Count - 1];
		isLoaded = false;
	}

	public TrackingModelImplementation()
    {
        // Builds the name as day.month.year followed by hour.minute.second.
        string currentDateTime = string.Format("{0:dd.MM.yyyy} {0:HH.mm.ss}", DateTime.Now);
        Name = string.Format("Video {0}", currentDateTime);
		isLoaded = false;
	}

    public bool isLoaded { get; private set; }
	
	#endregion

	#region PUBLIC INTERFACE PROPERTY AND METHODS

	

    public vib.Project.Track ProjectPresentTrack {
		get { return projectPresentTrack; }
	}

    public MemoryStream Preview
    {
		get { return preview; }
	}

    public Texture2D PreviewAsTexture
    {
		get { return firstFramePreview; }
	}

    /// <summary>
    /// Returns the last frame's timer, or 0 when there are no frames.
    /// </summary>
    public double Timer
    {
		get {
			double ret = 0;
			if (frames.Count > 0) {
				ret = frames[frames.Count-1].timer;
			}
			return ret;
		}
	}

    public string Name { get; set; }

	/// <summary>
	/// The setter normalizes the extension ("track" becomes "track.aac"); if an exception occurs it
	/// is logged and the stored name stays unchanged.
	/// </summary>
	public string SoundFileName
	{
        get { return _soundFileName; }
		set
		{
			DebugConsole.Log("Set soundFileName: {0}", value);
			try {
                value = ModifyExtension(value);

				if( _soundFileName == value ) return;
				
				_soundFileName = value;
            } catch (Exception e) {
				DebugConsole.LogError("{0}", e);
			}
		}

	}

	public string SoundFilePath
	{
		get
		{
            // Returns an empty string when there is no sound name; otherwise the file sits under
            // Platform's CachePath.
            return string.IsNullOrEmpty(SoundFileName) ? "" : Path.Combine(Singleton<Platform>.Instance.CachePath, SoundFileName);
		}
	}

    public int FramesCount { get { return frames == null ? 0 : frames.Count; } }

    /// <summary>
    /// Needs firstFramePreview from the screenshot callback that the first AddFrame starts. It
    /// waits for the end of the frame, encodes the texture as JPG into a new stream, and destroys
    /// the texture.
    /// </summary>
    public IEnumerator MakePreview(Action<bool> success)
    {
		if (preview != null)
			preview.Close();

        yield return new WaitForEndOfFrame();

		var bytes = firstFramePreview.EncodeToJPG();
		aux.UnityHelpers.Destroy(firstFramePreview);
		preview = new MemoryStream(bytes);
		
		if (success != null)
			success(true);
    }
    #endregion
	
	/// <summary>
	/// Returns null when there are no frames. The sound entry keeps only the file name of
	/// SoundForPlay, with its extension normalized.
	/// </summary>
	public string GetFramesAsJSON(string SoundForPlay)
	{
		string result = string.Empty;
		
		if (frames.Count == 0)
		{
			return null;
		}
		
		List<FrameJson> cameraStream = new List<FrameJson>();
		
		foreach (Frame f in frames)
		{
			FrameJson frameJson = new FrameJson();
			frameJson.timer = f.timer;
			frameJson.camX = f.CamPos.x;
			frameJson.camY = f.CamPos.y;
			frameJson.camZ = f.CamPos.z;
			
			frameJson.upX = f.Up.x;
			frameJson.upY = f.Up.y;
			frameJson.upZ = f.Up.z;
			
			frameJson.forwardX = f.Forward.x;
			frameJson.forwardY = f.Forward.y;
			frameJson.forwardZ = f.Forward.z;
			
			frameJson.fov = f.FOV;
			
			cameraStream.Add(frameJson);
		}
		
		TrakingFile tf = new TrakingFile();
		tf.cameraStream = cameraStream;
		tf.soundFile = ModifyExtension(Path.GetFileName(SoundForPlay));
		result = vib.ThirdParty.Json.LitJson.JsonMapper.ToJson(tf);

		return result;
	}
	
	/// <summary>
	/// Field names act as the JSON keys for both writing and reading, so renaming them breaks
	/// existing tracking files.
	/// </summary>
	class TrakingFile
	{
		public List<FrameJson> cameraStream;
		public string soundFile;
	}
	
	/// <summary>
	/// Reads the whole TrackingInfo stream, decodes it as UTF-8 and parses the frames. If the
	/// stream is null it returns early and isLoaded stays false.
	/// </summary>
	public void SetFrames(vib.Project.Track presentTrack)
	{
		try {
			this.projectPresentTrack = presentTrack;
			Name = projectPresentTrack.path[projectPresentTrack.path.Count - 1];
			using(var file = presentTrack.Body.GetStream(Project.ContentSubtype.TrackingInfo)) {
				if(file == null)
					return;
		        
				byte[] myByte = new byte[file.Length];
		        int read = 0;
		        // Read may return fewer bytes than requested; a zero result ends the loop early.
		        while (read < myByte.Length) {
		            int n = file.Read(myByte, read, myByte.Length - read);
		            if (n <= 0)
		                break;
		            read += n;
		        }
				
			    char[] chars = new char[Encoding.UTF8.GetCharCount(myByte, 0, myByte.Length)];
			    Encoding.UTF8.GetChars(myByte, 0, myByte.Length, chars, 0);
			    string str = new string(chars);
			    
				if (str != null)
					SetFrames(str);
				// Runs through UnityDispatcher. The sound file is copied before ConnectSound, so
				// the file exists when the presenter looks for it.
				UnityDispatcher.BeginInvoke(delegate {
					isLoaded = true;
					SerializeSound (presentTrack);
					Singleton<TrackingPresenter>.Instance.ConnectSound();
				});
			}
        }
        catch (Exception e)
        {
			DebugConsole.LogError("Exception while SetFrames directly from project: {0}", e);
        }
    }
	
	/// <summary>
	/// Chains two content requests: the JSON callback parses the frames and then requests the sound
	/// file. The sound callback runs whatever result it reports, which is only logged, and then
	/// copies the sound, connects it, marks the model loaded and calls onFinish. Failures in the
	/// JSON step also call onFinish.
	/// </summary>
	public void SetFramesAcync(vib.Project.Track presentTrack, System.Action onFinish) {
        try {

			Action<amazon.lib.ResultInfo, string> onSoundLoaded =
				delegate(amazon.lib.ResultInfo result, string path) {
					Debug.LogWarning(string.Format("Sound loaded {0} state {1}", path, result));
					SerializeSound (presentTrack);
					Singleton<TrackingPresenter>.Instance.ConnectSound();
					isLoaded = true;
					onFinish();
				};

			Action<amazon.lib.ResultInfo, string> onJsonLoaded =
				delegate(amazon.lib.ResultInfo result, string path) {
					try {
						byte[] myByte = System.IO.File.ReadAllBytes(path);
                        string str = Encoding.UTF8.GetString(myByte);

						if (str != null)
							SetFrames(str);

						amazon.lib.RevisionControl.Prj4_RequestContent (presentTrack.Body, Project.ContentSubtype.TrackingSoundFile, onSoundLoaded, null, -1, 1);
					}
					catch (Exception e) {
						Debug.LogException(e);
						onFinish();
					}
				};
			amazon.lib.RevisionControl.Prj4_RequestContent (presentTrack.Body, Project.ContentSubtype.TrackingInfo, onJsonLoaded, null, -1, 1);
        }
        catch (Exception e)
        {
			DebugConsole.LogError("Exception while SetFrames directly from project: {0}", e);
			onFinish();
        }
    }

	/// <summary>
	/// Copies the track's sound content to SoundFilePath in 64 KB chunks, overwriting any existing
	/// file. It is skipped when there is no sound name.
	/// </summary>
	void SerializeSound(vib.Project.Track presentTrack) {
		if (string.IsNullOrEmpty(SoundFileName))
			return;
		
		try {
			using(var file = presentTrack.Body.GetStream(Project.ContentSubtype.TrackingSoundFile)) {
				DebugConsole.Log("Serialize Sound to path: " + SoundFilePath);
				using(var output = File.Create(SoundFilePath)) {
					ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(file, output, new byte[1024*64]);
				}
			}
		} catch (Exception e) {
			DebugConsole.LogError("Serialize sound: {0}", e);
        }
    }


	/// <summary>
	/// Needs at least two frames. It returns null for times before the first frame, at or after the
	/// last frame's timer, or between frames that share a timer.
	/// </summary>
	public Frame CalculateFrame(double time)
	{
        Frame frameResult = null;

		for (int i = 0; i < frames.Count - 1; i++)
		{
			Frame f1 = frames[i];
			Frame f2 = frames[i+1];
			
			if (time == f1.timer)
			{
				return f1;
			}
			
			// Example: f1 at 1.0 and f2 at 2.0 with time 1.25 give t = 0.25, so camera x values 0
			// and 4 blend to 1. Up and forward are blended componentwise without normalizing, and
			// FOV is the plain average.
			if (time > f1.timer && time < f2.timer)
			{
				//interpolation
				double t = (time - f1.timer) / (f2.timer - f1.timer);
				float tf = (float)t;
				Vector3 p = VectorsInterpolation(f1.CamPos, f2.CamPos, tf);	
				Vector3 up = VectorsInterpolation(f1.Up, f2.Up, tf);	
				Vector3 forward = VectorsInterpolation(f1.Forward, f2.Forward, tf);	
				
				return new Frame(time, p, up, forward, (f1.FOV + f2.FOV)/2);
			}
		}

		return frameResult;
	}

	/// <summary>
	/// A factor of 0 returns v1 and a factor of 1 returns v2.
	/// </summary>
	public Vector3 VectorsInterpolation(Vector3 v1, Vector3 v2, float factor) {
		return new Vector3(v1.x + (v2.x - v1.x) * factor, v1.y + (v2.y - v1.y) * factor, v1.z + (v2.z - v1.z) * factor);
	}

	/// <summary>
	/// Returns the index of the last frame whose timer is at most time, or -1 when the list is
	/// empty. Times before the first frame give 0 and times past the end give the last index.
	/// Example: timers 0, 0.5 and 1.0 with time 0.7 return 1.
	/// </summary>
	public int GetFrameNumber(double time)
	{
		if (frames == null || frames.Count == 0)
			return -1;
		
		for (int i = 0; i < frames.Count; i++)
		{
			Frame frame = frames[i];
			if (frame.timer > time)
			{
				// framenumber = i-1
				return Math.Max(i - 1, 0);
			}		
		}
		
		return frames.Count - 1;
	}
	
	/// <summary>
	/// Returns null for out-of-range indexes, including the -1 from GetFrameNumber.
	/// </summary>
	public Frame GetFrame(int frameNumber)
	{
        Frame ret = null;
        if (frameNumber >= 0 && frameNumber < frames.Count) {
			ret = frames[frameNumber];
        }
		return ret;
	}
	
	public Frame GetFrame(double time)
	{
		int frameNumber = GetFrameNumber(time);
		return GetFrame(frameNumber);
	}
	
	/// <summary>
	/// Returns the live list, so the caller's changes alter this model.
	/// </summary>
	public List<Frame> GetFrames()
	{
		return frames;
    }
	
    /// <summary>
    /// Does nothing without Camera3d. The first frame always gets timer 0 and starts the preview
    /// screenshot. Later frames store dt as is rather than adding it to the previous timer, so dt
    /// must already be that frame's time on the recording timeline.
    /// </summary>
    public void AddFrame(double dt)
    {
		if (UnityHelpers.Camera3d == null)
			return;
		
		double timer = 0;
        if (frames.Count == 0)
        {
			Singleton<ScreenshotMaker>.Instance.ReadPixelsAsync(delegate(Texture2D texture) {
				firstFramePreview = texture;
            });
        }

        if (frames.Count > 0)
        {
			timer = dt;
        }

        Vector3 p_ = UnityHelpers.Camera3d.transform.position;
		Vector3 up = UnityHelpers.Camera3d.transform.up;
		Vector3 forward = UnityHelpers.Camera3d.transform.forward;

        frames.Add(new Frame(timer, p_, up, forward, UnityHelpers.Camera3d.fieldOfView));
    }

    /// <summary>
    /// Deletes only the cached sound copy; errors are logged.
    /// </summary>
    public void Dispose()
    {
        try
        {
            if (File.Exists(SoundFilePath))
                File.Delete(SoundFilePath);

        }
        catch (Exception e)
        {
			DebugConsole.LogError("{0}", e);
        }
    }

    /// <summary>
    /// A null list leaves both the frames and the sound name untouched. Otherwise it replaces every
    /// frame, narrowing the doubles to float.
    /// </summary>
    private void SetFrames(List<FrameJson> frameJsons, string soundFile)
    {
        if (frameJsons == null) return;
        frames.Clear();
        foreach (FrameJson json in frameJsons)
        {
            Frame frame = new Frame(json.timer,
                                    new Vector3((float)json.camX, (float)json.camY, (float)json.camZ),
                                    new Vector3((float)json.upX, (float)json.upY, (float)json.upZ),
                                    new Vector3((float)json.forwardX, (float)json.forwardY, (float)json.forwardZ),
                                    (float)json.fov);
            frames.Add(frame);
        }
        SoundFileName = soundFile;
    }

    /// <summary>
    /// Empty input returns at once; parse errors are logged and leave the frames as they were.
    /// Path.GetFileName drops any directory in the stored sound path.
    /// </summary>
    void SetFrames(string trakingFileSource)
    {
		if (trakingFileSource == string.Empty || trakingFileSource.Length == 0)
			return;
        try
        {
			TrakingFile tf = vib.ThirdParty.Json.LitJson.JsonMapper.ToObject<TrakingFile>(trakingFileSource);
			List<FrameJson> steam = tf.cameraStream;
			string fileName = Path.GetFileName(tf.soundFile);
			SetFrames(steam, fileName);
        }
        catch (Exception e)
        {
			DebugConsole.Log("Exception in Tracking: JsonToFrame: {0}", e);
        }
    }

	/// <summary>
	/// Examples: "a" becomes "a.aac", "a.mp2" stays as it is, and a bare ".aac" becomes empty. Null
	/// or empty input is returned unchanged.
	/// </summary>
	string ModifyExtension(string value) {
        if (!string.IsNullOrEmpty(value) && !value.EndsWith(soundFileExtension) && !value.EndsWith(soundFileExtension2)) {
            value += soundFileExtension2;
        }
        else {
            if( value == soundFileExtension || value == soundFileExtension2) {
                value = string.Empty;
            }
        }
        return value;
	}

	/// <summary>
	/// Moves the camera to the first frame's pose and leaves it there, and the handler receives the
	/// screenshot later. With no frames, or on an exception, the handler gets a 2x2 placeholder
	/// texture instead.
	/// </summary>
	public IEnumerator GetFullSizePreview(Action<Texture2D> handler) {
		if( handler == null) {
			yield break;
		}

		Texture2D result = new Texture2D(2,2);

		if (frames.Count == 0) {
			handler(result);
			yield break;
		}

		try {
			Frame firstFrame = frames[0];
            UnityHelpers.SetCameraTransformation(firstFrame.CamPos, firstFrame.Forward, firstFrame.Up);

			UnityEngine.Object.Destroy(result);

			Singleton<ScreenshotMaker>.Instance.ReadPixelsAsync(handler);
		}
		catch (Exception ex) {
			DebugConsole.LogError("{0}", ex);
            handler(result);
        }
	}
}

/// <summary>
/// Null-object version of the model: every query returns null, 0, -1 or an empty value.
/// GetFramesAsJSON returns an empty string here, where the real model returns null when it has no
/// frames.
/// </summary>
public class EmptyTrackingModelImplementation : IDisposable, TrackingModel
{
	public EmptyTrackingModelImplementation()
    {
    }

	public vib.Project.Track ProjectPresentTrack {
		get { return null; }
	}

    public MemoryStream Preview
    {
		get { return null; }
	}

	public Texture2D PreviewAsTexture
	{
		get { return null; }
	}

    public IEnumerator GetFullSizePreview(Action<Texture2D> handler) {
        yield break;
	}

	/// <summary>
	/// Never assigned, so it stays false.
	/// </summary>
	public bool isLoaded { get; private set; }

	public string Name { get; set; }

	public string SoundFileName { get; set; }

	public string SoundFilePath { get; set; }

    public IEnumerator MakePreview(Action<bool> success)
    {
        yield return null;
    }

    public double Timer
    {
		get { return 0; }
    }

    public int FramesCount { get { return 0; }}

	public string GetFramesAsJSON(string SoundForPlay)
	{
		return string.Empty;
	}

	public void SetFrames(vib.Project.Track presentTrack) {
    }

	public void SetFramesAcync(vib.Project.Track presentTrack, System.Action onFinish) { }

	public int GetFrameNumber(double time)
	{
		return -1;
	}

	public Frame GetFrame(int frameNumber)
	{
		Frame ret = null;
		return ret;
	}

	public Frame GetFrame(double time)
	{
		Frame ret = null;
		return ret;
	}

	public List<Frame> GetFrames()
	{
		List<Frame> ret = null;
		return ret;
	}

	public Frame CalculateFrame(double time)
	{
		Frame frameResult = null;
		return frameResult;
	}

	public void AddFrame(double framerate) { }

	public void Dispose() { }

}

/// <summary>
/// A camera pose at one point on the timeline. The FOV default of -1 is always replaced by the
/// constructor.
/// </summary>
public class Frame {
	public double timer;
	public Vector3 CamPos;
	public Vector3 Up;
	public Vector3 Forward;
	public float FOV = -1;
	
	public Frame(double t, Vector3 p, Vector3 up, Vector3 forward, float fov) {
		this.timer = t;
		this.CamPos = p;
		this.Up = up;
		this.Forward = forward;
		FOV = fov;
	}
}

/// <summary>
/// Serialized form of Frame with doubles throughout; the field names are the JSON keys.
/// </summary>
public class FrameJson
{
    public double timer;
	public double camX;
	public double camY;
	public double camZ;
	
	public double upX;
	public double upY;
	public double upZ;
	
	public double forwardX;
	public double forwardY;
	public double forwardZ;

	public double fov;
}
