/*
 * Exports tracking models to AVI files. Each model is replayed frame by frame, the 3D camera is
 * rendered into an off-screen texture, and the pixels go to AVIMaker. Tracks wait on a stack, so
 * the most recently added is exported first. LateUpdate pops one whenever no export runs and calls
 * Stop once the stack empties after an export. State runs IDLE, Start, Exporting, Waiting, and
 * back to IDLE, and the three events report the start, per-frame progress and the final export and
 * error counts.
 */
using System;
using UnityEngine;
using System.Collections;
using System.IO;

using System.Collections.Generic;
using settings;
using aux;

public partial class VideoTrackExporter : MonoBehaviour 
{
    /// <summary>
    /// The camera aspect forced during export; every resolution below is 16:9, e.g. 1280/720 ≈
    /// 1.778.
    /// </summary>
    private const float aviAspect = 16.0f / 9.0f;

    public enum State
    {
        IDLE,
        Exporting,      //when the movie is being exported to the file
        Start,
        Waiting         //wait new movie to export
    }

    public State state;  

    /// <summary>
    /// The empty default handlers let the events be raised without null checks.
    /// </summary>
    public event Action OnStartExportMovie = () => { };
    public event Action<bool,int,int> OnEndExportMovie = (a,b,c) => { };
    public event Action<TrackingModel,float> OnExportProgressChange = (a,b) => { };

    private bool exporting = false;
    private bool needExport = false; //true when need to export the movie (if false the movie is stopped)
    private int exportCount;
    private int errorCount;

    private TrackToExport currentExportingTrack;

    class TrackToExport
    {
        public string PathExport { get; private set; }
        public TrackingModel Model { get; private set; }
        
        public TrackToExport(string path, TrackingModel model)
        {
            this.PathExport = path;
            this.Model = model;
        }
    }
    /// <summary>
    /// A stack, not a queue: the last track added is the first exported.
    /// </summary>
    readonly Stack<TrackToExport> tracksExport = new Stack<TrackToExport>();


    private int aviWidth = 320;
    private int aviHeight = 240;

    /// <summary>
    /// Step in model time between rendered frames, replaced in Awake by the presenter's value; e.g.
    /// 0.04 gives 25 frames per unit of model.Timer.
    /// </summary>
    private double framerate = 0.04;

	private AVIMaker aviMaker = null;

    private void Awake()
    {
        state = State.IDLE;
        SettingsService.Instance.CurrentSettings.VideoResulutionChanged += this.ChangeResolution;
        // Called once so the size matches the stored setting before any change event.
        this.ChangeResolution(SettingsService.Instance.CurrentSettings.VideoResolution);

        framerate = TrackingPresenter.Instance.framerate;
    }

    /// <summary>
    /// Called every frame to start queued exports
    /// </summary>
    private void LateUpdate()
    {
        if (state == State.IDLE) return; //no states to run, no export
        
        // In Start or Waiting with tracks queued, the next export begins; Exporting blocks until
        // Export sets Waiting.
        if (state != State.Exporting && tracksExport.Count > 0)
        {
            StartCoroutine(Export(tracksExport.Pop()));
        }
        else if (tracksExport.Count == 0 && state == State.Waiting)
        {
            // Only Waiting ends a run, so StartExport with an empty stack leaves the exporter in
            // Start until a track is added.
            Stop();
        }
    }

    /// <summary>
    /// Adds a track to be exported later
    /// </summary>
    /// <param name="exportPath">file path to save the avi file</param>
    /// <param name="model">Movie that will be exported</param>
    public void AddMovie2Export(string exportPath, TrackingModel model) {
        DebugConsole.Log("added to export: " + model.Name + " State " + state);
        tracksExport.Push(new TrackToExport(exportPath, model));
        // Only the first track of a run starts it; later tracks just wait on the stack.
        if (state == State.IDLE) OnStart();
    }

    /// <summary>
    /// Start exporting the queued movies into files.
    /// The export itself runs from the LateUpdate function
    /// </summary>
    public void StartExport()
    {
        OnStart();
    }

    private void OnStart() {
        // A repeat call while in Start neither resets the counts nor raises OnStartExportMovie
        // again; from Exporting or Waiting it does both.
        if (this.state == State.Start) return;
        DebugConsole.Log("Start Exporting");
        this.state = State.Start;
        this.exportCount = 0;
        this.errorCount = 0;

        OnStartExportMovie();
    }

