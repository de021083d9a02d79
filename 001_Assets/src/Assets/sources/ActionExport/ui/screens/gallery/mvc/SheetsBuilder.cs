/*
 * Builds the sheets gallery by clearing the controller and adding one SheetModel per sheet from
 * SheetsHelper, wrapped between BuildStarted and BuildStoped. Without a loaded project nothing is
 * cleared or added, and the empty-gallery message shows the loading text.
 */
using System.Collections.Generic;
using ui;
using vib;

namespace ui.screens.gallery.mvc
{
    public sealed class SheetsBuilder : GalleryElemetsBuilder
    {
        public SheetsBuilder()
        {
        }
        public override string NoElementsMessage {
            get {
                var project = aux.Singleton<ProjectOpener>.Instance.LoadedProject;
                return
                    (project != null) ?
                        string.Format(aux.UserText.YouDontHaveAnySheets, project.Title) :
                        aux.UserText.Loading;
            }
        }

        public override void Build()
        {
            BuildStarted();
            BuildInternal();
            BuildStoped();
        }

        protected override void BuildInternal()
        {
            UnityEngine.Debug.Log("------------------------------\n request to build sheets....");
            Project project = aux.Singleton<ProjectOpener>.Instance.LoadedProject;
            if (project == null)
            {
                return;
            }
            // Clearing first means each build replaces the gallery contents rather than adding to
            // them.
            Controller.Clear();
            List<Project.Sheet> sheets = SheetsHelper.GetSheets();
            foreach (var docSheet in sheets)
            {
                // A sheet whose UUID is already in the controller is skipped, so duplicate entries
                // in the list produce one element.
                if (Controller.Find(docSheet.UUID) != null)
                {
                    continue;
                }
                SheetModel sheetmodel = new SheetModel(new DocumentGalleryWrapper(docSheet), Controller, elementViewPrefab);
                if (sheetmodel == null)
                {
                    return;
                }
                Controller.AddItem2Gallery(sheetmodel);
            }
        }
    }
}
