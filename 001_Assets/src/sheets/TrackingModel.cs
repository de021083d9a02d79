using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using UnityEngine;

// A recorded camera track (video tour): its frames, its sound and its preview, as the player and the exporter use it.
public interface TrackingModel : IDisposable
{
	vib.Project.Track ProjectPresentTrack { get; }
	MemoryStream Preview { get; }
	Texture2D PreviewAsTexture { get; }
	bool isLoaded { get; }
	string Name { get; set; }
	string SoundFileName { get; set; }
	string SoundFilePath { get; }
	double Timer { get; }
	int FramesCount { get; }

	IEnumerator MakePreview(Action<bool> success);
	IEnumerator GetFullSizePreview(Action<Texture2D> handler);
	string GetFramesAsJSON(string SoundForPlay);
	void SetFrames(vib.Project.Track presentTrack);
	void SetFramesAcync(vib.Project.Track presentTrack, System.Action onFinish);
	int GetFrameNumber(double time);
	Frame GetFrame(int frameNumber);
	Frame GetFrame(double time);
	List<Frame> GetFrames();
	Frame CalculateFrame(double time);
	void AddFrame(double dt);
}
