/*
 * Keeps the single connection to the local service and the set of apps seen through it. Init wires
 * the master app and router events; Begin loads the service and sends a master connect message.
 * The router then delivers connect messages, which mark the master online or add and remove mirror
 * apps, and data messages, which are routed by peer id. When the router drops, every app is told
 * about the loss of every app, itself included.
 */
using System;
using System.Collections.Generic;

namespace DorviLin
{
    public partial class ServiceClient
    {
        /// <summary>
        /// Created when the type is initialised; Init and Begin must still be called on it before
        /// it carries messages.
        /// </summary>
        static ServiceClient singleton = new ServiceClient();
        public static ServiceClient Singleton
        {
            get { return singleton; }
        }

        /// <summary>
        /// connected and wait_connect are plain fields, read by WaitConnect on another thread
        /// without locking.
        /// </summary>
        bool connected = false;
        public bool IsConnected { get { return connected; } }

        bool wait_connect = false;
        /// <summary>
        /// Polls every 10 ms until Begin's attempt succeeds or fails, or End or a router disconnect
        /// clears wait_connect. If no attempt is under way, it returns the current state at once.
        /// </summary>
        public bool WaitConnect()
        {
            while (wait_connect == true)
            {
                System.Threading.Thread.Sleep(10);
            }
            return connected;
        }

        /// <summary>
        /// The master plus every live mirror. The message and disconnect handlers change it under
        /// lock(this).
        /// </summary>
        public List<AppClient> apps = new List<AppClient>();

        /// <summary>
        /// Mirrors keyed by router peer id, kept in step with apps; the master is never in it.
        /// </summary>
        Dictionary<int, AppMirrorClient> appMap = new Dictionary<int, AppMirrorClient>();
        /// <summary>
        /// Returns null for an unknown id, including the master's own.
        /// </summary>
        public AppMirrorClient GetApp(int peer_id)
        {
            AppMirrorClient app = null;
            appMap.TryGetValue(peer_id, out app);
            return app;
        }

        // AppClient
        public AppMasterClient appMaster;

        //AppMirrorClient
        Func<MsgConnect, AppMirrorClient> newAppMirror;
        /// <summary>
        /// Chooses a mirror class by config.type; all the listed CAD types share one class, and
        /// other types fall back to the plain mirror. A message without a config yields null, and
        /// router_OnInputMsg then skips that app.
        /// </summary>
        public static AppMirrorClient NewAppMirror(MsgConnect msgConnect)
        {
            if (msgConnect.config != null)
            {
                switch (msgConnect.config.type)
                {
                    case AppType.Share: 
                        return new AppShareMirrorClient(msgConnect.router_id, msgConnect.config);

                    case AppType.Console: 
                        return new AppConsoleMirrorClient(msgConnect.router_id, msgConnect.config);

                    case AppType.Viewer:
                        return new AppViewerMirrorClient(msgConnect.router_id, msgConnect.config);

                    case AppType.Editor:
                        return new AppEditorMirrorClient(msgConnect.router_id, msgConnect.config);

                    case AppType.Revit:
					case AppType.Autocad:
                    case AppType.Navisworks:
					case AppType.NavisworksClashes:
                    case AppType.Archicad:
                    case AppType.Sketchup:
                    case AppType.ImportFBX:
                    case AppType.ImportIFC:
                    case AppType.ObjectDxf: case AppType.Stp: case AppType.Rhino: case AppType.Iges: case AppType.Civil3D: case AppType.Inventor: case AppType.cad2d: case AppType.cad3d: case AppType.cadViewer2d: case AppType.cadViewer3d:
                        return new AppCadMirrorClient(msgConnect.router_id, msgConnect.config);

                    default:
                        return new AppMirrorClient(msgConnect.router_id, msgConnect.config);
                }
            }
            return null;
        }

        public RouterClient router = new RouterClient();
        /// <summary>
        /// Must run before Begin: it sets the master, chooses the mirror factory, subscribes to
        /// router events and puts the master first in apps.
        /// </summary>
        public void Init(AppMasterClient appMaster, Func<MsgConnect, AppMirrorClient> newAppMirror = null)
        {
            this.appMaster = appMaster;

            if (newAppMirror == null)
            {
                this.newAppMirror = NewAppMirror;
            }
            else
            {
                this.newAppMirror = newAppMirror;
            }

            router.OnInputMsg += router_OnInputMsg; 
            router.OnDisconnect += router_OnDisconnect;

            apps.Add(appMaster);
        }

