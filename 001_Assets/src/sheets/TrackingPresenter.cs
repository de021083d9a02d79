using System.IO;
using UnityEngine;

// The video track player: the track it plays or records (Model), the time between two recorded frames, and the
// track's sound, decoded into the player's AudioSource.
[RequireComponent(typeof(AudioSource))]
public partial class TrackingPresenter : MonoBehaviour
{
	// seconds between two frames of a recorded track (and of an exported movie)
	public double framerate = 0.04;

	readonly OGGMaker ogg = new OGGMaker();

	public TrackingModel Model { get; set; }

	public static TrackingPresenter Instance
	{
		get { return aux.Singleton<TrackingPresenter>.Instance; }
	}

	void Awake()
	{
		if (GetComponent<AudioSource>() == null)
			gameObject.AddComponent<AudioSource>();
	}

	// gives the player the sound of the loaded track, ready to play from its start
	public void ConnectSound()
	{
		var audio = GetComponent<AudioSource>();
		if (Model == null || string.IsNullOrEmpty(Model.SoundFilePath) || !File.Exists(Model.SoundFilePath))
		{
			audio.Stop();
			audio.clip = null;
			return;
		}
		if (ogg.DecodeAudio(Model.SoundFilePath, this))
		{
			audio.Pause();
			audio.time = 0f;
		}
	}
}
