/*
 * Plays short clips through the AudioSource on the same GameObject, looking that component up
 * again on every call. When it is missing, each member does nothing, and Play only logs a warning.
 * The two serialized clips back the screenshot and new-message shortcuts.
 */
using UnityEngine;

public partial class AudioPlayer : MonoBehaviour {

    [SerializeField]
    private AudioClip audioTakeScreenshot;

    [SerializeField]
    private AudioClip audioNewMessage;

    public AudioClip Clip {
        get {
            return GetComponent<AudioSource>() ? GetComponent<AudioSource>().clip : null;
        }
        set {
            // Assigning the clip that is already set is skipped.
            if (!GetComponent<AudioSource>() || (GetComponent<AudioSource>().clip == value)) { 
                return;
            }
            GetComponent<AudioSource>().clip = value;
        }
    }


    public void Play(AudioClip clip) {
        if (clip != null && GetComponent<AudioSource>()) {
            Clip = clip;
            GetComponent<AudioSource>().Play();
        } else {
            Debug.LogWarning("something is wrong with the sound or player");
        }
    }

    public void Stop() {
        if (!GetComponent<AudioSource>()) {
            return;
        }
        GetComponent<AudioSource>().Stop();
        // Clearing the clip makes Clip read null until the next Play.
        GetComponent<AudioSource>().clip = null;
    }

    public void Pause() {
        if (!GetComponent<AudioSource>()) {
            return;
        }
        GetComponent<AudioSource>().Pause();
    }

    public void PlayScreenShot() {
        this.Play(audioTakeScreenshot);
    }

    public void PlayNewMessage() {
        this.Play(audioNewMessage);
    }
}
