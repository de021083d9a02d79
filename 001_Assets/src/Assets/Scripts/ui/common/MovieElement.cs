/*
 * Provides a clickable area that downloads a movie from a URL, plays, pauses and stops it with its
 * audio sent through the shared AudioPlayer, and draws either the movie or a preview image. Play
 * is the single entry point. With no movie it starts a two-stage load: a cached download that
 * yields a local path, then a WWW load of that path whose result is assigned to Movie and played.
 * A progress element and a big play button share the area, and their setters keep them from
 * showing together. A checker coroutine polls every frame while the movie is playing or paused and
 * restores the idle state when it ends on its own.
 */
using System;
using System.Collections;
using UnityEngine;

namespace ui.common
{
    using aux;

    [RequireComponent(typeof(AudioSource))]
    public sealed class MovieElement : Area
    {
        public event Action OnMoviewChanged;
        public event Action OnStopped;
        public event Action OnPaused;
        [SerializeField]
        private Element progress;
        [SerializeField]
        private Area bigPlayPauseButton;
        [SerializeField]
        private string _movieUrl;
        [SerializeField]
        private string _previewUrl;
        [NonSerialized]
        private MovieTexture _movie;

        [SerializeField]
        private Texture Preview;

        public Action OnPlayed;
        
        private Coroutine checkerCoroutine;
        private bool _isPaused;

        [SerializeField]
        private bool autoStart;

        public string MovieUrl
        {
            get
            {
                return _movieUrl;
            }

            set
            {
                if (_movieUrl == value)
                {
                    return;
                }

                _movieUrl = value;
                // A new URL on a visible element stops playback and drops the loaded movie, so the
                // next Play downloads the new address.
                if (Visible)
                {
                    RefreshMovie();
                }
            }
        }

        public string PreviewUrl
        {
            get
            {
                return _previewUrl;
            }

            set
            {
                if (_previewUrl == value) 
                {
                    return;
                }

                _previewUrl = value;
                // Only a visible element requests the new preview at once; otherwise it is fetched
                // by a later Refresh.
                if (Visible)
                {
                    RefreshPreview();
                }
            }
        }

        public MovieTexture Movie
        {
            get
            {
                return _movie;
            }

            private set
            {
                // The guard matters with autoStart: the change handler calls Play, so assigning
                // null again after a failed download would otherwise start another download
                // straight away.
                if (_movie == value)
                {
                    return;
                }

                if (_movie != null)
                {
                    // Releases the previous movie's clip from the shared player before the
                    // reference is replaced.
                    AudioPlayer.Instance.Clip = null;
                }

                _movie = value;
                // With autoStart, MovieChangedHandler is subscribed here, so assigning a movie
                // starts playback and assigning null starts a download of MovieUrl.
                if (OnMoviewChanged != null)
                {
                    OnMoviewChanged();
                }
            }
        }

        #region Texture Management

        private Texture ActiveTexture
        {
            get
            {
                // Shows the movie while it is playing or paused. Otherwise it shows the preview,
                // except while the progress element is visible, when nothing is drawn behind it.
                return IsPlaying || IsPaused ? Movie : !IsProgressVisible ? Preview : null;
            }
        }

        #endregion // Texture Management

        #region Controls

        /// <summary>
        /// Works as a toggle. With no movie it downloads; a playing ready movie is paused; a
        /// stopped or paused ready movie starts. A movie that is not ready to play is left alone.
        /// </summary>
        public void Play()
        {
            if (Movie == null)
            {
                Download(MovieUrl);
            }
            else if(Movie.isReadyToPlay) {
                if (Movie.isPlaying)
                {
                    Pause();
                }
                else
                {
                    // A paused movie resumes where it was, while a stopped or finished one is
                    // first rewound by Stop so it restarts from the beginning.
                    if (!IsPaused)
                    {
                        Movie.Stop();
                    }

                    Movie.Play();
                    // A movie without an audio track silences whatever the shared player was
                    // playing.
                    if (Movie.audioClip != null)
                    {
                        AudioPlayer.Instance.Play(Movie.audioClip);
                    }
                    else
                    {
                        AudioPlayer.Instance.Stop();
                    }

                    IsBigPlayButtonVisible = false;
                    IsPaused = false;
    
                    // Only one checker runs at a time. The field is cleared when the checker ends,
                    // so a later Play can start another.
                    if(checkerCoroutine == null)
                    {
                        checkerCoroutine = StartCoroutine(CheckMovieEnd());
                    }

                    if (OnPlayed != null)
                    {
                        OnPlayed();
                    }
                }
            }
        }

        private void ResetCheckerCoroutine()
        {
            checkerCoroutine = null;
        }

