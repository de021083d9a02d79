/*
 * Plain-field argument classes for the uploader's RPC tasks, sent as UTF-8 JSON through LitJson's
 * JsonMapper. The same object travels both ways: the caller fills the input fields, and the answer
 * comes back in result and result_info.
 */
using System.Collections.Generic;
using System.Text;
using LitJson;

namespace DorviLin
{
    /// <summary>The arguments and answer of the uploader's tasks (upload a new project, sync, convert) on the RPC link.</summary>
    public class UpdaterArgs
    {
        /// <summary>
        /// The cr_ fields and the fields after them are inputs, and result and result_info are
        /// outputs; JsonMapper writes all public fields, so inputs go out with the answer too.
        /// </summary>
        public string cr_name;
        public int cr_lic_id;
        public string cr_lic_name;
        public int cr_lic_role;
        public string cr_lic_region;
        public bool cr_lic_frozen;
        public bool cr_is_cloud;
        public string cr_shared_location_path;
        public bool cr_is_full_scene;

        public string folder;
        public string bucket;
        public int revision;
        public string shared_location_path;
        public bool update_only;
        public bool convert_viewer;

        public int result;
        public string result_info;

        public static byte[] SerializeToBytes(UpdaterArgs args)
        {
            return Encoding.UTF8.GetBytes(JsonMapper.ToJson(args));
        }

        public static UpdaterArgs Deserialize(byte[] data)
        {
            // The bytes are read as UTF-8 JSON, matching SerializeToBytes.
            return JsonMapper.ToObject<UpdaterArgs>(Encoding.UTF8.GetString(data));
        }
    }

    /// <summary>The arguments and answer of the uploader's download task (answer: result and the response headers).</summary>
    public class DownloaderArgs
    {
        public string url;
        public string filename;
        public int timeout;
        /// <summary>
        /// numAttemps starts at -1, and priority starts at 1, the value of RPC.PriorityNormal.
        /// </summary>
        public int numAttemps = -1;
        public int priority = 1;

        public int result;
        public string result_info;
        public List<string> names;
        public List<string> values;

        public static byte[] SerializeToBytes(DownloaderArgs args)
        {
            return Encoding.UTF8.GetBytes(JsonMapper.ToJson(args));
        }

        public static DownloaderArgs Deserialize(byte[] data)
        {
            return JsonMapper.ToObject<DownloaderArgs>(Encoding.UTF8.GetString(data));
        }
    }
}
