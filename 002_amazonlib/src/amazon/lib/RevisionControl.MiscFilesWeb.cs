/*
 * Implements the network side of misc files: downloads of single files, listing of tracks and
 * sheets from object storage, their deletion, and viewpoint add and edit through web methods.
 * TrackOrSheetsGetChanges lists a project's objects and splits thumbnails from the other files.
 * findKey then matches each thumbnail to its companion objects, and getTrackItem or
 * getSheetTilesData builds the items. Viewpoints go the other way: formVPParams turns viewpoints
 * into request parameters or batches, addOrChangeViewpoint picks the web method per batch, and
 * parseViewpointBatchResult maps per-entry results back into op.out_items. Results reach callers
 * through the operation object and, for downloads, an answer posted to the main thread.
 */
#region Using Directives

using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Threading;
using System.Security.Principal;
using System.Runtime.InteropServices;

using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.GZip;
using vim;
using LitJson;
using Amazon.S3.Transfer;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Specialized;
#endregion

namespace amazon.lib
{
    public static partial class RevisionControl
    {
        public partial class MiscFilesWeb : vim.MiscFilesAPI.Web
        {
            /// <summary>
            /// An empty URL is answered synchronously with INTERNAL_ERROR_FILE_NOT_FOUND; every
            /// other outcome is posted through MainThreadActions.
            /// </summary>
            public override void Request_DownloadFile(string url, string outputFileName, Action<Result /*res*/> answer)
            {
                if (string.IsNullOrEmpty(url))
                {
                    if (answer != null)
                        answer(Result.INTERNAL_ERROR_FILE_NOT_FOUND);
                    return;
                }

                bool without_tmp = true;
                if (without_tmp)
                {
                    try
                    {
                        // Only a URL that parses as an absolute file URI is read locally. A parse
                        // failure or any other exception from this branch is swallowed by the
                        // empty catch below, and the request continues with the web download.
                        Uri uri = new Uri(url);
                        if (uri.IsFile)
                        {
                            NameValueCollection metadata = new NameValueCollection();
                            FileInfo fileInfo;
                            using (Stream stream = S3Sample.ReadLocalObject(null, url, out metadata, out fileInfo))
                            {
                                Result res;
                                if (stream != null)
                                    res = Result.OK;
                                else
                                    res = Result.INTERNAL_ERROR_FILE_NOT_FOUND;

                                if (stream != null)
                                {
                                    try
                                    {
                                        string dirName = Path.GetDirectoryName(outputFileName);
                                        // The shared dirCreateLock serialises the existence check
                                        // and creation, so concurrent downloads into one folder do
                                        // not race.
                                        lock (RevisionControl.dirCreateLock)
                                        {
                                            if (!Directory.Exists(dirName))
                                                Directory.CreateDirectory(dirName);
                                        }

                                        using (FileStream toStream = File.Create(outputFileName))
                                        {
                                            // A "compressed" metadata value of "1" means the
                                            // stored bytes are compressed and must be expanded
                                            // while writing; anything else is copied byte for
                                            // byte.
                                            if (metadata != null && S3Sample.tryGetMetadata(metadata, "compressed") == "1")
                                                Utils.Decompress2Stream(stream, null, toStream);
                                            else
                                                StreamUtils.Copy(stream, toStream, new byte[8192]);
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        Log.Write("Request_DownloadFile : Saving failed : {0}", e.Message);
                                        res = Result.INTERNAL_ERROR_WRITE_FAILED;
                                    }
                                }

                                if (answer != null)
                                    MainThreadActions.Add(() => { answer(res); });
                            }

                            return;
                        }
                    }
                    catch
                    {
                    }
    
                    // The download lands beside the target with "tmp" appended directly to the
                    // name (a.bin becomes a.bintmp). The target is only replaced once the transfer
                    // succeeded, so a failed transfer leaves an earlier file untouched.
                    string outputFileNameTmp = outputFileName + "tmp";
                    Action<ResultInfo /*res*/, NameValueCollection /*metadata*/, bool /*CompletedSynchronously*/>
                        answerTmp = (res, metadata, CompletedSynchronously) =>
                            {
                                if (res.res == Result.OK)
                                {
                                    try
                                    {
                                        string dirName = Path.GetDirectoryName(outputFileName);
                                        lock (RevisionControl.dirCreateLock)
                                        {
                                            if (!Directory.Exists(dirName))
                                                Directory.CreateDirectory(dirName);
                                        }

                                        if (metadata != null && S3Sample.tryGetMetadata(metadata, "compressed") == "1")
                                        {
                                            // The compressed case expands the temporary file into
                                            // the target, then removes the temporary file. A
                                            // failed removal is ignored because the target is
                                            // already complete.
                                            using (FileStream readStream = File.OpenRead(outputFileNameTmp))
                                            using (FileStream toStream = File.Create(outputFileName))
                                                Utils.Decompress2Stream(readStream, null, toStream);

                                            try
                                            {
                                                File.Delete(outputFileNameTmp);
                                            }
                                            catch
                                            {
                                            }
                                        }
                                        else
                                        {
                                            // File.Move throws when the destination exists, so an
                                            // older target is deleted first.
                                            if (File.Exists(outputFileName))
                                                File.Delete(outputFileName);
                                            File.Move(outputFileNameTmp, outputFileName);
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        Log.Write("Request_DownloadFile : Saving failed : {0}", e.Message);
                                        // Any failure while saving turns a successful download
                                        // into INTERNAL_ERROR_WRITE_FAILED with the exception
                                        // text.
                                        res.res = Result.INTERNAL_ERROR_WRITE_FAILED;
                                        res.info = e.Message;
                                    }
                                }

                                if (answer != null)
                                    MainThreadActions.Add(() => { answer(res.res); });
                            };

                    Web.DownloadFileTry(url, outputFileNameTmp, answerTmp);
                    return;
                }

                MemoryStream ms = new MemoryStream();
                Result result = Web.downloadStream(url, ms);
                if (result == Result.OK)
                {
                    ms.Position = 0;

                    Log.Write("Request_DownloadFile : writting file {0}", outputFileName);

                    using (FileStream fs = new FileStream(outputFileName, FileMode.Create, FileAccess.Write))
                    {
                        if (ms.CanSeek)
                            ms.Seek(0, SeekOrigin.Begin);

                        StreamUtils.Copy(ms, fs, new byte[56636]);
                    }
                }
            }

            /// <summary>
            /// Reports whether misc-file operations can run now. For the one host id tested, a
            /// connected web layer is enough. All other hosts also need a NetworkBaseClient
            /// instance that is ready. The state of both is logged whenever the answer is not OK.
            /// </summary>
            public override Result MiscfileOperationEnabled()
            {
                Result res = vim.HostApp.id == vim.HostApp.Id.SketchUp
                                 ? (Web.LastConnected ? Result.OK : Result.INTERNAL_ERROR_NOT_CONNECTED)
                                 : (!Web.LastConnected
                                        ? Result.INTERNAL_ERROR_NOT_CONNECTED
                                        : (amazon.lib.Notifier.NetworkBaseClient.Instance != null &&
                                           amazon.lib.Notifier.NetworkBaseClient.Instance.IsReady
                                               ? Result.OK
                                               : Result.INTERNAL_ERROR_SERVER_CONNECTION_START_FAILED));
                if (res != Result.OK)
                    Log.Write("Web.LastConnected : {0}, NetworkBaseClient : {1}", Web.LastConnected, amazon.lib.Notifier.NetworkBaseClient.Instance == null ? "NULL" : amazon.lib.Notifier.NetworkBaseClient.Instance.IsReady.ToString());

                return res;
            }

			/// <summary>
			/// Matches by file type, taken from the path, and by bare file name only, ignoring
			/// folders. The first match in list order wins; no match gives null.
			/// </summary>
			private static S3Sample.MiscFileInfo findKey(vib.Project.FileType t, string name, List<S3Sample.MiscFileInfo> list)
			{
				name = Path.GetFileName(name);
				foreach (var li in list)
					if (vib.Project.GetTypeFromPath(li.name) == t && Path.GetFileName(li.name) == name)
						return li;

				return null;
			}

			/// <summary>
			/// Scans the server track entries for one whose "name" equals name. With no match, dura
			/// is 0 and preview is null.
			/// </summary>
			private static bool getTrackInfo(JsonData data, string name, out int dura, out string preview)
			{
				foreach (JsonData it_ in data)
					if (it_["name"].ToString() == name)
					{				
						dura = (int)it_["duration"];
						preview = (String)it_["preview"];
						return true;					
					}
					
					dura = 0;
					preview = null;
					return false;
			}

			/// <summary>
			/// Builds a track item from its thumbnail object. The full preview image and the sound
			/// are optional companions found by the same file name, and duration and first frame
			/// come from the server list only when a preview exists.
			/// </summary>
			private static vim.SMiscFileItem getTrackItem(
				S3Sample.MiscFileInfo it, JsonData tracksData, List<S3Sample.MiscFileInfo> files_list, vim.SMiscFileOperation op)
			{		
				var preview = findKey(vib.Project.FileType.TRACK_PREVIEW_IMAGE, it.name, files_list);
				var sound = findKey(vib.Project.FileType.TRACK_SOUND, it.name, files_list);
				int durSec = 0;
				string firstFrame = null;
				if (preview != null && tracksData != null)
				{
					getTrackInfo(tracksData, Path.GetFileName(it.name), out durSec, out firstFrame);
								
				}

				// Links are presigned from object keys with 120 as the second argument. A missing
				// companion leaves its link null.
				var ret_it = new vim.SMiscFileItem
				{
					belbevik_id = -1,
					Title = Path.GetFileName(it.name),
					Id = Path.GetFileName(it.name),
					type = vim.SMiscFileItem.TypeEnum.TRACK,
					previewImageLink = S3Sample.GetPresignedUrl(it.key, 120),
					fullImageLink = (preview == null || string.IsNullOrEmpty(preview.key)) ? null : S3Sample.GetPresignedUrl(preview.key, 120),
					soundLink = (sound == null || string.IsNullOrEmpty(sound.key)) ? null : S3Sample.GetPresignedUrl(sound.key, 120),
					created = it.date,
					durationSec = durSec,
					firstFrame = firstFrame
				};

				return ret_it;
			}

			/// <summary>
			/// Builds a sheet item from its thumbnail object and returns null when it cannot be
			/// matched. The tile path is the thumbnail name with IMAGE_EXT removed, and a tile
			/// image must exist at that path. Its file name must equal the id of a sheet in the
			/// description. Example: a thumbnail for tile "42" becomes Id "42" titled with that
			/// sheet's GetName().
			/// </summary>
			private static vim.SMiscFileItem getSheetTilesData(
				S3Sample.MiscFileInfo it, vim.SSheets sheets, List<S3Sample.MiscFileInfo> files_list, vim.SMiscFileOperation op)
			{		
				string path = it.name.Replace(vim.SSheet.IMAGE_EXT, "");
				var preview = findKey(vib.Project.FileType.SHEET_TILE_IMAGE, path, files_list);
				if (preview == null)
				{
					Log.Write("No sheet for thumb file : {0}", path);
					return null;
				}

				string title = Path.GetFileName(path);
				int id = -1;
				if (sheets != null)
				{
					foreach (var s in sheets.sheets)
						if (s.id.ToString() == title)
						{
							title = s.GetName();
							id = s.id;
							break;
						}
				}
				if (id == -1)
				{
					Log.Write("No sheet data for file : {0}", path);
					return null;
				}

				int prwSz = 120;

				var ret_it = new vim.SMiscFileItem
				{
					belbevik_id = -1,
					Title = title,
					Id = id.ToString(),
					type = vim.SMiscFileItem.TypeEnum.SHEET,
					previewImageLink = S3Sample.GetPresignedUrl(it.key, prwSz),
					fullImageLink = (preview == null || string.IsNullOrEmpty(preview.key)) ? null : S3Sample.GetPresignedUrl(preview.key, prwSz),
					created = it.date.ToUniversalTime(),
				};

				return ret_it;
			}

			/// <summary>
			/// Fills op.out_items with track or sheet items for op.projectReference. For sheets,
			/// the sheets description is read asynchronously while the object listing runs. The
			/// wait for it happens before the first sheet item is built, since matching needs
			/// op.sheets.
			/// </summary>
			private static ResultInfo TrackOrSheetsGetChanges(vim.SMiscFileOperation op)
			{
				ResultInfo readSheetsInfo = new ResultInfo();
                IAsyncResult sheetsAr = null;
				ManualResetEvent eventSheet = null;

                using (new vib.Utils.LogStopwatch("TrackOrSheetsGetChanges " + op.fileType))
                {
					try
					{
						if (op.fileType == vib.Project.FileType.SHEET_TILE_IMAGE)
						{
							eventSheet = new ManualResetEvent(false);
							string sheetsDescName = vib.Project.MakePath(vib.Project.FileType.SHEET_TILE_IMAGE, vim.SSheet.SHEETS_DESC_FILE);
	                        MemoryStream ms = new MemoryStream();
	                        // The callback writes op.sheets and readSheetsInfo and signals
	                        // eventSheet from its finally block. Every wait below therefore ends
	                        // even when reading or parsing fails.
	                        sheetsAr = S3Sample.BeginReadingAnObject(sheetsDescName,
	                                                                 ms,
	                                                                 "",
	                                                                 null,
	                                                                 true,
	                                                                 (ar) =>
	                                                                     {
	                                                                         try
	                                                                         {
	                                                                             bool res = S3Sample.EndReadingAnObject(ar);
	                                                                             if (res)
	                                                                                 op.sheets = vim.SSheets.Deserialize(ms);
	                                                                         }
	                                                                         catch (Exception e)
	                                                                         {
	                                                                             Log.Write("ERROR at MiscFiles.TrackOrSheetsGetChanges : failed loading sheetDesc: {0}", e.Message);
	                                                                             readSheetsInfo = new ResultInfo(Result.INTERNAL_ERROR_WRITE_FAILED, e.Message, e);
	                                                                         }
	                                                                         finally
	                                                                         {
	                                                                             eventSheet.Set();
	                                                                         }
	                                                                     },
	                                                                 null);
						}

						// The prefix limits the listing to objects of the requested file type.
						string dataPrefix = vib.Project.MakePath(op.fileType, "");
						S3Sample.MiscFileInfoHolder files;
						ResultInfo listRes = S3Sample.ListingObjectsInProject(
							op.projectReference.BucketName,
							out files,
							S3Sample.ListingObjectsFlags.SkipEmpty,
							dataPrefix, false);


						if (listRes.res != Result.OK)
						{
							Log.Write("ERROR at MiscFiles.TrackOrSheetsGetChanges : failed ListingObjects: {0}", listRes.info);
							return listRes;
						}

						JsonData tracksData = null;
						if (op.fileType == vib.Project.FileType.TRACK_PREVIEW_IMAGE)
						{
							tracksData = Web.Request(Web.Methods.trackList, out listRes, "project_id", op.projectReference.BucketName);
							if (listRes.res != Result.OK)
							{
								Log.Write("MiscFiles.TrackOrSheetsGetChanges.trackList failed : {0}", listRes);
								return new ResultInfo(listRes.res, "MiscFiles.TrackOrSheetsGetChanges.trackList", null);
							}
							// Only the "entities" array of the server answer is searched for track
							// data.
							tracksData = tracksData["entities"];
						}

						var items_list = files.GetList();

						var prw_items_list = new List<S3Sample.MiscFileInfo>();
						var files_list = new List<S3Sample.MiscFileInfo>();
						var sheetDescPath = vib.Project.MakePath(vib.Project.FileType.SHEET_TILE_IMAGE, vim.SSheet.SHEETS_DESC_FILE);
						DateTime? desc_data = null;
						// Thumbnails of the requested type become items. Every other object is
						// kept only as a companion for findKey lookups.
						foreach (var it_ in items_list)
						{
							var it = it_.Value;
							string name = it.name;
							if (vib.Project.IsThumbnailName(it.name) &&
								vib.Project.GetTypeFromPath(it.name) == op.fileType)
								prw_items_list.Add(it_.Value);
							else
								files_list.Add(it_.Value);

							// The listing date of the description object is remembered, in UTC, as
							// a fallback modification date.
							if (op.fileType == vib.Project.FileType.SHEET_TILE_IMAGE)
								if (!desc_data.HasValue)
								if (it.name == sheetDescPath)
									desc_data = it.date.ToUniversalTime();
						}

						op.out_items = new List<vim.SMiscFileItem>(prw_items_list.Count);

						foreach (var it in prw_items_list)
						{
							vim.SMiscFileItem ret_it = null;
							if (op.fileType == vib.Project.FileType.TRACK_PREVIEW_IMAGE)
								ret_it = getTrackItem(it, tracksData, files_list, op);
							else if (op.fileType == vib.Project.FileType.SHEET_TILE_IMAGE)
							{
								// The first sheet thumbnail waits for the description. Clearing
								// eventSheet stops the later waits from running again.
								if (eventSheet != null)
								{
									eventSheet.WaitOne(); eventSheet = null;
									if (readSheetsInfo.res != Result.OK)
										return readSheetsInfo;
								}
								ret_it = getSheetTilesData(it, op.sheets, files_list, op);
							}

							if (ret_it != null)
								op.out_items.Add(ret_it);
						}

						// When no thumbnail was found the description has not been awaited yet, so
						// it is awaited here.
						if (op.fileType == vib.Project.FileType.SHEET_TILE_IMAGE)
						{
							if (eventSheet != null)
							{
								eventSheet.WaitOne(); eventSheet = null;
								if (readSheetsInfo.res != Result.OK)
									return readSheetsInfo;
							}
							if (op.sheets != null)
							{
								// A description without its own modification date takes the
								// listing date, or DateTime's default if the description object
								// was not listed.
								if (op.sheets.dateModifiedUTC == default(DateTime))
									op.sheets.dateModifiedUTC = desc_data.GetValueOrDefault();
							}
						}
					}
					finally
					{
						// Early returns still wait here, so the read callback never outlives the
						// method while it uses op and the memory stream.
						if (eventSheet != null)
						{
							eventSheet.WaitOne();
							eventSheet = null;
						}
					}

					return new ResultInfo();
                }
			}

			/// <summary>
			/// Removes a track by its title: the server is asked to drop the track entry, then the
			/// track's stored objects are deleted. The returned result comes from the object
			/// deletion.
			/// </summary>
			private ResultInfo deleteTracks(vim.SMiscFileOperation op)
			{
				List<string> delObjs = new List<string>();

				BelbevikProject.addToDeletedList(vib.Project.FileType.TRACK_PREVIEW_IMAGE, null, op.in_marker.Title, delObjs);
				ResultInfo res;
				Web.Request(Web.Methods.trackRemoveByName, out res, "name", op.in_marker.Title, "project_id", op.projectReference.BucketName);
				return S3Sample.DeleteObjects(delObjs);
			}

			/// <summary>
			/// Rewrites the sheets description after a sheet change. The result starts as EXIST and
			/// becomes OK for ALIGN_SHEET_IMAGE_TO_POINT and DELETE, and only then is the upload
			/// started. Other codes, or a missing op.sheets, return EXIST without uploading.
			/// </summary>
			private ResultInfo deleteSheets(vim.SMiscFileOperation op)
			{
				ResultInfo deleteSheetsInfo = new ResultInfo(Result.EXIST);
				if (op.sheets != null)
				{
					List<string> delObjs = new List<string>();

					if (op.code == vim.SMiscFileOperation.Code.ALIGN_SHEET_IMAGE_TO_POINT)
					{
						deleteSheetsInfo.res = Result.OK;
					}
					else if (op.code != vim.SMiscFileOperation.Code.UNALIGN_SHEET_IMAGE)
					{
						if (op.code == vim.SMiscFileOperation.Code.DELETE)
							deleteSheetsInfo.res = Result.OK;
					}

					if (deleteSheetsInfo.res == Result.OK)
					{
						string sheetsDescName = vib.Project.MakePath(vib.Project.FileType.SHEET_TILE_IMAGE, vim.SSheet.SHEETS_DESC_FILE);
						var stream = new MemoryStream();
						// The modification date is stamped before serialising, so readers see when
						// the description was last uploaded.
						op.sheets.dateModifiedUTC = DateTime.UtcNow;
						MiscFilesAPI.Cache.printSheet(op.sheets, "upload sheet desc");
						vim.SSheets.Serialize(stream, op.sheets);

                        // The upload is started without waiting, and the stream is disposed in its
                        // callback. OK is returned before the write completes.
                        S3Sample.BeginWritingAnObject(sheetsDescName, stream, null, null, (ar) => stream.Dispose(), null);
					}
				}

				return deleteSheetsInfo;
			}

			/// <summary>
			/// Returns the visibility root when it carries information worth sending: it has no
			/// children, or at least one child's flags differ from its own. If every child shares
			/// the root's flags, it gives null and no visibility is sent. Example: root flags 1
			/// with children 1 and 1 gives null; children 1 and 2 return the root.
			/// </summary>
			private VisGroup packVisGroup(VisGroup visibilityRoot)
			{
				if (visibilityRoot == null)
					return null;

				if (visibilityRoot.childs == null || visibilityRoot.childs.Count == 0)
					return visibilityRoot;

				foreach (var vl in visibilityRoot.childs)
					if (visibilityRoot.flags != vl.flags)
						return visibilityRoot;

				return null;
			}

			/// <summary>
			/// Packs optional viewpoint fields into a JSON string for the description parameter, or
			/// gives null when nothing needs sending.
			/// </summary>
			private static string formVPExtParams(SViewPoint vp)
			{
				// no_sheet is true when sheetPosition's squared length exceeds 1e-8. For example
				// (0,0,0) gives false, while (0.001,0,0) gives 1e-6, which is true. Only then is
				// sheetPosition written.
				bool no_sheet = vp.sheetPosition.LengthSquared() > 0.00000001;
				// owningSourceId alone does not produce extra data, but it is included once any of
				// these fields does.
				if (vp.walkMode
					|| vp.itemPosition > 0
					|| vp.cameraHeight != 0
					|| !string.IsNullOrEmpty(vp.sheetGuid)
					|| !string.IsNullOrEmpty(vp.sheetViewPortId)
					|| no_sheet
					)
				{
					JsonData data = new JsonData();
					if (vp.itemPosition > 0) data["itemPosition"] = (int)vp.itemPosition;
					if (vp.walkMode) data["walkMode"] = vp.walkMode;
					if (vp.cameraHeight != 0) data["cameraHeight"] = (double)vp.cameraHeight;
					if (!string.IsNullOrEmpty(vp.sheetGuid)) data["sheetGuid"] = vp.sheetGuid;
					if (no_sheet)  data["sheetPosition"] = JsonMapper.ToJson(vp.sheetPosition);
					if (!string.IsNullOrEmpty(vp.sheetViewPortId)) data["sheetViewPortId"] = vp.sheetViewPortId;
					if (!string.IsNullOrEmpty(vp.owningSourceId)) data["owningSourceId"] = vp.owningSourceId;
					return JsonMapper.ToJson(data);
				}
				return null;
			}

			/// <summary>
			/// Builds the parameters for a single-viewpoint request. A negative id means the
			/// viewpoint has no cloud id yet, so no id tag is sent.
			/// </summary>
			private Web.RequestParams formVPParams(SViewPoint vp, int id)
			{
				Web.RequestParams prms = new Web.RequestParams();
				if (id >= 0) prms.Add(Web.VIEWPOINT_ID_TAG, id.ToString());
				// synchronizable is the inverse of changedByUser, written as lower-case "true" or
				// "false".
				prms.Add("name", vp.name, "type", ((int)vp.viewType).ToString(),
					"camera", JsonMapper.ToJson(vp.camera),
					"uuid", vp.guid,
					"synchronizable", (!vp.changedByUser).ToString().ToLower()
					);

				string extData = formVPExtParams(vp);

				if (!string.IsNullOrEmpty(extData))
					prms.Add("description", extData);

				if (vp.sections != null)
					prms.Add("sections", JsonMapper.ToJson(vp.sections));

				var visG = packVisGroup(vp.visibilityRoot);
				if (visG != null)
					prms.Add("visibility", JsonMapper.ToJson(visG));

				return prms;
			}

			/// <summary>
			/// Moves the accumulated entries into a new batch once data holds more than maxElems,
			/// then starts a fresh accumulator. A new JsonData only becomes an array after its
			/// first Add, so an unused accumulator is never sent as an empty batch.
			/// </summary>
			private void flushVPParams(ref JsonData data, SMiscFileOperation.Code code, List<VPParams> res, int maxElems)
			{
				if (data.IsArray && data.Count > maxElems)
				{
					var prms = new Web.RequestParams();
					prms.Add("viewpoints", JsonMapper.ToJson(data));
					res.Add(new VPParams { prms = prms, code = code });
					data = new JsonData();
				}
			}

		    /// <summary>
		    /// Splits many viewpoints into batches of request parameters. With MAX_ELEMS 300, a
		    /// batch is emitted once it holds 301 entries, and the final calls with 0 flush
		    /// whatever remains.
		    /// </summary>
		    private List<VPParams> formVPParams(List<SMiscFileItem> viewpoints, vim.SMiscFileOperation.Code code)
			{
				List<VPParams> ret = new List<VPParams>();
				JsonData addViewpointsJsons = new JsonData();
				JsonData editViewpointsJsons = new JsonData();

				const int MAX_ELEMS = 300;

				foreach (var it_ in viewpoints)
				{
					var vp = it_.viewpoint;
					if (vp != null)
					{					
						var dest_array = addViewpointsJsons;

						var data = new JsonData();

						// On an update, a viewpoint that already has a cloud id sends only its id
						// plus camera and sections. Name, type and the other fields are left out.
						if (code == SMiscFileOperation.Code.UPDATE_VIEWPOINTS && it_.belbevik_id >= 0)
						{
							data["id"] = it_.belbevik_id;
						}
						else
						{
							// During an update, viewpoints without a cloud id are collected
							// separately and sent as an ADD_VIEWPOINTS batch, so they are created
							// rather than edited.
							if (code == SMiscFileOperation.Code.UPDATE_VIEWPOINTS && it_.belbevik_id < 0)
								dest_array = editViewpointsJsons;

							data["name"] = vp.name;
							data["type"] = ((int)vp.viewType).ToString();
							data["uuid"] = vp.guid;
							data["synchronizable"] = (!vp.changedByUser).ToString().ToLower();

							string extData = formVPExtParams(vp);
							if (!string.IsNullOrEmpty(extData))
								data["description"] = extData;

							var visG = packVisGroup(vp.visibilityRoot);
							if (visG!=null)
								data["visibility"] = JsonMapper.ToJson(visG);
						}

						data["camera"] = JsonMapper.ToJson(vp.camera);
						if (vp.sections != null)
							data["sections"] = JsonMapper.ToJson(vp.sections);

						dest_array.Add(data);

						// Both accumulators are checked after every entry, so each batch stays
						// bounded even when entries alternate between them.
						flushVPParams(ref addViewpointsJsons, code, ret, MAX_ELEMS);
						flushVPParams(ref editViewpointsJsons, SMiscFileOperation.Code.ADD_VIEWPOINTS, ret, MAX_ELEMS);
					}
				}

				flushVPParams(ref addViewpointsJsons, code, ret, 0);
				flushVPParams(ref editViewpointsJsons, SMiscFileOperation.Code.ADD_VIEWPOINTS, ret, 0);

				return ret;
			}

			/// <summary>
			/// Rebuilds a viewpoint from a server entry. cloudId is -1 when the entry has no "id".
			/// </summary>
			private SViewPoint parseViewpoint(JsonData jvp, out int cloudId)
			{
				bool sync = false;
				// A missing "synchronizable" leaves sync false, so the viewpoint counts as changed
				// by the user.
				jvp.TryGetValue("synchronizable", out sync);
				bool changed = !sync;

				string id;
				// A missing "uuid" gets a new random guid, so each such viewpoint stays distinct.
				if (!jvp.TryGetValue("uuid", out id))
				{
					id = Guid.NewGuid().ToString();
				}

				if (!jvp.TryGetValue("id", out cloudId))
					cloudId = -1;

				var vp = new SViewPoint
				{
					name = (string)jvp["name"],
					viewType = (SViewPoint.ViewType)(int)jvp["type"],
					changedByUser = changed,
					camera = JsonMapper.ToObject<CameraTransform>((string)jvp["camera"]),
					guid = id
				};

				string jsonSections;
				if (jvp.TryGetValue("sections", out jsonSections))
				{
					vp.sections = JsonMapper.ToObject<SSections>(jsonSections);
				}

				JsonData visGrText;
				if (jvp.TryGetValue("visibility", out visGrText))
				{
					// Visibility is parsed only when it arrives as a JSON string, the same form
					// formVPParams sends.
					if (visGrText.IsString && !visGrText.IsArray)
					{
						var text = visGrText.ToString();
						vp.visibilityRoot = JsonMapper.ToObject<VisGroup>(text);
					}
				}

				JsonData ext_data;
				if (jvp.TryGetValue("description", out ext_data))
					try
					{
						// The description may arrive as a JSON string or as an object. A string is
						// parsed first, and only an object is read for the extra fields.
						if (ext_data.IsString)
						{
							string s = ext_data.GetString();
							ext_data = JsonMapper.ToObject(s);
						}

						if (ext_data.IsObject)
						{
							int itemPosition;
							ext_data.TryGetValue("itemPosition", out itemPosition);
							vp.itemPosition = itemPosition;

							bool walkMode;
							ext_data.TryGetValue("walkMode", out walkMode);
							vp.walkMode = walkMode;

							string cameraHeight;
							ext_data.TryGetValue("cameraHeight", out cameraHeight);
							float cameraHeightf;
							// cameraHeight is read as text. A missing or unparsable value leaves
							// 0, the same as "no height" when sending.
							float.TryParse(cameraHeight, out cameraHeightf);
							vp.cameraHeight = cameraHeightf;

							string sheetGuid;
							ext_data.TryGetValue("sheetGuid", out sheetGuid);
							vp.sheetGuid = sheetGuid;

							string sheetPosition;
							if (ext_data.TryGetValue("sheetPosition", out sheetPosition))
							{
								vp.sheetPosition = JsonMapper.ToObject<Vector3>(sheetPosition);
							}

							string sheetViewPortId;
							if (ext_data.TryGetValue("sheetViewPortId", out sheetViewPortId))
							{
								vp.sheetViewPortId = sheetViewPortId;
							}

							string owningSourceId;
							if (ext_data.TryGetValue("owningSourceId", out owningSourceId))
							{
								vp.owningSourceId = owningSourceId;
							}
						}
					}
					catch
					{
						// A malformed description is logged with its raw text and skipped. The
						// viewpoint keeps the fields already read.
						string str;
						jvp.TryGetValue("description", out str);
						Log.Write("ERROR parsing vp desc : '{0}'", str);
					}

				return vp;
			}

			/// <summary>
			/// Replaces op.out_items with one item per entry in the server's "entities" list,
			/// keeping each entry's cloud id and guid.
			/// </summary>
			private void getViews(SMiscFileOperation op, JsonData jData)
			{
				JsonData data = jData["entities"];

				op.out_items = new List<SMiscFileItem>();
				foreach (JsonData jvp in data)
				{
					int cloudId;
					var vp = parseViewpoint(jvp, out cloudId);

					var item = new vib.Project.MiscFileItem
					{
						guid = vp.guid,
						id = cloudId,
						title = vp.name,
						type = vib.Project.FileType.OBJECT_VIEWPOINT,
					}.create(DateTime.Now);
					item.viewpoint = vp;
					op.out_items.Add(item);
				}
			}

			/// <summary>
			/// Appends one entry per batch result to op.out_items, a null for a failure. Positions
			/// therefore follow the entries in the order the batches were sent.
			/// </summary>
			private ResultInfo parseViewpointBatchResult(JsonData view_data, SMiscFileOperation op)
			{
				if (op.out_items == null)
					op.out_items = new List<SMiscFileItem>();
				
				// Failure is reported only when every entry failed. The code returned is the last
				// failing one, with a server result of -2 reported as EXIST. An empty result list
				// also counts as all bad and yields INTERNAL_ERROR_WRITE_FAILED.
				bool all_res_bad = true;
				Result result = Result.INTERNAL_ERROR_WRITE_FAILED;
				string message = "";
				foreach (JsonData jresult in view_data)
				{
					int jres = (int)(jresult["result"]);
					Result res = Web.convertResult(jres);
					if (res != Result.OK)
					{
						result = jres == -2 ? Result.EXIST : res;
						string msg;
						jresult.TryGetValue("message", out msg);
						message += msg;
						message += "; ";
						Log.Write("{2} : {1}:{0}", msg, res, op.code);
						op.out_items.Add(null);
						continue;
					}

					all_res_bad = false;
					var item = new vim.SMiscFileItem { type = vim.SMiscFileItem.TypeEnum.VIEWPOINT };
					var data = jresult["data"];
					if (data != null)
					{
						// A successful entry carries the cloud id, and the uuid when present, so
						// the caller can link the local viewpoint to the server copy.
						item.belbevik_id = (int)data["id"];
						string uuid;
						if (data.TryGetValue("uuid", out uuid))
							item.Id = uuid;
					}
					op.out_items.Add(item);
				}

				// Failure messages from all entries are joined with "; " even when the overall
				// result is OK.
				var ret = new ResultInfo(all_res_bad ? result : Result.OK, message, null);
				return ret;
			}

			/// <summary>
			/// Sends a single viewpoint from op.in_marker or a list from op.in_items. Each batch is
			/// sent in turn, and the first failing request ends the loop. With an empty list no
			/// request is made, and the initial INTERNAL_ERROR_WRITE_FAILED result is returned.
			/// </summary>
			private ResultInfo addOrChangeViewpoint(vim.SMiscFileOperation op)
			{
				var result = new ResultInfo(Result.INTERNAL_ERROR_WRITE_FAILED);
				List<VPParams> viewpointsData;

				if (op.in_marker != null)
				{
					var prms = formVPParams(op.in_marker.viewpoint, op.in_marker.belbevik_id);
					viewpointsData = new List<VPParams> { new VPParams { code = op.code, prms = prms } };
				}
				else
					if (op.in_items != null)
				{
					viewpointsData = formVPParams(op.in_items, op.code);
				}
				else
				{
					return new ResultInfo(Result.INTERNAL_ERROR_WRITE_FAILED, "addOrChangeViewpoint : no data", null);
				}
				// Cleared so that the batch results of this call start a fresh list and are
				// appended across all batches.
				op.out_items = null;

				foreach (var vpData in viewpointsData)
				{
					Web.RequestParams prms = vpData.prms;
					prms.Add("project_id", op.projectReference.BucketName);

					Web.Methods method = Web.Methods.viewpointAdd;
					// The operation code must fit the input form: single codes need in_marker and
					// batch codes need in_items. A mismatch or unknown code returns
					// INTERNAL_BAD_REQUEST before any request is sent.
					switch (vpData.code)
					{
						case vim.SMiscFileOperation.Code.ADD_VIEWPOINT:
							if (op.in_marker != null)
								method = Web.Methods.viewpointAdd;
							else
								return new ResultInfo(Result.INTERNAL_BAD_REQUEST, null, null);
							break;

						case vim.SMiscFileOperation.Code.ADD_VIEWPOINTS:
							if (op.in_items != null)
								method = Web.Methods.viewpointAddBatch;
							else
								return new ResultInfo(Result.INTERNAL_BAD_REQUEST, null, null);
							break;

						case vim.SMiscFileOperation.Code.CHANGE_VIEWPOINT:
							// A viewpoint without a cloud id is edited through the plain edit
							// method, and one with an id through edit-by-id.
							if (op.in_marker != null)
								method = (op.in_marker.belbevik_id < 0) ?
									Web.Methods.viewpointEdit
									:
									Web.Methods.viewpointEditById;
							else
								return new ResultInfo(Result.INTERNAL_BAD_REQUEST, null, null);
							break;

						case vim.SMiscFileOperation.Code.UPDATE_VIEWPOINTS:
							if (op.in_items != null)
								method = Web.Methods.viewpointEditBatch;
							else
								return new ResultInfo(Result.INTERNAL_BAD_REQUEST, null, null);
							break;

						default:
							return new ResultInfo(Result.INTERNAL_BAD_REQUEST, null, null);
					}

					JsonData jViewData = Web.Request(method, out result, prms.Get());

					if (result.res != Result.OK)
					{
						return result;
					}

					// A single add records the new cloud id in op.out_marker. Batch methods are
					// parsed per entry, and a batch whose entries all failed stops the loop.
					if (method == Web.Methods.viewpointAdd)
						op.out_marker = new SMiscFileItem { belbevik_id = (int)jViewData["id"] };
					else if (method == Web.Methods.viewpointAddBatch || method == Web.Methods.viewpointEditBatch)
					{
						result = parseViewpointBatchResult(jViewData, op);

						if (result.res != Result.OK)
						{
							return result;
						}
					}
				}

				return result;
			}
        }
	}
}
