/*
 * Keeps the video tracks gallery in step with the loaded project. Connect subscribes to documents
 * added and removed and to scene loading, and Disconnect undoes each of those subscriptions. Build
 * adds every project track the gallery does not hold yet. Only documents that are Tracks count,
 * and a track's UUID identifies its gallery element.
 */
using aux;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ui.common;

namespace ui.screens.gallery.mvc
{
    public sealed class VideoTracksBuilder : GalleryElemetsBuilder
    {
        public override string NoElementsMessage
        {
            get
            {
                var project = ProjectOpener.Instance.LoadedProject;
                // With no project loaded, the empty gallery reads as loading.
                return (project != null) ? string.Format(UserText.YouDontHaveAnyVideotracks, project.Title) : UserText.Loading;
            }
        }

        public override void Connect()
        {
            base.Connect();
            RevisionControl.Instance.Prj4_AddedDocuments += Add;
            RevisionControl.Instance.Prj4_RemovedDocuments += Remove;
            // The scene-loaded event passes a scene name, which the Build(string) overload drops.
            SceneLoader.Instance.SceneLoaded += this.Build;
            BuildActivated += BuildWasActivated;
        }

        /// <summary>
        /// Must remove exactly the handlers Connect added, or the events keep calling a
        /// disconnected builder.
        /// </summary>
        public override void Disconnect()
        {
            base.Disconnect();
            RevisionControl.Instance.Prj4_AddedDocuments -= Add;
            RevisionControl.Instance.Prj4_RemovedDocuments -= Remove;
            SceneLoader.Instance.SceneLoaded -= this.Build;
            BuildActivated -= BuildWasActivated;
        }

        private void Build(string sceneName)
        {
            Build();
        }

        private void BuildWasActivated(bool activated)
        {
            Debug.Log("videotracks list builder: " + activated);
        }

        public override void Build()
        {
            BuildStarted();
            BuildInternal();
            BuildStoped();
        }

        protected override void BuildInternal()
        {
            Debug.Log("------------------------------\n request to build videotracks....");
            var project = ProjectOpener.Instance.LoadedProject;
            if (project == null)
                return;

            var tracks = project.Prj4_GetTracks();
            // ToList forces the lazy Where, so every track goes through Add here and added holds
            // only the new ones; reordering and refreshing happen only while the gallery is
            // visible.
            var added = tracks.Where(Add).ToList();
            if (Controller.IsVisible && added.Count() > 0)
            {
                Controller.ReorderElements();
                Controller.Refresh(false);
            }
        }

        private void Add(List<vib.Project.IDocument> items)
        {
            // Where is lazy: the additions happen when Count() walks it, once, and the reorder and
            // refresh run only if at least one track was new.
            var added = items.Where(Add);
            if (added.Count() > 0)
            {
                Controller.ReorderElements();
                Controller.Refresh(false);
            }
        }

        private void Remove(List<vib.Project.IDocument> items)
        {
            var removed = items.Where(Remove);
            if (removed.Count() > 0)
            {
                Controller.Refresh(false);
            }
        }

        /// <summary>
        /// Returns true only when a new element entered the gallery; a non-track, a track already
        /// present by UUID, or a logged exception give false, so the filters above keep only real
        /// additions.
        /// </summary>
        private bool Add(vib.Project.IDocument _item)
        {
            var item = _item as vib.Project.Track;
            if (item == null) return false;
            try
            {
                if (Controller.Find(item.UUID) != null)
                    return false;

                var _galleryElementModel = new VideoTrackElementModel(new DocumentGalleryWrapper(item), Controller, elementViewPrefab);
                if (_galleryElementModel == null)
                    return false;

                return Controller.AddItem2Gallery(_galleryElementModel);
            }
            catch (Exception _e)
            {
                Debug.LogException(_e);
            }

            return false;
        }

        /// <summary>
        /// Finds the gallery element by the track's UUID and reports whether it was removed,
        /// logging the last path segment as its title when not.
        /// </summary>
        private bool Remove(vib.Project.IDocument _item)
        {
            var item = _item as vib.Project.Track;
            if (item == null) return false;

            try
            {
                var file2Delete = Controller.Find(item.UUID);
                var removed = Controller.RemoveElement(file2Delete);

                if (!removed)
                {
                    Debug.LogWarning("Can't find and remove videotracj from gallery: " + item.UUID + ", Title: " + item.path[item.path.Count - 1]);
                }

                return removed;
            }
            catch (Exception _e)
            {
                Debug.LogException(_e);
            }

            return false;
        }
    }
}
