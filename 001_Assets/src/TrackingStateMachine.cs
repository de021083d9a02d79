/*
 * A state machine for tracking playback and recording in the State pattern. TrackingFSM keeps one
 * instance of each state, starts in Stopped, and hands each event to the current State. A state
 * handles an event by calling TrackingFSM's On callbacks, which forward to the presenter, and then
 * switching state, so the presenter is notified before the switch happens. An event the current
 * state does not override throws TrackingFSMError.
 */
using System;

using vib.aux;

/// <summary>
/// Default callbacks do nothing, so subclasses override only the ones they need.
/// </summary>
public abstract class TrackingActions {
	public virtual void OnPlay() { }
	public virtual void OnStop() { }
	public virtual void OnPause() { }
	public virtual void OnRewind(float rewindTo) { }
	public virtual void OnRecord() { }
	public virtual void OnLeavingRecord() { }


}

public class TrackingFSM:TrackingActions {
	private State itsState;
	private Stopped itsStoppedState;
	private Paused itsPausedState;
	private Playing itsPlayingState;
	private Recording itsRecordingState;
	private TrackingPresenter presenter;

	public TrackingFSM (TrackingPresenter presenter) {
		itsStoppedState = new Stopped();
		itsPausedState = new Paused();
		itsPlayingState = new Playing();
		itsRecordingState = new Recording();
		itsState = itsStoppedState;
		this.presenter = presenter;
	}

	private static string itsVersion = "0.1";


	public string GetVersion() {
		return itsVersion;
	}

	public string GetCurrentStateName() {
		return itsState.StateName();
	}

	public State GetCurrentState() {
		return itsState;
	}

	public State GetItsStoppedState() {
		return itsStoppedState;
	}
	public State GetItsPausedState() {
		return itsPausedState;
	}
	public State GetItsPlayingState() {
		return itsPlayingState;
	}
	public State GetItsRecordingState() {
		return itsRecordingState;
	}
	/// <summary>
	/// Accepts any state without checking it; the State subclasses decide which transitions are
	/// allowed.
	/// </summary>
	public void SetState(State value) {
		itsState = value;
	}

	public void Record() {
		itsState.Record(this);
	}
	public void Pause() {
		itsState.Pause(this);
	}
	public void Rewind(float rewindTo) {
		itsState.Rewind(this, rewindTo);
	}
	public void Stop() {
		itsState.Stop(this);
	}
	public void  Play() {
		itsState.Play(this);
	}

	public override void OnPlay() { presenter.OnPlay(); }
	public override void OnStop() { presenter.OnStop(); }
	public override void OnPause() { presenter.OnPause(); }
	public override void OnRewind(float rewindTo) { presenter.OnRewind(rewindTo); }
	public override void OnRecord() { presenter.OnRecord(); }
	public override void OnLeavingRecord() { presenter.OnLeavingRecord(); }
}

/// <summary>
/// Every event throws unless a subclass overrides it, which makes any transition not listed below
/// illegal.
/// </summary>
public abstract class State {

	public virtual void Record(TrackingFSM name) {
		throw new TrackingFSMError("Record", name.GetCurrentState());
	}
	public virtual void Pause(TrackingFSM name)	{
		throw new TrackingFSMError("Pause", name.GetCurrentState());
	}
	public virtual void Rewind(TrackingFSM name, float rewindTo) {
		throw new TrackingFSMError("Rewind", name.GetCurrentState());
	}
	public virtual void Stop(TrackingFSM name) {
		throw new TrackingFSMError("Stop", name.GetCurrentState());
	}
	public virtual void Play(TrackingFSM name) {
		throw new TrackingFSMError("Play", name.GetCurrentState());
	}
	public abstract string StateName();
}

/// <summary>
/// Record leads to Recording and Play to Playing. Rewind and Stop notify the presenter but stay in
/// Stopped, while Pause throws.
/// </summary>
public class Stopped:State {
    public override string StateName() {
		return "Stopped";
	}

	public override void Record(TrackingFSM name) {
		name.OnRecord();
		name.SetState(name.GetItsRecordingState());
  	}
	public override void Play(TrackingFSM name) {
		name.OnPlay();
		name.SetState(name.GetItsPlayingState());
  	}
	public override void Rewind(TrackingFSM name, float rewindTo) {
		name.OnRewind(rewindTo);
	}
	public override void Stop(TrackingFSM name) {
		name.OnStop();
	}
}


/// <summary>
/// Play resumes, Stop leads to Stopped and Rewind stays in Paused; Record and Pause throw.
/// </summary>
public class Paused:State {
	public override string StateName() {
		return "Paused";
	}
	public override void Stop(TrackingFSM name) {
		name.OnStop();
		name.SetState(name.GetItsStoppedState());
	}
 	public override void Play(TrackingFSM name) {
		name.OnPlay();
		name.SetState(name.GetItsPlayingState());
  	}
	public override void Rewind(TrackingFSM name, float rewindTo) {
		name.OnRewind(rewindTo);
	}
}

public class Playing:State {
    public override string StateName() {
		return "Playing";
	}
	/// <summary>
	/// Pauses first, so playback ends up in Paused and the presenter sees OnPause before OnRewind.
	/// </summary>
	public override void Rewind(TrackingFSM name, float rewindTo) {
		Pause(name);
		name.OnRewind(rewindTo);
	}

	public override void Pause(TrackingFSM name) {
		name.OnPause();
		name.SetState(name.GetItsPausedState());
	}
	public override void Stop(TrackingFSM name) {
		name.OnStop();
		name.SetState(name.GetItsStoppedState());
	}
}

/// <summary>
/// Only Stop and Record are defined, and a second Record acts as Stop; Play, Pause and Rewind
/// throw.
/// </summary>
public class Recording:State {
    public override string StateName() {
		return "Recording";
	}
 
	public override void Stop(TrackingFSM name) {
		// OnLeavingRecord runs before OnStop, so the presenter can finish recording before the
		// stop handling.
		name.OnLeavingRecord();
		name.OnStop();
		name.SetState(name.GetItsStoppedState());
	}
	public override void Record(TrackingFSM name) {
		Stop(name);
	}
}


public class TrackingFSMError:ApplicationException {
	/// <summary>
	/// The message reads, for example, "Undefined transition from state: Paused with event:
	/// Record."
	/// </summary>
	public TrackingFSMError(string theEvent, State state) : base(String.Format(message, state.StateName(), theEvent)) {
	}

	private static string message = "Undefined transition from state: {0} with event: {1}.";
}
