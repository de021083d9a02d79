/*
 * Screenshots are stored as v4 documents. Adding one writes its two JPEG files under the branch
 * folder, records the document and its content rows, reloads it and tells listeners; listing
 * reloads every live screenshot document the same way. loadScreenshot attaches the body through
 * createDocumentContent, which picks ImageContent for the IMAGE sub type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace vib
{
	// The screenshots of a v4 project (the main menu's screen shot): each a document (db.Document of type SCREENSHOT)
	// whose body is its picture and the picture's preview, kept under the branch folder's "screenshots".
	public abstract partial class Project
	{
		// a screenshot; its body's paths are the picture (imgStilStream) and its preview (imgThumb)
		public class Screenshot : Document
		{
		}

		// a screenshot's files: the picture and its preview
		public class ImageContent : CadContent
		{
			public ImageContent(Project project, int id, db.DocumentContentType type, db.DocumentContentSubType subType, byte[] location, db.Responce responce = null)
				: base(project, id, type, subType, location, responce)
			{
				// The order matches the paths Prj4_AddScreenshot records: the picture first, then
				// the preview.
				subtypes = new[] { ContentSubtype.imgStilStream, ContentSubtype.imgThumb };
			}
		}

		Screenshot loadScreenshot(db.Document row)
		{
			var s = (Screenshot)loadDocument<Screenshot>(row);
			// The body is the PATH content found at the current revision or its nearest ancestor;
			// without one, Body stays null.
			var files = queryDocumentContent(row.id, db.DocumentContentType.PATH, null);
			s.Body = files == null ? null : createDocumentContent(files.id, row.type, files.type, files.sub_type, files.location, files);
			return s;
		}

		public List<Screenshot> Prj4_GetScreenshots() { return liveDocuments(db.DocumentType.SCREENSHOT).Select(loadScreenshot).ToList(); }

		// a screenshot of that title (its picture and preview: JPEG) added to the project
		public Screenshot Prj4_AddScreenshot(string title, byte[] picture, byte[] preview)
		{
			var row = newDocument(db.DocumentType.SCREENSHOT, title);
			var dir = Path.Combine(Prj4_currentBranchFolderPath(), "screenshots");
			Utils.EnsureDirectory(dir);
			var files = new List<vim.ItemLocation>();
			// Both files are named by the new document's uuid, the picture as <uuid>.jpg and the
			// preview as <uuid>_small.jpg. Both are recorded relative to the branch folder.
			foreach (var file in new[] { new { name = row.uuid + ".jpg", data = picture }, new { name = row.uuid + "_small.jpg", data = preview } })
			{
				File.WriteAllBytes(Path.Combine(dir, file.name), file.data);
				files.Add(Utils.LocalItemLocation("screenshots/" + file.name, Prj4_currentBranchFolderPath()));
			}
			insertDocument(row, db.DocumentContentSubType.IMAGE, files);
			var screenshot = loadScreenshot(row);
			// Raised after loading, so listeners receive the screenshot with its body already set.
			raise(OnDocumentListAdded, new List<IDocument> { screenshot });
			return screenshot;
		}
	}
}
