/*
 * Gives the project a local form of the Begin/End asynchronous pattern. Each Begin method wraps
 * its work in a Transfer delegate started with BeginInvoke, and the matching End method waits for
 * it and returns its Result. Downloads copy an entry of the project's ZIP into a file or a stream,
 * and uploads replace an entry. All of these are virtual, and every Begin call must be paired with
 * its End.
 */
using System;
using System.Collections.Generic;
using System.IO;
using amazon.lib;

namespace vib
{
	// Transfers of items. A project alone keeps its items locally: "download" reads an item of the project file,
	// "upload" writes one into it. amazon.lib.BelbevikProject overrides these with the cloud's storage.
	public abstract partial class Project
	{
		delegate Result Transfer();

		/// <summary>
		/// Carries the delegate along with its own IAsyncResult, since EndInvoke has to be called
		/// on the delegate that started the call.
		/// </summary>
		sealed class TransferResult : IAsyncResult
		{
			public Transfer transfer;
			public IAsyncResult inner;
			public object AsyncState { get { return inner.AsyncState; } }
			public System.Threading.WaitHandle AsyncWaitHandle { get { return inner.AsyncWaitHandle; } }
			public bool CompletedSynchronously { get { return inner.CompletedSynchronously; } }
			public bool IsCompleted { get { return inner.IsCompleted; } }
		}

		IAsyncResult beginTransfer(Transfer transfer, AsyncCallback callback, object state)
		{
			var r = new TransferResult { transfer = transfer };
			// The callback gets the wrapper rather than the delegate's own result, so the caller's
			// End method can cast it back to TransferResult.
			r.inner = transfer.BeginInvoke(callback == null ? (AsyncCallback)null : ar => { r.inner = ar; callback(r); }, state);
			return r;
		}

		static Result endTransfer(IAsyncResult asyncResult)
		{
			var r = (TransferResult)asyncResult;
			// Blocks until the transfer ends; an exception thrown inside the transfer is rethrown
			// here.
			return r.transfer.EndInvoke(r.inner);
		}

		Result copyItemTo(string keyOrPath, Stream to)
		{
			DateTime date;
			// The extracted stream is disposed after copying; a missing entry gives
			// NoSuchRemoteFile and writes nothing.
			using (var ms = ExtractFileToStream(keyOrPath, out date))
			{
				if (ms == null)
					return Result.NoSuchRemoteFile;
				ms.CopyTo(to);
				return Result.OK;
			}
		}

		public virtual IAsyncResult BeginDownloadFile(string keyOrPath, string outputFilePath, AsyncCallback callback, object @object, EventArgs progress = null)
		{
			return beginTransfer(() => {
				// FileMode.Create truncates an output file that already exists.
				using (var fs = new FileStream(outputFilePath, FileMode.Create, FileAccess.Write))
					return copyItemTo(keyOrPath, fs);
			}, callback, @object);
		}

		public virtual IAsyncResult BeginDownloadFile(string keyOrPath, Stream stream, AsyncCallback callback, object @object, EventArgs progress = null)
		{
			// The caller's stream is written to but neither disposed nor rewound.
			return beginTransfer(() => copyItemTo(keyOrPath, stream), callback, @object);
		}

		public virtual Result EndDownloadFile(IAsyncResult asyncResult) { return endTransfer(asyncResult); }

		public virtual IAsyncResult BeginUploadFile(string keyOrPath, string inputFilePath, AsyncCallback callback, object @object, EventArgs progress = null)
		{
			return beginTransfer(() => {
				using (var fs = File.OpenRead(inputFilePath))
					ReplaceFileInZIP(keyOrPath, fs, File.GetLastWriteTime(inputFilePath));
				return Result.OK;
			}, callback, @object);
		}

		public virtual IAsyncResult BeginUploadFile(string keyOrPath, Stream stream, AsyncCallback callback, object @object, EventArgs progress = null)
		{
			return beginTransfer(() => { ReplaceFileInZIP(keyOrPath, stream); return Result.OK; }, callback, @object);
		}

		public virtual Result EndUploadFile(IAsyncResult asyncResult) { return endTransfer(asyncResult); }

		/// <summary>
		/// Starts an upload with no callback; the caller still has to end it with EndUploadFile.
		/// </summary>
		public IAsyncResult BeginUploadFile(string keyOrPath, string inputFilePath) { return BeginUploadFile(keyOrPath, inputFilePath, null, null); }

		// the items names[start..count) of the given type; an item that is missing stays null
		public virtual MemoryStream[] DownloadItems(IList<string> names, out Result res, FileType fileType = FileType.UNDEFINED, int start = 0, int count = -1)
		{
			// Slots before start are left null. A missing item sets res to NoSuchRemoteFile and
			// the loop goes on, so res tells whether any item was missing.
			if (count < 0)
				count = names.Count;
			var streams = new MemoryStream[count];
			res = Result.OK;
			for (int i = start; i < count; i++)
			{
				DateTime date;
				streams[i] = GetItemStreamCopy(names[i], out date, fileType);
				if (streams[i] == null)
					res = Result.NoSuchRemoteFile;
			}
			return streams;
		}

		// saves an item (and its thumbnail) into the project; returns the item's path
		public virtual string SaveItem(string nameOrPath, MemoryStream stream, FileType fileType = default(FileType), DateTime? date = null, MemoryStream thumbnail = null,
			string thumbnailExt = null, bool disposeStream = false, Action<Result, MiscFileItem> answer = null)
		{
			// The thumbnail's entry is ToThumbnailName of the item's path plus thumbnailExt, which
			// FindPreviewItemName finds by prefix.
			var path = MakePath(fileType, nameOrPath);
			ReplaceFileInZIP(path, stream, date, disposeStream);
			if (thumbnail != null)
				ReplaceFileInZIP(ToThumbnailName(path) + (thumbnailExt ?? ""), thumbnail, date, disposeStream);
			// The answer runs before the method returns; its guid is the item's short name, and
			// its date defaults to now.
			if (answer != null)
				answer(Result.OK, new MiscFileItem { guid = GetShortName(path, fileType), title = Path.GetFileNameWithoutExtension(path), type = fileType, date = date ?? DateTime.Now });
			return path;
		}

		public virtual void ClearScreenshotsCache() { }

		// the screenshots or tracks the project holds
		protected virtual Result GetScreenshotsOrTracks(FileType fileType, out List<MiscFileItem> list)
		{
			list = new List<MiscFileItem>();
			var dir = ItemsInfo[(int)fileType].Dir;
			// Reads the archive under zipLock; with no archive open, it returns InvalidOperation
			// and an empty list.
			lock (zipLock)
			{
				if (zip == null)
					return Result.InvalidOperation;
				foreach (ICSharpCode.SharpZipLib.Zip.ZipEntry e in zip)
					if (e.IsFile && e.Name.StartsWith(dir, StringComparison.Ordinal) && !IsThumbnailName(e.Name)
						&& GetTypeFromPath(e.Name) == fileType)
						list.Add(new MiscFileItem { guid = e.Name.Substring(dir.Length), title = Path.GetFileNameWithoutExtension(e.Name), type = fileType, date = e.DateTime, size = e.Size });
			}
			return Result.OK;
		}

		// a local project needs no cloud client
		public virtual IDisposable CreateClient(out Result res, bool finishS3TaskOnDispose = true)
		{
			// Returns null with OK, so callers must allow a null client; a using block on null
			// does nothing.
			res = Result.OK;
			return null;
		}

		// the lists of scene chunks by category, compressed; a local project has none
		protected virtual MemoryStream getChunksStream() { return null; }
	}
}