        /// <summary>
        /// Ends at once, without raising OnStopped, if the movie is not playing on the first step.
        /// Otherwise it waits one end-of-frame at a time until the movie is neither playing nor
        /// paused, meaning it finished by itself. It then shows the big play button and raises
        /// OnStopped.
        /// </summary>
        private IEnumerator CheckMovieEnd()
        {
            // The ActionDisposer built from ResetCheckerCoroutine is disposed when this block is
            // left. Stop clears the field itself after StopCoroutine rather than relying on this
            // block.
            using (new ActionDisposer(ResetCheckerCoroutine))
            {
                if (Movie == null || !Movie.isPlaying)
                {
                    yield break;
                }

                var pause = new WaitForEndOfFrame();
                while (IsPaused || IsPlaying)
                {
                    yield return pause;
                }
            }

            IsBigPlayButtonVisible = true;
            IsPaused = false;
            if (OnStopped != null)
            {
                OnStopped();
            }
        }

        /// <summary>
        /// Cancels a pending cached download and an active WWW load first, so a Stop during loading
        /// keeps the movie from being assigned. Playback state is touched only when a movie is
        /// playing or paused.
        /// </summary>
        public void Stop()
        {
            if (asyncDownloader != null)
            {
                ResetAsncDownloader();
                IsProgressVisible = false;
            }

            if (loadCoroutine != null)
            {
                StopCoroutine(loadCoroutine);
                loadCoroutine = null;
            }

            if (Movie == null || (!IsPlaying && !IsPaused))
            {
                return;
            }

            Movie.Stop();
            AudioPlayer.Instance.Stop();
      
            IsBigPlayButtonVisible = true;
            // The checker is stopped explicitly so that its natural-end path does not raise
            // OnStopped a second time on the next frame.
            if(checkerCoroutine != null)
            {
                StopCoroutine(checkerCoroutine);
                ResetCheckerCoroutine();
            }
            
            IsPaused = false;
            if (OnStopped != null)
            {
                OnStopped();
            }
        }

        public bool IsPaused
        {
            get
            {
                // True only for a loaded, non-playing movie that Pause flagged; a playing or
                // missing movie never counts as paused.
                return Movie != null && !Movie.isPlaying && _isPaused;
            }

            private set
            {
                if (_isPaused == value)
                {
                    return;
                }

                // The equality check above compares the requested value, so a request for true on
                // a playing or missing movie is stored as false.
                if (Movie == null || Movie.isPlaying)
                {
                    value = false;
                }

                _isPaused = value;
            }
        }

        public void Pause()
        {
            if (Movie == null)
            {
                return;
            }

            // The movie is paused before IsPaused is set, because the setter forces false while
            // the movie is still playing.
            Movie.Pause();
            AudioPlayer.Instance.Pause();
            IsPaused = true;
          
            if(OnPaused != null)
            {
                OnPaused();
            }
        }

        public bool IsPlaying
        {
            get
            {
                if (Movie == null)
                {
                    return false;
                }

                return Movie.isPlaying;
            }
        }

        #endregion // Controls

        #region Framework

        protected override void Start()
        {
            base.Start();

            // The handler is hooked on every instance but acts only when autoStart is set.
            OnMoviewChanged += MovieChangedHandler;

            // With autoStart, enabling the element plays and disabling it stops. A click always
            // goes through Play and so toggles play and pause.
            if (autoStart)
            {
                enableCallback +=e => Play();
                disableCallback +=e => Stop();
            }

            clickCallback += Play;
        }

        private void MovieChangedHandler()
        {
            if (autoStart)
            {
                Play();
            }
        }

        #endregion // Framework

        #region Movie Downloading

        /// <summary>
        /// Cancels any earlier load stage, then asks for a cached local copy of url; an empty url
        /// only cancels. Progress goes to UodateProgress and the outcome goes to
        /// RequestCachedDowloadUrlAnswer.
        /// </summary>
        private void Download(string url)
        {
            if (loadCoroutine != null)
            {
                StopCoroutine(loadCoroutine);
                IsProgressVisible = false;
            }

            if (asyncDownloader != null)
            {
                ResetAsncDownloader();
                IsProgressVisible = false;
            }

            if (string.IsNullOrEmpty(url))
            {
                return;
            }

            IsProgressVisible = true;

            asyncDownloader = new vib.ProgressAsync(UodateProgress, true);
            amazon.lib.Web.RequestCachedDowloadUrl(url,
                RequestCachedDowloadUrlAnswer, true, asyncDownloader);
        }

        private void UodateProgress(vib.ProgressAsyncInterface value)
        {
            // Example: value.Get() of 0.456 gives 45, and the title reads "45%".
            var percent = Mathf.FloorToInt(value.Get() * 100);
          
            progress.Title = string.Format("{0:##}%", percent);
        }

        private vib.ProgressAsyncInterface asyncDownloader;
        private Coroutine loadCoroutine;

