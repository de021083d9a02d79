using UnityEngine;

// The player's half of TrackingPresenter: the screen a track plays in drives the track's state machine (TrackingFSM)
// through its events; playing moves the camera along the track's frames, with its sound, and shows the time on the
// screen; recording takes a frame of the camera every step.
public partial class TrackingPresenter
{
	TrackingFSM fsm;
	TrackingViewPlayer player;
	double time;
	bool playing, recording;

	TrackingFSM Fsm
	{
		get { return fsm ?? (fsm = new TrackingFSM(this)); }
	}

	public bool IsRecording { get { return recording; } }

	public void ConnectPlayer(TrackingViewPlayer view)
	{
		if (player == view)
			return;
		DisconnectPlayer();
		player = view;
		player.OnPlay += Fsm.Play;
		player.OnPause += Fsm.Pause;
		player.OnStop += Fsm.Stop;
		player.OnClose += Fsm.Stop;
		player.OnRewind += Fsm.Rewind;
	}

	public void DisconnectPlayer()
	{
		if (player == null)
			return;
		Fsm.Stop();
		player.OnPlay -= Fsm.Play;
		player.OnPause -= Fsm.Pause;
		player.OnStop -= Fsm.Stop;
		player.OnClose -= Fsm.Stop;
		player.OnRewind -= Fsm.Rewind;
		player = null;
	}

	/// <summary>Starts recording a new track from the camera (the state machine leaves it with Stop).</summary>
	public void Record()
	{
		Fsm.Record();
	}

	/// <summary>Stops playing or recording.</summary>
	public void Stop()
	{
		Fsm.Stop();
	}

	public void OnPlay()
	{
		if (Model == null)
			return;
		if (time >= Model.Timer)
			time = 0;
		playing = true;
		var audio = GetComponent<AudioSource>();
		if (audio != null && audio.clip != null)
		{
			audio.time = (float)time;
			audio.Play();
		}
	}

	public void OnPause()
	{
		playing = false;
		var audio = GetComponent<AudioSource>();
		if (audio != null)
			audio.Pause();
	}

	public void OnStop()
	{
		playing = false;
		time = 0;
		var audio = GetComponent<AudioSource>();
		if (audio != null)
			audio.Stop();
	}

	public void OnRewind(float rewindTo)
	{
		time = Model == null ? 0 : Mathf.Clamp(rewindTo, 0f, (float)Model.Timer);
		ShowFrame();
	}

	public void OnRecord()
	{
		Model = new TrackingModelImplementation();
		time = 0;
		recording = true;
		Model.AddFrame(0);
	}

	public void OnLeavingRecord()
	{
		recording = false;
	}

	void ShowFrame()
	{
		var frame = Model == null ? null : Model.CalculateFrame(time);
		if (frame != null)
		{
			if (frame.FOV > 0 && AdvancedCamera.Instance.controlledCamera != null)
				AdvancedCamera.Instance.controlledCamera.fieldOfView = frame.FOV;
			aux.UnityHelpers.SetCameraTransformation(frame.CamPos, frame.Forward, frame.Up);
		}
		if (player != null)
		{
			player.PlaybackTime = time;
			player.RemainTime = Model == null ? 0 : Mathf.Max(0f, (float)(Model.Timer - time));
		}
	}

	void Update()
	{
		if (recording && Model != null)
		{
			time += framerate;
			Model.AddFrame(time);
		}
		if (!playing || Model == null)
			return;
		time = System.Math.Min(Model.Timer, time + Time.deltaTime);
		ShowFrame();
		if (time >= Model.Timer)
		{
			Fsm.Stop();
			if (player != null)
			{
				player.Play = false;
				player.OnPlayFinished();
			}
		}
	}
}