        /// <summary>
        /// On success, sends a master connect message carrying the master's config and the
        /// EVVIREL_CLIENT process variable, and wait_connect stays set until the reply arrives. On
        /// failure it is cleared at once. result reports only the router link, not the master
        /// handshake.
        /// </summary>
        public void Begin(int timeoutSec, string pathToService = "", Action<bool> result = null)
        {
            wait_connect = true;

            Action<bool> resFunc = delegate(bool res)
            {
                if (res == true)
                {
                    SLog.Write("ServiceClient: Connecting...");

                    MsgConnect msgConnect = new MsgConnect
                    {
                        config = appMaster.config,
                        connect = true,
                        master = true,
                        environment = Environment.GetEnvironmentVariable("EVVIREL_CLIENT", EnvironmentVariableTarget.Process)
                    };

                    Router.Msg msg = new Router.Msg
                    {
                        buf = MsgConnect.SerializeToBytes(msgConnect),
                        type = 63
                    };

                    router.write(msg);
                }
                else
                {
                    wait_connect = false;
                    SLog.Write("ServiceClient: Not Connected");
                }

                if (result != null) result(res);
            };

            SLog.Write("ServiceClient: Start Connecting...");
            router.LoadServiceAndConnect(timeoutSec, pathToService, resFunc);
        }

        /// <summary>
        /// Clears both flags so a thread in WaitConnect returns false, then stops the router.
        /// </summary>
        public void End()
        {
            connected = false;
            wait_connect = false;
            router.Stop();
        }

        /// <summary>
        /// Snapshots apps and empties both collections under lock, then outside the lock calls each
        /// app's OnDisconnected once per app. A master with two mirrors gives nine calls.
        /// </summary>
        void router_OnDisconnect()
        {
            connected = false;
            wait_connect = false;

            List<AppClient> conn_apps;
            lock(this)
            {
                conn_apps = new List<AppClient>(apps);
                apps.Clear();
                appMap.Clear();
            }

            foreach (AppClient app in conn_apps)
            {
                foreach (AppClient to_app in conn_apps)
                {
                    app.OnDisconnected(to_app);
                }
            }
        }

        /// <summary>
        /// Everything runs under lock(this), so app callbacks invoked from here run with that lock
        /// held.
        /// </summary>
        void router_OnInputMsg(Router.Msg msg)
        {
            lock (this)
            {
                if (msg.type == 63)
                {
                    MsgConnect msgConnect = MsgConnect.Deserialize(msg.buf);
                    // A master reply is taken only once per connection. It sets the master's peer
                    // id from router_id, then reports the master as connected to itself.
                    if (msgConnect.master == true)
                    {
                        if(connected == false && msgConnect.connect == true)
                        {
                            SLog.Write("ServiceClient: Connected");
                            connected = true;
                            wait_connect = false;

                            appMaster.peer_id = msgConnect.router_id;

                            appMaster.OnConnected(appMaster);
                        }
                    }
                    else
                    {
                        if (connected == true)
                        {
                            if (msgConnect.connect == true)
                            {
                                // A repeated connect for a known id is ignored. A new mirror is
                                // added to both collections before the master is told, and an
                                // exception from OnStart is logged without undoing the add.
                                if (appMap.ContainsKey(msgConnect.router_id) == false)
                                {
                                    AppMirrorClient mirrorApp = newAppMirror(msgConnect);
                                    if (mirrorApp != null)
                                    {
                                        apps.Add(mirrorApp);
                                        appMap.Add(mirrorApp.peer_id, mirrorApp);
                                        appMaster.OnConnected(mirrorApp);

                                        try
                                        {
                                            mirrorApp.OnStart();
                                        }
                                        catch (Exception ex)
                                        {
                                            SLog.Error("{0}", ex.ToString());
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // The mirror is removed first and told about its own loss, then
                                // every remaining app is told, and OnEnd runs last.
                                AppMirrorClient mirrorApp;
                                if (appMap.TryGetValue(msgConnect.router_id, out mirrorApp) == true)
                                {
                                    mirrorApp.isConnected = false;
                                    apps.Remove(mirrorApp);

                                    appMap.Remove(mirrorApp.peer_id);

                                    mirrorApp.OnDisconnected(mirrorApp);

                                    foreach (AppClient app in apps)
                                    {
                                        app.OnDisconnected(mirrorApp);
                                    }

                                    try
                                    {
                                        mirrorApp.OnEnd();
                                    }
                                    catch (Exception ex)
                                    {
                                        SLog.Error("{0}", ex.ToString());
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Dropped while not connected, or when the destination is neither the master
                    // nor a known mirror. Also dropped when the source is not a known mirror,
                    // which includes the master's own id.
                    if (connected == true)
                    {
                        AppClient dest_app;
                        if (msg.peer_id == appMaster.peer_id)  // msg to master client
                        {
                            dest_app = appMaster;
                        }
                        else
                        {
                            AppMirrorClient mirror_app;
                            if (appMap.TryGetValue(msg.peer_id, out mirror_app) == false) // wrong destination id
                            {
                                return;
                            }
                            dest_app = mirror_app;
                        }

                        AppMirrorClient src_app;
                        if (appMap.TryGetValue(msg.src_peer_id, out src_app) == true)
                        {
                            dest_app.OnInputMsg(src_app, msg);
                        }
                    }
                }
            }
        }
    }
}