        private void RequestCachedDowloadUrlAnswer(amazon.lib.Result result, string path)
        {
            // The request has finished, so the handle is dropped first to keep a later Stop or
            // Download from cancelling it.
            asyncDownloader = null;

            // A Cancel result is silent. Any other failure, or an Ok result with an empty path, is
            // logged and reported through Trace.Error.
            if (result != amazon.lib.Result.Ok || string.IsNullOrEmpty(path))
            {
                IsProgressVisible = false;
                ResetMovie();
                if (result != amazon.lib.Result.Cancel)
                {
                    Debug.LogError("Error while downloading: " + 
                                   MovieUrl + 
                                   ", result: " + 
                                   result);
                    Trace.Error(
                        string.Format(
                            UserText.CantDownloadVideo, 
                            MovieUrl));
                }
            }
            else
            {
                Debug.Log("async download of '" + MovieUrl + 
                          "' completed to: " +
                          path);

                // If the element was hidden during the download, the file is not loaded. Movie
                // stays null, so the next Play downloads again.
                if (!Visible)
                {
                    IsProgressVisible = false;
                    return;
                }

                loadCoroutine = StartCoroutine(LoadAsync(path));
            }
        }

        #endregion // Movie Downloading

        #region Texture Loading

        private void ResetMovie()
        {
            Movie = null;
        }

        private void ResetAsncDownloader()
        {
            if (asyncDownloader != null)
            {
                asyncDownloader.CancelRequest();
            }

            asyncDownloader = null;
        }

        private void ResetLoadCoroutine()
        {
            loadCoroutine = null;
        }

        /// <summary>
        /// Loads the downloaded file through WWW, showing progress until it is done. It then
        /// assigns the movie, or null on error, and plays it.
        /// </summary>
        private IEnumerator LoadAsync(string url)
        {
            using (new ActionDisposer(ResetLoadCoroutine))
            {
                yield return 0f;

                var uri = url.ToUri();

                using (var www = new WWW(uri))
                {
                    IsProgressVisible = true;
                    while (!www.isDone)
                    {
                        // Yielding a float just resumes on the next frame; the progress value
                        // itself is not used by the scheduler.
                        yield return www.progress;
                    }

                    var isErrorPresent = !string.IsNullOrEmpty(www.error);
                    Movie = isErrorPresent ? null : www.movie;

                    IsProgressVisible = false;

                    // With autoStart, the Movie assignment above has already called Play through
                    // MovieChangedHandler. Checking IsPlaying keeps a second Play from toggling
                    // that playback into Pause.
                    if (!isErrorPresent && !IsPlaying)
                    {
                        Play();
                    }
                }
            }
        }

        #endregion Texture Loading

        /// <summary>
        /// On each Repaint, after the base handling, draws the active texture scaled to fit the
        /// element's rect.
        /// </summary>
        protected override void EventDispatcher(EventType eventTypeForControl)
        {
            base.EventDispatcher(eventTypeForControl);

            switch (eventTypeForControl)
            {
                case EventType.Repaint:
                {
                    var texture = ActiveTexture;
                    if (texture != null)
                    {
                        GUI.DrawTexture(rect, texture, ScaleMode.ScaleToFit);
                    }
                    break;
                }
            }
        }

        public void Refresh()
        {
            RefreshPreview();
            RefreshMovie();
        }

        /// <summary>
        /// Clearing Movie makes the next Play download MovieUrl, or starts that download at once
        /// when autoStart is set.
        /// </summary>
        private void RefreshMovie()
        {
            Stop();
            ResetMovie();
        }

        private void RefreshPreview()
        {
            var callback = new Action<Texture>(
                texture =>
                    {
                        Preview = texture;
                        IsProgressVisible = false;
                    });

            // true && x is just x, so progress is shown only if the big play button is currently
            // shown, and showing progress then hides that button.
            IsProgressVisible = true && IsBigPlayButtonVisible;
            TextureCache.Request(PreviewUrl, true, FilterMode.Trilinear, callback);
        }

        public bool IsProgressVisible
        {
            get
            {
                return progress.enabled;
            }

            private set
            {
                if(IsProgressVisible == value)
                {
                    return;
                }

                progress.setEnabled(value);
                // Showing progress always hides the big play button, and hiding progress asks for
                // the button to be shown, so the two never appear together.
                IsBigPlayButtonVisible = !IsProgressVisible;
            }
        }

        public bool IsBigPlayButtonVisible
        {
            get
            {
                return bigPlayPauseButton.enabled;
            }

            private set
            {
                if (IsBigPlayButtonVisible == value)
                {
                    return;
                }

                // The big play button never appears while the movie is playing, whatever is
                // requested.
                var flag = value && !IsPlaying;
                bigPlayPauseButton.setEnabled(flag);
            }
        }
    }
}
