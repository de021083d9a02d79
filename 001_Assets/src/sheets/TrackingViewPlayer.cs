using System;

// The screen a video track plays in, as the player (TrackingPresenter) drives it: the user's play, pause, stop and
// rewind reach the player through its events; the player shows the time played and left, and tells it the end.
public interface TrackingViewPlayer
{
	event Action OnClose;
	event Action OnPlay;
	event Action OnStop;
	event Action OnPause;
	event Action<float> OnRewind;

	bool Play { get; set; }
	double PlaybackTime { get; set; }
	double RemainTime { get; set; }
	void OnPlayFinished();
}