    public void StopExport()
    {
        Stop();
    }

    private void Stop() {
        DebugConsole.Log("Stop Exporting");
        this.state = State.IDLE;
        // The end event is raised before the encoder is released, with the counts gathered so far.
        bool hasErrors = errorCount > 0;
        OnEndExportMovie(hasErrors, exportCount, errorCount);
        if (aviMaker != null) {
            aviMaker.CloseAvi();
            aviMaker = null;
        }
        if (UnityHelpers.Camera3d != null) {
            UnityHelpers.Camera3d.ResetAspect();
        }
        if (SceneBuilder2.Instance != null) {
            SceneBuilder2.Instance.IsAviMode = false;
        }

        // A track that is still in progress has its partly written file deleted.
        if (currentExportingTrack != null) {
            if (File.Exists(currentExportingTrack.PathExport)) {
                File.Delete(currentExportingTrack.PathExport);
            }
            currentExportingTrack = null;
        }
    }

    private IEnumerator Export(TrackToExport trackToExport) {
        this.currentExportingTrack = trackToExport;
        this.state = State.Exporting;
        //save and initialize record movie and sound in separate avi
        TurnOffSound(trackToExport.Model);
        this.aviMaker = null;
        bool aviInited = false;
        try {
            string exportingPath = trackToExport.PathExport;
            var model = trackToExport.Model;
            // The bit rate is width*height*8, e.g. 1280x720 gives 7,372,800.
            this.aviMaker = new AVIMaker(aviWidth, aviHeight, aviWidth * aviHeight * 8, exportingPath, model.SoundFilePath);
            aviInited = this.aviMaker.Init();
        } catch (Exception e) {
            DebugConsole.LogError("Avi was not able to create: " + e);
        }
        //if init is done and avi is not inited -> cancel export
        if (this.aviMaker != null && !aviInited) {
            this.aviMaker.CloseAvi();
            this.aviMaker = null;
            this.state = State.Waiting;
            this.errorCount ++;
            this.currentExportingTrack = null;
            yield break;
        }

        //init done let's put movie
        if (SceneBuilder2.Instance != null) SceneBuilder2.Instance.IsAviMode = true;
        // The camera keeps this aspect until ExportTask or Stop resets it.
        if (UnityHelpers.Camera3d != null) UnityHelpers.Camera3d.aspect = aviAspect;

        // Waits for the whole frame loop before closing the file and counting the export.
        yield return StartCoroutine(ExportTask(trackToExport.Model));


        if (this.aviMaker != null) {
            this.aviMaker.CloseAvi();
            this.aviMaker = null;
        }
        this.exportCount ++;

        this.state = State.Waiting;
        this.currentExportingTrack = null;
    }

    /// <summary>
    /// make screenshots in cycle, 
    /// </summary>
    private IEnumerator ExportTask(TrackingModel model) {

        // wait for rendering after scene switching
        yield return new WaitForEndOfFrame();

        // One more frame is waited if the scene's AVI frame is not ready; it is not checked again.
        if (SceneBuilder2.Instance != null && !SceneBuilder2.Instance.IsAviModeFrameReady) {
            yield return new WaitForEndOfFrame();
        }

        if (UnityHelpers.Camera3d == null) {
            yield return new WaitForEndOfFrame();
        }


        bool errorInExporing = false;
        double timer = 0;
        // Steps from 0 to model.Timer inclusive in framerate steps, one rendered frame per Unity
        // frame; e.g. Timer 2 with step 0.04 gives about 51 frames.
        while (timer <= model.Timer) {
            if (this.aviMaker == null) {
                break;
            }
            try {
                Frame playingFrame = model.CalculateFrame(timer);
                // A null frame writes nothing, so the video can hold fewer frames than time steps.
                if (playingFrame != null) {
                    if (playingFrame.FOV > 0 && 
                        AdvancedCamera.Instance.controlledCamera != null) {
                        AdvancedCamera.Instance.controlledCamera.fieldOfView = playingFrame.FOV;
                    }
                    UnityHelpers.SetCameraTransformation(playingFrame.CamPos, playingFrame.Forward, playingFrame.Up);
                    // The flag stays set after any failed frame, and later frames are still
                    // encoded.
                    errorInExporing |= !AddAviFrame();

                }
            } catch (Exception e) {
                DebugConsole.LogError("Error while exporting video: {0}", e);
                errorInExporing = true;
            }

            // Progress is timer/Timer, e.g. 1.0/2.0 gives 0.5.
            OnExportProgressChange(model, (float)(timer / model.Timer));
            // Yielding once per exported frame ties export speed to the rendering rate rather than
            // to model time.
            yield return null;


            timer += framerate;
        }
        // A track adds at most one to errorCount, however many frames failed.
        if (errorInExporing) {
            errorCount++;
        }
        if (UnityHelpers.Camera3d != null) {
            UnityHelpers.Camera3d.ResetAspect();
        }
        if (SceneBuilder2.Instance != null) {
            SceneBuilder2.Instance.IsAviMode = false;
        }
    }

