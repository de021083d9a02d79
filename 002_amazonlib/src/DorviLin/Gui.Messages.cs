/*
 * Hand-written protobuf encoders for the GUI's small messages. Each message's SerializeToBytes
 * passes a lambda to GuiWire.Bytes, which runs it against a fresh memory stream and returns the
 * bytes written. Inside the lambda, fields are written in ascending field order through
 * GuiWire.String and GuiWire.Bool. Markers.FillFadeMarkersGet builds a request from a project, and
 * FadeMarkers.SerializeToBytes encodes that request. No decoders exist here, so these messages
 * only go out.
 */
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace DorviLin
{
    // RPC messages the export GUI (003 AppShareGUIMaster) sends to the local service and the viewer:
    // protobuf wire form, string fields length-delimited, flags as varints.
    static class GuiWire
    {
        /// <summary>
        /// Writes nothing at all for a null string, so the receiver sees the field as absent, not
        /// as an empty string.
        /// </summary>
        public static void String(Stream s, uint field, string value)
        {
            if (value == null) return;
            ProtocolParser.WriteKey(s, new Key(field, Wire.LengthDelimited));
            ProtocolParser.WriteString(s, value);
        }

        /// <summary>
        /// Unlike the string helper, a flag is always written, even when false.
        /// </summary>
        public static void Bool(Stream s, uint field, bool value)
        {
            // The key is (field << 3) | wire type; for checkDoClose (field 2, varint) that is one
            // byte, 16.
            ProtocolParser.WriteKey(s, new Key(field, Wire.Varint));
            ProtocolParser.WriteBool(s, value);
        }

        /// <summary>
        /// The stream exists only for the call: the writer fills it, ToArray copies its contents
        /// out, and the using block disposes it.
        /// </summary>
        public static byte[] Bytes(System.Action<Stream> write)
        {
            using (var ms = new MemoryStream())
            {
                write(ms);
                return ms.ToArray();
            }
        }
    }

    /// <summary>Asks the viewer opened for a revision check to close (checkDoClose) once the project is imported.</summary>
    public class MsgArgClose
    {
        public string project { get; set; }
        public bool checkDoClose { get; set; }

        public static byte[] SerializeToBytes(MsgArgClose instance)
        {
            // project is field 1 (key byte 10, length-delimited) and checkDoClose is field 2; a
            // null project leaves only the flag on the wire.
            return GuiWire.Bytes(s => { GuiWire.String(s, 1, instance.project); GuiWire.Bool(s, 2, instance.checkDoClose); });
        }
    }

    /// <summary>Names a project's revision on the viewer's side: the viewer peer's folder, the revision, the project folder, the current revision.</summary>
    public class MsgArgAppRev
    {
        public string peerFolder { get; set; }
        public string revName { get; set; }
        public string folderName { get; set; }
        public string currentRev { get; set; }

        public MsgArgAppRev(string peerFolder, string revName, string folderName, string currentRev)
        {
            this.peerFolder = peerFolder;
            this.revName = revName;
            this.folderName = folderName;
            this.currentRev = currentRev;
        }

        public static byte[] SerializeToBytes(MsgArgAppRev instance)
        {
            // The field numbers follow the constructor's parameter order, 1 to 4; any null member
            // is left out.
            return GuiWire.Bytes(s =>
            {
                GuiWire.String(s, 1, instance.peerFolder);
                GuiWire.String(s, 2, instance.revName);
                GuiWire.String(s, 3, instance.folderName);
                GuiWire.String(s, 4, instance.currentRev);
            });
        }
    }

    public static class Markers
    {
        /// <summary>What the viewer is asked for when the GUI loads a project's model and markers ("fade markers"): the project and its revision.</summary>
        public class FadeMarkersGet
        {
            public string project { get; set; }
            public string revision { get; set; }
        }

        /// <summary>Fills the request from the project: its folder and its current revision.</summary>
        public static void FillFadeMarkersGet(vib.Project project, out FadeMarkersGet fg)
        {
            fg = new FadeMarkersGet();
            fg.project = project.GetProjectReference().FolderName;
            // With no current revision, revision stays null, and the encoder below then omits
            // field 2.
            fg.revision = project.currentProjectRev != null ? project.currentProjectRev.Name : null;
        }
    }

    public static class FadeMarkers
    {
        public static byte[] SerializeToBytes(Markers.FadeMarkersGet instance)
        {
            // project goes in field 1 and revision in field 2, each skipped when null.
            return GuiWire.Bytes(s => { GuiWire.String(s, 1, instance.project); GuiWire.String(s, 2, instance.revision); });
        }
    }
}
