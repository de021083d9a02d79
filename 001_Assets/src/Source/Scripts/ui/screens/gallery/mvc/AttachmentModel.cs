/*
 * Gallery element for one marker attachment. It finds the attachment behind its descriptor and
 * treats every non-PDF attachment as an image. It repaints its AttachmentView with either a
 * downloaded preview or a PDF icon with a busy indicator. Action opens images in
 * AttachmentFullViewScreen and PDFs through AttachmentsStorage. Export asks for a save path and
 * runs the download-and-write enumerator inside ProgressScreen. Image data always comes through
 * the same chain: the attachment's marker, then the marker API's attachment request, then a
 * download of the returned path.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

using iGUI;
using vim.vom;
using vim;
using amazon.lib;

using aux;

using application.logic;
using ui.screens.gallery;
using vib;

namespace ui.screens.gallery.mvc{
    public sealed class AttachmentModel : ImageElementModel
    {
        bool _isIndicatorVisible;

        public AttachmentModel(IGalleryData data, GalleryScrollView _controller, GalleryElementView _viewPrefab)
            : base(data, _controller, _viewPrefab) { }

        /// <summary>
        /// Null unless the descriptor is an AttachGalleryWrapper.
        /// </summary>
        public vim.Marker.AttachmentComment Attachment {
            get	{
                var wrapper			= this.Descriptor as AttachGalleryWrapper;
                return 	wrapper	!= null ? wrapper.attach : null;
            }
        }

        public bool IsImage {
            get {
                return !TypeHelper.IsTypeOf(Attachment, vim.Marker.BaseAttachmentComment.MimeEnum.PDF);
            }
        }
        
        public override bool IsSelectable {
            get {
                // On touch platforms only images can be selected; elsewhere the base rule applies.
                return TouchInput.TouchablePlatform ? this.IsImage : base.IsSelectable;
            }
        }
        
        public bool IsIndicatorVisible {
            get {
                return this._isIndicatorVisible;
            }
            set {
                // Only a real change raises a VisualState change, which OnDataWasChangedHandler
                // turns into a redraw of the PDF indicator.
                if(this._isIndicatorVisible == value) {
                    return;
                }
                
                this._isIndicatorVisible	= value;
                this.FierOnDataChanged(ChangesEnum.VisualState);
            }
        }
        
        public override void Action()
        {
            if(!TypeHelper.IsTypeOf(Attachment, vim.Marker.BaseAttachmentComment.MimeEnum.PDF)) {
                AttachmentFullViewScreen.Instance.VisualizedModelId = this.Id;
                return;
            }
            
            // The indicator stays on until ShowPDF calls the completion action.
            IsIndicatorVisible	= true;
            
            var operationComplete	= new Action(() => { IsIndicatorVisible	= false; });
            AttachmentsStorage.Instance.ShowPDF(this.Attachment, operationComplete);			
        }		
        
        // an attachment is a comment of its marker: the gallery does not delete it
        public override bool Delete()
        {
            return false;
        }

        public override void Export()
        {
            if(ProjectOpener.Instance.LoadedProject == null || this.Descriptor == null) {
                return;
            }

            // Runs after the save dialog. A declined dialog does nothing; an approved one drives
            // the export enumerator in ProgressScreen, and cancelling reverts the application
            // state.
            Action<bool, string> approveCallback	= (approved, fullPath) => 
            {
                if(!approved)
                {
                    return;
                }
                
                var exporting 			= Export(fullPath);
                
                ProgressScreen.OperationName	= string.Format(UserText.Exporting, this.Title);
                ProgressScreen.Information		= string.Empty;
                
                var cancelled			= new Action(() => 
                                         {
                    Singleton<FeaturesController>.Instance.RevertState();
                });
                
                Func<MessageBoxWindow.UserDecisionEnum, bool>  result = 
                
                (MessageBoxWindow.UserDecisionEnum messageBoxResult) => {
                    return false;
                };
                
                ProgressScreen.Run(exporting, result, cancelled, true);
            };

            string typeFilter = "";

            if (this.IsImage)
            {
                typeFilter = "JPG Files|*.jpg||";
            }
            else
            {
                typeFilter = "PDF Files|*.pdf||";
            }

            // Colons become dots in the suggested file name, so a title like 12:30 becomes 12.30.
            var defaultName = this.Title.Replace(':', '.');
            NativeDialogs.OpenSaveFileDialog(approveCallback, defaultName, typeFilter, "jpg");
        }

        /// <summary>
        /// Yields progress values for ProgressScreen. Nothing runs before the first step, which
        /// resets progress to 0. Early exits end the sequence; otherwise the loop keeps yielding
        /// until a callback sets progress to 1. That happens on a failed or empty attachment
        /// answer, or in ExportRawData's finally block.
        /// </summary>
        public override IEnumerable<float> Export(string fullPath)
        {
            ExportingProgress	= 0.0f;
            if(ProjectOpener.Instance.LoadedProject == null || Attachment == null) {
                yield break;
            }

            ExportingProgress = 0.25f;
            var marker	= AttachmentsStorage.Instance.GetMarker(this.Attachment);
            if(marker == null || string.IsNullOrEmpty(fullPath)){
                ExportingProgress = 1.0f;
                yield break;
            }			
			
            Action<Result, string> answer	= (result, path) => {
                if(result != Result.Success || string.IsNullOrEmpty(path)) {	
                    ExportingProgress	= 1.0f;
                    return;
                }

                Action<byte[]> callback	= (buffer) => {
                    ExportRawData(fullPath, buffer);
                };
                
                ProjectHelper.RequestToDownloadImage(path, true, FilterMode.Point, callback);
            };
            
            // Requests the full-size attachment, since small is false. The answer and the later
            // download run outside this enumerator and report back only through ExportingProgress.
            vim.Marker.api.RequestAttachment(marker, this.Attachment, false, answer, false);				
			
            while(ExportingProgress < 1.0f)  {
                yield return ExportingProgress;
            }
            
            yield return 1.0f;
        }

        private void ExportRawData(string path, byte[] buffer)
        {
            try
            {
                ExportingProgress	= 0.85f;
				
                if(buffer == null || string.IsNullOrEmpty(path)){
                    aux.Trace.Confirmation(string.Format(aux.UserText.CantExportItem, this.Title), 
                                           aux.UserText.Continue, 
                                           aux.UserText.Cancel);
                    return;
                }
				
                var parentFolder 	= System.IO.Path.GetDirectoryName(path);
                var extension		= System.IO.Path.GetExtension(path);
                var fullName		= System.IO.Path.GetFileNameWithoutExtension(path);
                var fileName		= string.Format("{0}{1}", fullName, extension);					
                var indexer 		= 0;
				
                // Never overwrites a file. If report.jpg exists it tries report_0.jpg, then
                // report_1.jpg, and so on in the same folder.
                while(System.IO.File.Exists(path))
                {
                    fileName 	= string.Format("{0}_{1}{2}", fullName, indexer++, extension);
                    path		= System.IO.Path.Combine(parentFolder, fileName);
                }
				
                System.IO.File.WriteAllBytes(path, buffer);
            }
            catch(Exception e)
            {
                Debug.LogException(e);
                aux.Trace.Error(string.Format(aux.UserText.CantExportItem, this.Title));
            }
            finally
            {
                // Set in every outcome, including errors and an empty buffer, so the waiting
                // enumerator always finishes once this method runs.
                ExportingProgress	= 1.0f;
            }
        }

        /// <summary>
        /// Previews use the small size of the same request chain.
        /// </summary>
        protected override void RequestPreview(System.Action<Texture> answer)
        {
            RequestImage(true, answer);
        }

        /// <summary>
        /// Calls answer with null only when the attachment request returns no path. For a PDF, a
        /// missing project or a missing marker, it returns without calling answer at all.
        /// </summary>
        public void RequestImage(bool small, System.Action<Texture> answer) {
            if(answer == null || !IsImage) {
                return;
            }
			
            var project		= ProjectOpener.Instance.LoadedProject;
            if(project == null) {
                return;
            }
            
            var marker = AttachmentsStorage.Instance.GetMarker(this.Attachment);
            if(marker == null) {
                return;
            }

            var callback	= new System.Action<Result, string>((res,path) => {
                if(!string.IsNullOrEmpty(path)) {	
                    ProjectHelper.RequestToDownloadImage(path, true, FilterMode.Point, answer);									
                } else {
                    answer.Invoke(null);
                }				
            });				
            vim.Marker.api.RequestAttachment(marker, this.Attachment, small, callback, false);
        }
        
        
        public override void Repaint(float x, float y)
        {
            if(this.View == null)
            {
                this.View = this.Spawn();
            }

            // Content is loaded on every repaint, after the view exists and before it is
            // refreshed.
            this.LoadContent();

            var view	= this.View as AttachmentView;
            
            view.Refresh(x, y, this.Order);
            view.Refresh(this.Title);
            view.Refresh(this.VisualState);
            
            
            if(this.IsImage)
            {
                view.Refresh(this.PreviewTexture);
            }
            else
            {
                view.RefreshPdfPreview(this.IsIndicatorVisible);
            }
        }		
        
        public override void OnDataWasChangedHandler(ChangesEnum changes)
        {
            base.OnDataWasChangedHandler(changes);
            
            var view	= this.View as AttachmentView;
            
            // Only PDFs show the indicator, so only their view is redrawn here.
            if(changes.Has(ChangesEnum.VisualState) && !IsImage)
            {
                view.RefreshPdfPreview(this.IsIndicatorVisible);
            }
        }		
    }
}
