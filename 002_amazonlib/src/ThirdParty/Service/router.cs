/*
 * Supplies the pipe name, computed once from a hash of the lowercased working folder, and the Msg
 * struct that carries typed, peer-addressed payloads through that pipe.
 */
using System;

namespace DorviLin
{
    public class Router
    {
        public const string EnvironmentVariable = "EVVIREL_CLIENT";

        static string _PIPE_NAME;
        public static string PIPE_NAME
        {
            get
            {
                // The name is computed on first read and then cached. Lowercasing the path first
                // means folders that differ only in letter case get the same name:
                // "$DorviLinPipe$" followed by the hash in decimal.
                if (string.IsNullOrEmpty(_PIPE_NAME))
                {
                    // gets an hash of the working folder to provide a stable name
                    var path = Utils.WindowsWorkingFolder().ToLowerInvariant();
                    ulong index = vim.Hash.Long(path);
                    _PIPE_NAME = "$DorviLinPipe$" + index.ToString();
                }
                return _PIPE_NAME;
            }
        }

        /// Message passed through the pipe
        public struct Msg
        {
            public const byte TYPE_DEFAULT = 0; // default, typically used to initialize clients
            public const byte TYPE_IMPORT = 1; // used to send a .vim file and load it
            public const byte TYPE_RPC = 62; // general message for script.vim
            public const byte TYPE_CONNECT = 63; // notify connect/disconnect
            public const byte TYPE_BROADCAST_BIT = 64; // broadcasted to everyone
            public const byte TYPE_ROUTE_BIT = 128; // sent to a specific peer_id
            /// <summary>
            /// The low six bits hold the base type, and bits 64 and 128 are flags. For example,
            /// TYPE_RPC | TYPE_BROADCAST_BIT is 126, and 126 &amp; TYPE_MASK gives back 62.
            /// </summary>
            public const byte TYPE_MASK = 63;

            public byte type; // one of TYPE_*
            /// <summary>
            /// Peer ids are single bytes, so they can take at most 256 distinct values, 0 to 255.
            /// </summary>
            public byte peer_id; // client that sent the message
            public byte src_peer_id; // used in case of retransmit to record original sender
            public byte dest_peer_id; // expected destination
            public byte[] buf; // payload serialize(Protobuf)

        }
    }
}