    private bool AddAviFrame()
    {
        RenderTexture render = RenderTexture.GetTemporary(aviWidth, aviHeight);
        if (UnityHelpers.Camera3d == null) return false;
        if (aviMaker == null) return false;
        RenderTexture previousActive = RenderTexture.active;
        // ReadPixels reads from RenderTexture.active, so both it and the camera target point at
        // the temporary texture, and both are restored afterwards.
        RenderTexture.active = render;
        RenderTexture previousTarget = UnityHelpers.Camera3d.targetTexture;
        UnityHelpers.Camera3d.targetTexture = render;
        UnityHelpers.Camera3d.Render();
        Texture2D image = new Texture2D(aviWidth, aviHeight, TextureFormat.RGB24, false);
        image.ReadPixels(new Rect(0, 0, aviWidth, aviHeight), 0, 0);
        image.Apply();
        UnityHelpers.Camera3d.targetTexture = previousTarget;
        RenderTexture.active = previousActive;
        RenderTexture.ReleaseTemporary(render);

        var avidata = EncodeColor(image.GetPixels(), aviWidth, aviHeight);
        // A new texture is made for every frame, so each is destroyed straight away.
        DestroyImmediate(image);
        bool encoded = aviMaker.AddFrame(avidata);

        if (!encoded) {
            DebugConsole.LogError("Unable to add a frame into the AVI file");
        }
        return encoded;
    }

    /// <summary>
    /// Writes rows in reverse index order and each pixel as B, G, R bytes, matching the
    /// 3-byte-per-pixel buffer in AVIMaker; e.g. with width 2 and height 2, the first bytes come
    /// from colors[2].
    /// </summary>
    private byte[] EncodeColor(Color[] colors, int width, int height) {
        byte[] avidata = new byte[width * height * 3];
        int pos = 0;

        //pixel starts from left upper corner, for avi file we need to set pixels from left down
        for (int yy = height - 1; yy >= 0; yy--) {
            for (int xx = 0; xx < width; xx++) {
                Color iter = colors[yy * width + xx];
                // The cast truncates, e.g. 0.5 gives 127.
                avidata[pos] = (byte)(255f * iter.b);
                avidata[pos + 1] = (byte)(255f * iter.g);
                avidata[pos + 2] = (byte)(255f * iter.r);
                pos += 3;
            }
        }
        return avidata;
    }

    private void TurnOffSound(TrackingModel model) {
        // Stops any clip on this object's AudioSource and rewinds it to 0.
        if (GetComponent<AudioSource>() != null) {
            if (GetComponent<AudioSource>().isPlaying) {
                GetComponent<AudioSource>().Stop();
            }
            GetComponent<AudioSource>().time = 0;
        }
	}

    private void ChangeResolution(settings.Paramerters.VideoResolutionEnum value) {
        DebugConsole.Log("VideoTrackExporter - change resolution: {0}", value);
        // Each case keeps a 16:9 size; any other value falls back to 640x360.
        switch (value) {
            case settings.Paramerters.VideoResolutionEnum.P480:
                this.aviHeight = 480;
                this.aviWidth = 854;
            break;
            case settings.Paramerters.VideoResolutionEnum.P540:
                this.aviHeight = 540;
                this.aviWidth = 960;
            break;
            case settings.Paramerters.VideoResolutionEnum.P720:
                this.aviHeight = 720;
                this.aviWidth = 1280;
            break;
            case settings.Paramerters.VideoResolutionEnum.P1080:
                this.aviHeight = 1080;
                this.aviWidth = 1920;
            break;
            default:
                this.aviHeight = 360;
                this.aviWidth = 640;
                break;
        }
    }
}
