/*
 * Holds a folder path, shows it on pathElement, and lets the user pick a new one with a native
 * folder dialog, enabled only on Windows or when the binary is consolidated. PathSilent stores the
 * value and refreshes the display without notifying others, while Path also raises
 * OnPathWasChanged, so outside syncing sets PathSilent and user choices go through Path. A picked
 * folder is kept only if the dialog was approved and the directory exists.
 */
using System;
using System.IO;
using UnityEngine;

namespace ui.common
{
    [RequireComponent(typeof(Area))]
    public sealed class BrowseFolderController : MonoBehaviour
    {
        [UnfoldInInspectorAttribute]
        [SerializeField]
        private Element pathElement = null;

        [UnfoldInInspectorAttribute]
        [SerializeField]
        private Element browseElement = null;

        public event Action OnPathWasChanged;
        private event Action OnPathSilentWasChanged;

        private string _path;
        public string PathSilent
        {
            private get { return _path; }

            set
            {
                // Case-insensitive: a change of letter case alone, e.g. C:\Work to c:\work, is
                // ignored and fires nothing.
                if (String.Compare(_path, value, true) == 0)
                    return;

                _path = value;

                if (OnPathSilentWasChanged != null)
                    OnPathSilentWasChanged();
            }
        }

        public string Path
        {
            get { return PathSilent; }
            set
            {
                // Checked here too, because PathSilent's own check would suppress only its event,
                // not OnPathWasChanged.
                if (String.Compare(PathSilent, value, true) == 0)
                    return;

                PathSilent = value;

                if (OnPathWasChanged != null)
                    OnPathWasChanged();
            }
        }

        private Area holder;

        private void Awake()
        {
            holder = GetComponent<Area>();
        }

        void Start()
        {
            browseElement.clickCallback += HandleBrowseClick;
            // Subscribed in Start, so a PathSilent set before Start stores the value without
            // updating the label.
            OnPathSilentWasChanged += Refresh;

            // for windows only..
            bool doEnable = Application.platform == RuntimePlatform.WindowsEditor ||
                    // ReSharper disable once RedundantBoolCompare
                    Application.platform == RuntimePlatform.WindowsPlayer ||
                    config.StartupSettings.IsBinaryConsolidated == true;
            holder.setEnabled(doEnable);
        }

        public void Refresh()
        {
            pathElement.Title = this.Path;
        }

        private bool IsPathValid(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path))
                    return false;

                if (!Directory.Exists(path))
                    return false;

                return true;
            }
            catch (Exception exc)
            {
                Debug.LogException(exc);
                return false;
            }
        }

        private void HandleBrowseClick()
        {
            Action<bool, string> browseOperationFinished = (approved, path) =>
            {
                try
                {
                    if (!approved)
                        return;

                    if (!IsPathValid(path))
                        return;

                    Path = path;
                }
                catch (Exception exc)
                {
                    var msg = string.Format("{0}", exc);

                    aux.Trace.Error(msg);
                }
            };

            // Opens at the current path; the callback may run later and validates before
            // assigning.
            NativeDialogs.OpenSelectFolderDialog(Path, browseOperationFinished);
        }
    }
}
