/*
 * Root of the app model on the service link. AppClient is the callback surface: connect,
 * disconnect and incoming message. AppCommon adds what every side needs to talk: an id, a config,
 * an RPC channel and posting. All posts go through the static, assignable Send hook, so one
 * assignment reroutes every app. Incoming viewer notices go to the viewer mirror, and RPC traffic
 * goes to the link that waits for it.
 */
using System;
using System.Collections.Generic;

namespace DorviLin
{
    /// <summary>An app on the service's link: this process's master, or a mirror of another app.</summary>
    public abstract class AppClient
    {
        public virtual void OnConnected(AppClient app)
        {
        }

        public virtual void OnDisconnected(AppClient app)
        {
        }

        /// <summary>A message from the app src to this one.</summary>
        public virtual void OnInputMsg(AppMirrorClient src, Router.Msg msg)
        {
        }
    }

    /// <summary>
    /// What the master and the mirrors share: the peer id on the service's link, the config, the RPC link
    /// and the posting of messages. Messages go out through Send (the service client's router by default).
    /// </summary>
    public class AppCommon : AppClient
    {
        public int peer_id;
        public bool isConnected;
        public AppConfig config;
        public RPC rpc;

        /// <summary>Writes a message on the service's link.</summary>
        public static Func<Router.Msg, bool> Send = msg => ServiceClient.Singleton.router.write(msg);

        public AppCommon(AppConfig config)
        {
            this.config = config;
            rpc = new RPC(this);
        }

        public int PeerID
        {
            get { return peer_id; }
        }

        public virtual bool IsConnected
        {
            get { return isConnected; }
        }

        public AppMasterClient AppMaster
        {
            get { return ServiceClient.Singleton.appMaster; }
        }

        /// <summary>The connected app with that peer id (the master or a mirror), or null.</summary>
        public static AppCommon ByPeerID(int peer_id)
        {
            var master = ServiceClient.Singleton.appMaster;
            if (master != null && master.peer_id == peer_id)
                return master;
            // The master is checked first; any other id is looked up through the service client.
            return ServiceClient.Singleton.GetApp(peer_id);
        }

        /// <summary>Posts a message; the master stamps itself as its sender.</summary>
        public void Post(Router.Msg msg)
        {
            var master = AppMaster;
            // Whenever a master exists, both ids are the master's, even when a mirror posts. Ids
            // are cut to one byte, so 300 would go out as 44.
            int self = master != null ? master.peer_id : peer_id;
            msg.peer_id = (byte)self;
            msg.src_peer_id = (byte)self;
            Send(msg);
        }

        /// <summary>Posts a payload of a type to an app (a mirror posts to its own app by default).</summary>
        public void Post(byte[] buf, int type, AppCommon to_app = null, bool include_server_mirror = false)
        {
            // A mirror given no target posts to the app it mirrors; the master given no target
            // broadcasts.
            AppCommon to = to_app ?? (this is AppMirrorClient ? this : null);
            if (to == null)
            {
                PostBroadcast(buf, type);
                return;
            }
            // The type keeps only its TYPE_MASK bits and gains the route bit, and the destination
            // is the target's peer id.
            Post(new Router.Msg
            {
                type = (byte)((type & Router.Msg.TYPE_MASK) | Router.Msg.TYPE_ROUTE_BIT),
                buf = buf,
                dest_peer_id = (byte)to.PeerID
            });
        }

        /// <summary>Posts a payload of a type to every app on the link.</summary>
        public void PostBroadcast(byte[] buf, int type)
        {
            // Same masking as a routed post, but with the broadcast bit and no destination.
            Post(new Router.Msg
            {
                type = (byte)((type & Router.Msg.TYPE_MASK) | Router.Msg.TYPE_BROADCAST_BIT),
                buf = buf
            });
        }

        /// <summary>RPC messages: requests to this process go to the master's link; answers to the link that waits for them.</summary>
        public override void OnInputMsg(AppMirrorClient src, Router.Msg msg)
        {
            var viewer = src as AppViewerMirrorClient;
            // A default-type message with a body from a viewer mirror is a viewer notice, not RPC.
            if ((msg.type & Router.Msg.TYPE_MASK) == Router.Msg.TYPE_DEFAULT && viewer != null && msg.buf != null)
            {
                viewer.onViewerMsg(MsgViewer.Deserialize(msg.buf));
                return;
            }
            if ((msg.type & Router.Msg.TYPE_MASK) != Router.Msg.TYPE_RPC)
                return;
            MsgRPC msgRPC = MsgRPC.Deserialize(msg.buf);
            RPC link = rpc;
            // An answer to a call made through the sender's own link is matched there; anything
            // else, requests included, goes to this app's link.
            if (src != null && src.rpc.IsWaiting(msgRPC))
                link = src.rpc;
            link.OnInputMsgRPC(src, msg, msgRPC);
        }

        public override void OnDisconnected(AppClient app)
        {
            var common = app as AppCommon;
            if (common != null)
            {
                // The departed app is passed to this app's RPC link; AppClients that are not
                // AppCommon are ignored.
                rpc.OnDisconnected(common);
            }
        }
    }
}
