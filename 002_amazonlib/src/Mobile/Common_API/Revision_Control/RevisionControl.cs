/*
 * Runs one miscellaneous-file operation (viewpoints, screenshots, tracks or sheets) against the
 * cloud service and reports the outcome through a callback. MiscFileOperationExec builds a closure
 * that first checks the bucket name, login, connection and project header access, then branches on
 * op.fileType and op.code. Viewpoints and screenshots are handled by direct Web.Request calls.
 * Tracks and sheets are delegated through S3Sample.ProcessExisting. Outputs are written back into
 * op (out_items, out_marker), and the closure runs inside RevisionControl.Try, so the answer
 * callback always receives a Result code together with the same op instance.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using ICSharpCode.SharpZipLib.Zip;

using LitJson;

using vib;
using vim;

namespace amazon.lib
{
    public static partial class RevisionControl
    {
     public partial class MiscFilesWeb : vim.MiscFilesAPI.Web {

      public override void MiscFileOperationExec(SMiscFileOperation op, Action<Result, SMiscFileOperation> answer)
      {
        // Wraps all the work in a closure so that RevisionControl.Try can run it and turn a thrown
        // exception into a ResultInfo; every early return below is the final result.
        Func<ResultInfo> pred = delegate() 
        {
          ResultInfo res = new ResultInfo(Result.UnknownError);
          // Reconnect is a no-op that succeeds for every file type except viewpoints, and this
          // check comes before any login or connection check.
          if (op.code == SMiscFileOperation.Code.Reconnect && op.fileType != Project.FileType.VIEWPOINT)
            return new ResultInfo(Result.Success);

          // An operation with no bucket name has no cloud counterpart, so it is reported as
          // success without contacting the server.
          if(string.IsNullOrEmpty(op.projectReference.BucketName) != false) res.res = Result.Success;
          else if(UserInfo.IsLogin == false) res.res = Result.Unauthorized;
          else if(!Web.LastConnected || (op.project is BelbevikProject == false && (op.fileType == Project.FileType.TRACK || op.fileType == Project.FileType.SHEET ||
            (op.fileType == Project.FileType.SCREENSHOT && op.code == SMiscFileOperation.Code.PushSceneScreenshot)))) res.res = Result.Unauthorized;
          else
          {
            BelbevikProjectInfo prjInfo;

            // The header result is also stored in res, so every path below starts from a
            // successful res unless it changes it.
            ResultInfo r = res = BelbevikProject.GetHeader(op.projectReference, out prjInfo);

            if (r.res != Result.Success) return r;

            // A project header that grants no access level stops every file type here with
            // Forbidden.
            if (prjInfo.accessLevel == UserHelper.NoAccessValue) return new ResultInfo(Result.Forbidden);


            if (op.fileType == Project.FileType.VIEWPOINT)
            {
              // Add, Delete_Batch and Send read op.in_items, so a null list makes the operation
              // invalid.
              bool in_plus_null = (op.code == SMiscFileOperation.Code.Add || op.code == SMiscFileOperation.Code.Delete_Batch ||
                op.code == SMiscFileOperation.Code.Send) && op.in_items == null ? true : false;
              // Codes missing from this list (such as Change and Reconnect) must carry a viewpoint
              // in in_marker; the listed codes either use only the marker's id or take their input
              // elsewhere.
              bool in_marker_null = ((op.in_marker == null || op.in_marker.viewpoint == null) && !(
                op.code == SMiscFileOperation.Code.RetreiveEnumerate ||
                op.code == SMiscFileOperation.Code.GetChanges || op.code == SMiscFileOperation.Code.Remove ||
                op.code == SMiscFileOperation.Code.SetHomeViewpoint || op.code == SMiscFileOperation.Code.Add ||
                op.code == SMiscFileOperation.Code.Delete_Batch ||
                op.code == SMiscFileOperation.Code.Send)) ? true : false;

              if(in_marker_null || in_plus_null)
              {
                Log.Write("FAILED : {0} : null data", op);
                res.res = Result.InvalidData;
                return res;
              }


              switch(op.code)
              {

                case SMiscFileOperation.Code.Add:
                case SMiscFileOperation.Code.Change:
                case SMiscFileOperation.Code.Reconnect:
                case SMiscFileOperation.Code.Send:
                  res = addOrChangeViewpoint(op);
                  break;

                case SMiscFileOperation.Code.GetChanges:

                  // A negative belbevik_id means the viewpoint has no server id, so there is
                  // nothing to fetch and the result stays UnknownError.
                  if(op.in_marker.belbevik_id >= 0)
                  {
                    var data = Web.Request(Web.Methods.viewpointGet, out res,
                      Web.VIEWPOINT_ID_TAG, op.in_marker.belbevik_id.ToString());
                    if(res.res != 0) break;
                    int viewsCount;
                    SViewPoint vp = parseViewpoint(data, out viewsCount);
                    op.out_marker = new SMiscFileItem() { type = SMiscFileItem.TypeEnum.Viewponit, viewpoint = vp };
                    break;
                  }

                  res.res = Result.UnknownError;
                  break;

                case SMiscFileOperation.Code.Remove:
                  // Removing a viewpoint that was never stored on the server succeeds without
                  // making a request.
                  if(op.in_marker.belbevik_id >= 0)
                    Web.Request(Web.Methods.viewpointRemove, out res,
                      Web.VIEWPOINT_ID_TAG, op.in_marker.belbevik_id.ToString());
                  else res.res = Result.Success;
                  break;


                case SMiscFileOperation.Code.Delete_Batch:

                  // Only items that already have a server id are sent; items that were never
                  // uploaded are skipped silently.
                  JsonData js_ids = new JsonData();
                  foreach(SMiscFileItem item in op.in_items)
                    if(item.belbevik_id >= 0)
                      js_ids.Add(item.belbevik_id);

                  // A JsonData that was never added to keeps JsonType None, so if no item had a
                  // server id, no request is made and the result is success.
                  if(js_ids.GetJsonType() != LitJson.JsonType.None && js_ids.Count > 0)
                  {


                    JsonData response = Web.Request(Web.Methods.viewpointRemoveBatch,
                      out res, "project_id", op.projectReference.BucketName, "viewpoints",
                      JsonMapper.ToJson(js_ids));

                    if(res.res != 0)
                      break;

                    res = parseViewpointBatchResult(response, op);


                  }
                  else res.res = Result.Success;

                  break;


                case SMiscFileOperation.Code.RetreiveEnumerate:

                  {
                    JsonData js = Web.Request(Web.Methods.viewpointList, out res, "project_id", op.projectReference.BucketName);
                    if(res.res != 0)
                      break;

                    // Fills op with the viewpoint list, then re-reads the project header, because
                    // the header is where the home viewpoint id comes from.
                    getViews(op, js);

                    BelbevikProjectInfo homeInfo;
                    res = BelbevikProject.GetHeader(op.projectReference, out homeInfo);
                    if(res.res != Result.Success)
                      break;

                    // out_marker carries only the id of the home viewpoint, not its data.
                    op.out_marker = new SMiscFileItem() { belbevik_id = homeInfo.viewpoint };
                  }
                  break;

                case SMiscFileOperation.Code.SetHomeViewpoint:

                  // A viewpoint without a server id is uploaded first; that needs its data and a
                  // still-successful res, which here is the header result.
                  if(op.in_marker.belbevik_id < 0)
                  {
                    bool added = false;
                    if(op.in_marker.viewpoint == null) res.res = Result.InvalidData;
                    if(res.res == Result.Success)
                    {
                      res = addOrChangeViewpoint(op);
                      added = res.res == Result.Success;
                    }
                    if(!added)
                    {
                      Log.Write("FAILED Send SetHomeViewpoint : no belbevik_id ({0})", op.in_marker.Title);
                      break;
                    }
                  }

                  // Runs only when the marker already had a server id or the upload above
                  // succeeded.
                  res = changeHomeViewpoint(op.projectReference, op.in_marker.belbevik_id.ToString());
                  break;


                default:
                  RevisionControl.ErrorMessage = string.Format("Unexpected SMiscFileOperation.Code {0}", op);
                  res.res = Result.InvalidData;
                  break;
              }
              return res;
            }

            if(op.fileType == Project.FileType.SCREENSHOT)
            {
              if(op.code == SMiscFileOperation.Code.Remove)
              {
                // As with viewpoints, a screenshot without a server id is treated as already
                // removed.
                if(op.in_marker.belbevik_id >= 0)
                  Web.Request(Web.Methods.screenShotDelete, out res,
                    Web.SCREENSHOT_ID_TAG, op.in_marker.belbevik_id.ToString());
                else res.res = Result.Success;
              }

              else if(op.code == SMiscFileOperation.Code.RetreiveEnumerate)
              {
                JsonData js = Web.Request(Web.Methods.screenShotList, out res, Web.PROJECT_ID_TAG, op.projectReference.BucketName);
                if(res.res == Result.Success)
                {
                  op.out_items = new List<SMiscFileItem>();

                  foreach(JsonData item in js)
                  {
                    string title = (string)item["title"];
                    // Project preview images are stored as screenshots too, and they are left out
                    // of the list.
                    if(BelbevikProject.isProjectPreviewTitle(title))
                      continue;

                    JsonData js_tmp = item["url"];
                    DateTime created = default(DateTime);
                    JsonData jsd_tmp;
                    if(item.TryGetValue("created", out jsd_tmp))
                      created = getDate(jsd_tmp);

                    // Derives a stable Id from a hash of the small image link: the 64-bit hash is
                    // stored low byte first in the last eight bytes of a Guid whose other fields
                    // are zero. For example, a hash of 0x0102030405060708 gives the bytes 08 07 06
                    // 05 04 03 02 01.
                    ulong u_i = Hash.Long((string)js_tmp["small"]);
                    byte[] bytes_guid = new byte[8];
                    for(int i = 0; i < bytes_guid.Length; ++i)
                    {
                      bytes_guid[i] = (byte) u_i;
                      u_i >>= 8;
                    }
                    Guid gui = new Guid(0, 0, 0, bytes_guid);

                    SMiscFileItem file = new SMiscFileItem()
                    {
                      Id = gui.ToString(),
                      belbevik_id = item["id"].GetInt(),
                      Title = title,
                      previewImageLink = (string)js_tmp["small"],
                      fullImageLink = (string)js_tmp["original"],
                      created = created
                    };

                    op.out_items.Add(file);

                  }
                }
              }

              else if(op.code == SMiscFileOperation.Code.PushSceneScreenshot)
              {
                BelbevikProject p = op.project as BelbevikProject;
                res.res = p.putSceneScreenshot();
              }


              else res.res = Result.InvalidData;
            }
            else if(op.fileType == Project.FileType.TRACK || op.fileType == Project.FileType.SHEET) 
            {

              User user;
              Result ures = User.GetUser(null, out user, true, op.projectReference.BucketName);
              // Result values below Success are treated as failures of the user lookup and are
              // returned unchanged.
              if(ures<Result.Success)
                res.res = ures;
              else
              {
                Log.StartCounting();

                User user_f = user;
                BelbevikProject cloud_project_or_null = op.project as BelbevikProject;

                // This delegate runs inside S3Sample.ProcessExisting with the S3 connection flag;
                // Remove works for both tracks and sheets, while Remove_All works only for sheets.
                S3Sample.Func func = delegate()
                {
                  switch(op.code)
                  {
                    case SMiscFileOperation.Code.Remove :
                      if(op.fileType == Project.FileType.TRACK      )
                        return deleteTracks(op);
                      if(op.fileType == Project.FileType.SHEET      )
                        return deleteSheets(op);
                      return new ResultInfo(Result.NotImplemented);

                    case SMiscFileOperation.Code.Remove_All :
                      if(op.fileType == Project.FileType.SHEET      )
                        return deleteSheets(op);
                      return new ResultInfo(Result.NotImplemented);

                    case SMiscFileOperation.Code.RetreiveEnumerate :
                      ResultInfo changes = TrackOrSheetsGetChanges(op);
                      if(changes.res != Result.Success)
                        RevisionControl.ErrorMessage = changes.info;
                      return changes;

                    default :
                      RevisionControl.ErrorMessage = string.Format("Unexpected SMiscFileOperation.Code {0}", op);
                      return new ResultInfo(Result.InvalidData, RevisionControl.ErrorMessage);
                  }
                };

                res = S3Sample.ProcessExisting(user_f, cloud_project_or_null, func, S3Sample.ProcessFlags.ConnectS3, true, null, op.ToString());
              }
            }
            else
            {
              // Any other file type is logged but reported as success, so callers do not treat it
              // as an error.
              Log.Write("MiscFileOperationExec : unexpected op type: '{0}'",op);
              res.res = Result.Success;
            }

          }
          return res;
        };
 
        // The label passed to Try includes the operation's string form, which helps match log
        // lines to calls.
        ResultInfo result = RevisionControl.Try(pred, string.Format("MiscFileOperationExec : {0}",op));

        if(answer != null)
          answer(result.res, op);
      }


      /// <summary>
      /// Pairs an operation code with the web request parameters built for it.
      /// </summary>
      private class VPParams
      {
        public SMiscFileOperation.Code code;
        public Web.RequestParams prms;
      }
     }
    }
}
