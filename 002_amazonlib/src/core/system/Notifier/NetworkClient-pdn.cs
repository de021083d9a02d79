/*
 * Keeps one WebSocket connection to a notification server alive. It authenticates with a secret
 * fetched at login, joins the room requested through UserInfo project events, and relays room
 * membership, player properties, camera-share commands, camera positions and marker, viewpoint and
 * project operations. WebSocketSharp callbacks run on library threads and only queue work.
 * Incoming messages go into socket_input, and all state changes happen when the host calls Update,
 * which runs updateState, drains the queue and checks the keep-alive timeout. A thread-pool wake
 * guard pings the server every intervalWake milliseconds and flags a timeout that Update turns
 * into a disconnect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using Amazon.Util;
using vim;
using WebSocketSharp;
using Notifier.protocol;

namespace amazon.lib.Notifier
{
    /// <summary>
    /// Holds the connection state machine, the local player and user, the current room and the
    /// camera-share bookkeeping; subclasses supply camera and UI behaviour through the protected
    /// virtual hooks.
    /// </summary>
    public class NetworkBaseClient
    {
        /// <summary>
        /// Only the first instance constructed becomes Instance; later instances work on their own
        /// but never replace it.
        /// </summary>
        public NetworkBaseClient() {
            if (Instance == null) {
                Instance = this;
            }
            uniqueGuid = Guid.NewGuid().ToString();
            // init calls the virtual CreateUser, so a subclass override runs before the subclass
            // constructor body has run.
            init();
        }

        /// <summary>
        /// Set once by the first constructor call and never cleared.
        /// </summary>
        public static NetworkBaseClient Instance { get; private set;}

		#region ClientState

		/// <summary>
		/// Assigning the current value is a no-op, so OnStateChanged only fires on a real
		/// transition, and PrevState always holds the state before the latest change.
		/// </summary>
		public ClientState State
		{
			get { return state; }
			private set {
				if (state != value) {
					prev_state = state;
					state = value;
					OnStateChanged (prev_state, value);
				}
			}
		}

		public ClientState PrevState
		{
			get { return prev_state; }
		}

		/// <summary>
		/// Both conditions are needed: State can be Joined while OnStateChanged is still running,
		/// and the room is cleared when Joined is left.
		/// </summary>
		public bool IsReady
		{
			get { return State == ClientState.Joined && CurrentEvvirelRoom != null; }
		}

		/// <summary>
		/// True for every state except these three, so Disconnecting still counts as connected.
		/// </summary>
		public bool IsConnected
		{
			get { return State != ClientState.Uninitialized && State != ClientState.Connecting && State != ClientState.Disconnected; }
		}

		/// <summary>
		/// Lock-free add and remove: the delegate is rebuilt from a snapshot and swapped in with
		/// CompareExchange, retrying if another thread changed the field in between. The other
		/// events in this class use the same loop.
		/// </summary>
		public event Action OnRoomReadyEstablished {
			add {
				Action handler;
				Action newvalue;
				do {
					handler = roomReadyEstablished;
					newvalue = handler;
					newvalue += value;
				} while ((object)System.Threading.Interlocked.CompareExchange<Action>(ref roomReadyEstablished, newvalue, handler) != (object)handler);
			}
			remove {
				Action handler;
				Action newvalue;
				do {
					handler = roomReadyEstablished;
					newvalue = handler;
					newvalue -= value;
				} while ((object)System.Threading.Interlocked.CompareExchange<Action>(ref roomReadyEstablished, newvalue, handler) != (object)handler);
			}
		}

		public event Action OnRoomReadyLost {
			add {
				Action handler;
				Action newvalue;
				do {
					handler = roomReadyLost;
					newvalue = handler;
					newvalue += value;
				} while ((object)System.Threading.Interlocked.CompareExchange<Action>(ref roomReadyLost, newvalue, handler) != (object)handler);
			}
			remove {
				Action handler;
				Action newvalue;
				do {
					handler = roomReadyLost;
					newvalue = handler;
					newvalue -= value;
				} while ((object)System.Threading.Interlocked.CompareExchange<Action>(ref roomReadyLost, newvalue, handler) != (object)handler);
			}
		}

		/// <summary>
		/// Fresh per instance; opUnique sends it after every successful authentication.
		/// </summary>
		private string uniqueGuid;

        private ClientState state;
        private ClientState prev_state;

		private Action roomReadyEstablished;
        private Action roomReadyLost;

        /// <summary>
        /// Target room set by ChangeRoom; null or empty means "be in no room". updateState compares
        /// it with RoomName each Update to join, switch or leave.
        /// </summary>
        private string requestRoomName;

		#endregion

		#region LocalUser

		public NetworkUser LocalUser { get; protected internal set; }

		public EvvirelPlayer LocalEvvirelPlayer { get; protected internal set; }

		public EvvirelRoom CurrentEvvirelRoom { get; protected internal set; }

		public virtual NetworkUser CreateUser(string userId, string firstName, string lastName, string avatarUrl, string eMail)
		{
			return new NetworkUser (userId, firstName, lastName, avatarUrl, eMail);
		}

		public String RoomName
		{
			get
			{
				if (CurrentEvvirelRoom == null) {
					return null;
				}
				else {
					return CurrentEvvirelRoom.Name;
				}
			}
		}

		#endregion

		#region Network

		/// <summary>
		/// Replaced by login with the user's notification host and port before every connect.
		/// </summary>
		public String ServerAddress = "ws://localhost:8888";
        /// <summary>
        /// socket_init compares ServerAddress with this value to decide whether the existing socket
        /// can be reused; clearing it forces a new socket.
        /// </summary>
        private String prevServerAdderss = "";

        /// <summary>
        /// Filters DebugMsg(LogLevel, string) and is copied into the socket's log level only when a
        /// new socket is created.
        /// </summary>
        public LogLevel logLevel = WebSocketSharp.LogLevel.Warn;

        /// <summary>
        /// Minimum gap in milliseconds between connect attempts in updateState.
        /// </summary>
        public const int intervalConnect = 2000;

        /// <summary>
        /// Keep-alive period in milliseconds; one wake reply must arrive within this time or the
        /// connection is dropped.
        /// </summary>
        public const int intervalWake = 15000;
        /// <summary>
        /// Minimum gap in milliseconds between OnPostCameraPosition calls in Update.
        /// </summary>
        public const int intervalMove = 100;

        /// <summary>
        /// Starts a full intervalConnect in the past, so the first connect attempt waits only until
        /// the strict "greater than" check in updateState passes.
        /// </summary>
        private int lastConnect = Environment.TickCount - intervalConnect;
		private int lastMove = Environment.TickCount;


        /// <summary>
        /// Reused across reconnects while ServerAddress is unchanged, and replaced otherwise; see
        /// socket_init.
        /// </summary>
        private WebSocketSharp.WebSocket socket;
        /// <summary>
        /// Identity token for the current connection attempt. The wake guard thread compares by
        /// reference and exits once it no longer matches, so replacing or nulling this field
        /// retires any running guard.
        /// </summary>
        private object socket_id;


        /// <summary>
        /// Subclasses can return false to stop Update from doing any connection work.
        /// </summary>
        protected virtual bool IsConnectionEnable
		{
			get { return true; }
		}


        public virtual void DebugMsg(string msg)
        {
            Log.Write("NetworkClient: {0}", msg);
        }
        /// <summary>
        /// Forwards only messages whose level is at least logLevel.
        /// </summary>
        public void DebugMsg(LogLevel _logLevel, string msg)
        {
            if (_logLevel >= logLevel) {
                DebugMsg(msg); 
            }
        }


        /// <summary>
        /// Elapsed ticks that survive Environment.TickCount wrapping negative. Both values are
        /// masked into 0..int.MaxValue. For example, prev = 2147483600 and cur = 40 give 40 +
        /// (2147483647 - 2147483600) = 87.
        /// </summary>
        private static int DeltaTicks(int cur, int prev) {
			// Clearing the sign bit keeps the subtraction from overflowing when TickCount has
			// turned negative.
			cur &= int.MaxValue;
			prev &= int.MaxValue;

			if (cur >= prev) {
				return cur - prev;
			}
			else {
				return cur + (int.MaxValue - prev);
			}
		}

		#endregion

		#region Socket

		/// <summary>
		/// The socket callbacks fire on WebSocketSharp threads, so each one only queues its work
		/// onto MainThreadActions instead of touching state directly.
		/// </summary>
		private void socket_OnOpen(object sender, EventArgs args)
		{
			MainThreadActions.Add(() => {
				DebugMsg(LogLevel.Info, "socket_OnOpen");

				onSocketOpen();
			});
		}

		private void socket_OnClose(object sender, CloseEventArgs e)
		{
			MainThreadActions.Add(() => {
				DebugMsg(LogLevel.Info, "socket_OnClose");
				
				onSocketClose();
			});
		}

		private void socket_OnError(object sender, WebSocketSharp.ErrorEventArgs e)
		{
			MainThreadActions.Add(() => {
				DebugMsg(LogLevel.Warn, "socket_OnError: "+e.Message);
				
				onSocketError();
			});
		}

		/// <summary>
		/// Runs on the socket thread. Text frames are ignored. A message with neither operation nor
		/// eventCode is a wake reply and signals the guard at once, so the keep-alive timing does
		/// not depend on how often Update runs. Every other message is queued for socket_Update.
		/// </summary>
		private void socket_OnMessage(object sender, MessageEventArgs e)
		{
            try
            {
				if (e.IsBinary) {

					Msg msg = Msg.Deserialize(e.RawData);
			
					if (msg.operation == null && msg.eventCode == null) {
						wakeGuard_on_wake_msg();
					}
					else {
						// socket_input is shared with socket_Update on the other thread, so it is
						// always touched under its own lock.
						lock (socket_input) {
							socket_input.AddLast(msg);
						}
					}
				}
            }
            catch (Exception ex)
            {
                // The text is built here because ex stays valid inside the queued closure, and the
                // log call runs later from the queue.
                string text = "socket_OnMessage Exception " + ex.ToString();
				MainThreadActions.Add(() => {
					DebugMsg(LogLevel.Warn, text);
				});
            }
		}

		#endregion

		#region Socket Send / Update

		private object socket_send_lock = new object();

		/// <summary>
		/// Serializes outside the lock and sends under socket_send_lock, which the wake guard,
		/// socket_init and socket_delete also take. A send therefore never overlaps a close or a
		/// guard ping. Any exception, including a null socket, is only logged.
		/// </summary>
		private void socket_send(Msg msg)
		{
            try
            {
                byte[] bytes;

                bytes = Msg.SerializeToBytes(msg);

                lock (socket_send_lock)
                {
                    socket.Send(bytes);
				}
            }
            catch (Exception ex)
            {
				DebugMsg(LogLevel.Error, "socket_send: " + ex.Message);
			}
        }

		/// <summary>
		/// FIFO of decoded messages, filled on the socket thread and drained in Update.
		/// </summary>
		private LinkedList<Msg> socket_input = new LinkedList<Msg>();

		/// <summary>
		/// Takes one message per lock so handlers run without holding socket_input. An exception in
		/// one handler is logged and the rest of the queue is still processed in order.
		/// </summary>
		private void socket_Update()
		{
			while (true) {
				Msg msg = null;

				lock (socket_input) {
					if (socket_input.Count > 0) {
						msg = socket_input.First.Value;

						socket_input.RemoveFirst();
					}
				}

				if (msg == null) {
					break;
				}

				try {
					onSocketMessage(msg);
				}
				catch (Exception ex) {
					DebugMsg(LogLevel.Warn, ex.ToString());
				}
			}
		}

		/// <summary>
		/// Library log lines go through the unfiltered DebugMsg overload; the socket's own
		/// Log.Level already decides what reaches here.
		/// </summary>
		private void socket_Log(LogData logData, String message)
		{
            var text1 = logData.Message;

			MainThreadActions.Add(() => {
				DebugMsg(text1);
			});
		}

		/// <summary>
		/// Unhooks all handlers before closing, so the close of a discarded socket cannot queue
		/// onSocketClose for the client. It then stops the wake guard and clears socket_id.
		/// </summary>
		private void socket_delete()
		{
			if (socket != null) {
				lock (socket_send_lock) {
                    socket.OnMessage -= socket_OnMessage;
					socket.OnOpen -= socket_OnOpen;
					socket.OnClose -= socket_OnClose;
					socket.OnError -= socket_OnError;
					socket.Log.Output = null;

					// Close is attempted only in Connecting or Open; the socket is dropped either
					// way.
					if (socket.ReadyState == WebSocketState.Connecting || socket.ReadyState == WebSocketState.Open) {
						try {
							socket.Close();
						}
						catch (Exception ex) {
							DebugMsg(LogLevel.Warn, ex.ToString());
						}
					}

					socket = null;

					socket_id = null;

					wakeGuard_stop();
				}
			}
		}

		/// <summary>
		/// Applies Web.ProxySettings to the current socket; it must be called after socket is
		/// assigned.
		/// </summary>
		private void socket_setProxy()
		{
			if (Web.ProxySettings.IsValid && Web.ProxySettings.IsOn)
			{
				try {
					string proxy = Web.ProxySettings.host + ":" + Web.ProxySettings.port;
					if (!proxy.StartsWith ("http://", StringComparison.InvariantCultureIgnoreCase)) {
						proxy = "http://" + proxy;
					}
					socket.SetProxy(proxy, Web.ProxySettings.UserName, Web.ProxySettings.Password);

					DebugMsg(LogLevel.Info, string.Format("Set Proxy : '{0}'", proxy));
				}
				catch (Exception ex)
				{
					DebugMsg(LogLevel.Error, ex.ToString());
				}
			}
			else
			{
				// Passing nulls turns off any proxy left on a reused socket.
				socket.SetProxy(null,null,null);
				DebugMsg(LogLevel.Info, string.Format("Set Proxy OFF"));
			}
		}

		/// <summary>
		/// Prepares socket for opConnect. If ServerAddress is unchanged, the old socket is closed
		/// and kept, with a new socket_id. Otherwise, or if that close throws, the socket is
		/// rebuilt from scratch with handlers, logging, certificate callback and proxy. Either path
		/// clears wakeGuard_is_timeout.
		/// </summary>
		private void socket_init()
		{
			// prevServerAdderss is empty until a socket has been built, and login always sets a
			// non-empty host, so this branch only runs after a socket exists.
			if (String.Equals (ServerAddress, prevServerAdderss)) {
				bool need_new = true;
				if (socket.ReadyState == WebSocketState.Connecting || socket.ReadyState == WebSocketState.Open) {
					// Close and error handlers are detached during this close so it does not queue
					// onSocketClose and flip the fresh Connecting state to Disconnected.
					socket.OnClose -= socket_OnClose;
					socket.OnError -= socket_OnError;

                    try {
						lock (socket_send_lock) {
							socket.Close();
						}
					}
					catch (Exception ex) {
						DebugMsg(LogLevel.Warn, ex.ToString());
						// If the close failed, the socket is not reused and the full rebuild below
						// runs instead.
						need_new = false;
					}

					socket.OnClose += socket_OnClose;
					socket.OnError += socket_OnError;
				}
				// New socket_id and wakeGuard_stop together end the previous guard thread before
				// opConnect and a later onSocketOpen start a new one.
				if (need_new) {
					socket_id = new object();
					wakeGuard_stop();
					socket_setProxy();
					wakeGuard_is_timeout = false;
					return;
				}
			}

			socket_delete();

			socket = new WebSocket(ServerAddress);

			socket_id = new object();
			prevServerAdderss = ServerAddress;

			// Sets the library's wait time to one second.
			socket.WaitTime = TimeSpan.FromSeconds(1);

			socket.OnMessage += socket_OnMessage;
			socket.OnOpen += socket_OnOpen;
			socket.OnClose += socket_OnClose;
			socket.OnError += socket_OnError;

  			socket.Log.Output = socket_Log;
			socket.Log.Level = logLevel;

			// Only for secure addresses, and only when running under UnityHelper.UnityRuntime with
			// a global callback set: the ServicePointManager certificate callback is copied onto
			// this socket's SSL configuration.
			if (ServerAddress.StartsWith("wss:")) {
                if (UnityHelper.UnityRuntime && ServicePointManager.ServerCertificateValidationCallback != null)
                {
                    socket.SslConfiguration.ServerCertificateValidationCallback = ServicePointManager.ServerCertificateValidationCallback;
                }
            }

			socket_setProxy();

            wakeGuard_is_timeout = false;
		}

		#endregion

		#region WakeGuard

		/// <summary>
		/// Thread-pool loop bound to one socket_id. Each round sends an empty Msg as a ping and
		/// waits up to intervalWake for wakeGuard_event. If a reply signals the event, it sleeps
		/// out the rest of the period and pings again. If nothing arrives, it sets
		/// wakeGuard_is_timeout and exits. It also exits when socket_id changes, the socket is not
		/// Open, or a send fails.
		/// </summary>
		private void wakeGuard_run(object _socket_id)
		{
            // A guard queued for an older connection exits before sending anything.
            if (_socket_id != socket_id) { 
                return;
            }
			while (true) {
                try
                {
					// An empty Msg has neither operation nor eventCode; socket_OnMessage treats a
					// reply of that shape as the wake signal.
					var bytes = Msg.SerializeToBytes(new Msg());
					lock (socket_send_lock) {
                        // Checked under the send lock so a concurrent socket_delete or socket_init
                        // cannot swap the socket between this check and Send.
                        if (
							_socket_id != socket_id || 
							socket.ReadyState != WebSocketState.Open)
                        {
							return;
                        }

                        socket.Send(bytes);
                    }
                }
                catch (Exception ex)
                {
					MainThreadActions.Add (() => {
						DebugMsg (LogLevel.Error, "WakeGuard socket_send Exception: " + ex.Message);
					});
                    break;
				}
				var wake_tick = Environment.TickCount;
				// An AutoResetEvent Set is consumed by this wait. wakeGuard_stop also signals it,
				// so the socket_id check after waking separates a stop from a real reply.
				if (wakeGuard_event.WaitOne(intervalWake)) {
					if (_socket_id != socket_id) {
						return;
					}
					var tick1 = Environment.TickCount;
					// Keeps pings at least a period apart. A reply after 3000 ms leaves 15000 -
					// 3000 = 12000 ms to wait before the next ping. A reply arriving during that
					// wait ends it early, and the loop pings again.
					var delta = intervalWake - DeltaTicks(tick1,wake_tick);
					if(delta>0){
						wakeGuard_event.WaitOne(delta);
						if(_socket_id!=socket_id){
							break;
						}
					}
				}
				else {
					// Timed out. A stale guard leaves the flag alone; the current guard raises it
					// for checkTimeoutWake to act on.
					if (_socket_id != socket_id) {
						return;
					}
					wakeGuard_is_timeout = true;
					return;
				}
			}
		}

		/// <summary>
		/// Reset drops any leftover signal from a previous connection, so the first wait measures a
		/// real reply. The guard is bound to the socket_id current at this moment.
		/// </summary>
		private void wakeGuard_start()
		{
			wakeGuard_is_timeout = false;

			wakeGuard_event.Reset();
			ThreadPool.QueueUserWorkItem(new WaitCallback(wakeGuard_run), socket_id);
		}

		/// <summary>
		/// Signalling alone only ends the wait; the guard stops because socket_id has also been
		/// replaced or cleared by the callers.
		/// </summary>
		private void wakeGuard_stop()
		{
			wakeGuard_event.Set();
		}

		private AutoResetEvent wakeGuard_event = new AutoResetEvent(false);

		private void wakeGuard_on_wake_msg()
		{
			wakeGuard_event.Set();
		}

		#endregion

		#region Client Operations

		/// <summary>
		/// Order matters: socket_init must run first so ConnectAsync acts on the prepared socket.
		/// State becomes Connecting so updateState stops retrying while the connection is pending.
		/// </summary>
		private void opConnect()
		{
			socket_init();

			State = ClientState.Connecting;

			socket.ConnectAsync();
		}

		/// <summary>
		/// Only acts in a connected-like state. It moves to Disconnecting and closes; Disconnected
		/// is set later by onSocketClose through the main-thread queue.
		/// </summary>
		private void opDisconnect()
		{
			if (State != ClientState.Disconnecting && State != ClientState.Disconnected && State != ClientState.Uninitialized) {
				State = ClientState.Disconnecting;

                try {
					socket.Close();
				}
				catch (Exception ex) {
					DebugMsg(LogLevel.Warn, ex.ToString ());
					// After a failed close the socket is not reused: socket_init will build a new
					// one on the next connect.
					prevServerAdderss = "";
				}
			}
		}

		
		/// <summary>
		/// Filled by login and sent by opAuthenticate on every connection.
		/// </summary>
		private String secret;

        /// <summary>
        /// Sent from onSocketOpen as the first message on a new connection. The reply is handled in
        /// onOperationResponse, which either disconnects or moves on to JoinedLobby.
        /// </summary>
        private void opAuthenticate()
		{
			State = ClientState.Authenticating;

			var msg = new Msg () { operation = new ObjInt(1) };


			ObjItemList args;

			args = ObjItemList.New ();

			args.items.Add(new ObjItem(2, new Obj(secret)));

			msg.args = ObjItemList.SerializeToBytes (args);

			socket_send(msg);
		}

		/// <summary>
		/// Sends this instance's uniqueGuid right after authentication succeeds.
		/// </summary>
		private void opUnique()
		{
			var msg = new Msg () { operation = new ObjInt(5) };

			ObjItemList args;

			args = ObjItemList.New ();

			args.items.Add(new ObjItem(6, new Obj(uniqueGuid)));

			msg.args = ObjItemList.SerializeToBytes (args);

			socket_send(msg);
		}

        /// <summary>
        /// Written by the wake guard thread and read and cleared by Update on the main side.
        /// </summary>
        private bool wakeGuard_is_timeout = false;

        /// <summary>
        /// Turns a wake guard timeout into a disconnect, but only while the socket still reports
        /// Open; the flag is then cleared so one timeout causes one disconnect.
        /// </summary>
        private void checkTimeoutWake()
        {

            if(socket != null && socket.ReadyState == WebSocketState.Open && wakeGuard_is_timeout)
            {
				DebugMsg(LogLevel.Info, "Timeout "+ intervalWake/1000+"sec -> diconnect");
				opDisconnect ();

                wakeGuard_is_timeout = false;
            }
        }

		/// <summary>
		/// Sends every entry of the dictionary as one item list, in the dictionary's enumeration
		/// order. The caller's dictionary is only read.
		/// </summary>
		private void opProps(Dictionary<int, Obj> props)
		{
			var msg = new Msg () { eventCode = new ObjInt(3) };

			ObjItemList args;
			ObjItem item;

			args = ObjItemList.New ();

			foreach (int code in props.Keys) {
				item = new ObjItem(code, props[code]);
				args.items.Add(item);
			}

			msg.args = ObjItemList.SerializeToBytes (args);

			socket_send(msg);
		}

		/// <summary>
		/// Guarded entry point for other classes in the library. It sends nothing while
		/// disconnected, connecting, disconnecting or without a socket, but does send during
		/// authenticating, lobby, joining and joined states.
		/// </summary>
		protected internal void OpProps(Dictionary<int, Obj> props)
		{
			if (state == ClientState.Uninitialized || 
                state == ClientState.Connecting ||
				state == ClientState.Disconnecting ||
				state == ClientState.Disconnected ||
				socket == null)
			{
				return;
			}

			opProps(props);
		}


		/// <summary>
		/// Requests the room named roomName. State Joining keeps updateState from sending again
		/// until the Join response arrives.
		/// </summary>
		private void opJoinRoom(String roomName)
		{
            DebugMsg(LogLevel.Info, string.Format("opJoinRoom: {0}", roomName));

			State = ClientState.Joining;

			var msg = new Msg () { operation = new ObjInt(2) };

			ObjItemList args;

			args = ObjItemList.New ();

			args.items.Add(new ObjItem(1, new Obj(roomName)));

			msg.args = ObjItemList.SerializeToBytes (args);

			socket_send(msg);
		}

		/// <summary>
		/// State Leaving blocks further requests until the Leave response returns the client to
		/// JoinedLobby.
		/// </summary>
		private void opLeaveRoom()
		{
            DebugMsg(LogLevel.Info, "opLeaveRoom");

			State = ClientState.Leaving;

			var msg = new Msg () { operation = new ObjInt(3) };

			socket_send(msg);
		}

		/// <summary>
		/// Sends an operation with already serialized arguments; used by CameraShare_Request.
		/// </summary>
		private void opOperation(OperationEnum op, byte[]args){

			var msg = new Msg () { operation = new ObjInt((int)op), args = args };

			socket_send(msg);
		}

		private void opEvent(EventEnum eventNum, byte[]args){

			var msg = new Msg () { eventCode = new ObjInt((int)eventNum), args = args };

			socket_send(msg);
		}

		/// <summary>
		/// Targeted event with no payload: the receiving actor id goes in actorId, which is how
		/// camera-share requests address one player.
		/// </summary>
		private void opEvent(EventEnum eventNum, int to)
		{

		    var msg = new Msg () { eventCode = new ObjInt((int)eventNum), actorId = new ObjInt(to) };


			socket_send(msg);
		}

		#endregion

		#region Events

		/// <summary>
		/// Runs from the main-thread queue. Authentication goes out before the wake guard starts,
		/// so the first ping cannot precede it.
		/// </summary>
		private void onSocketOpen()
		{
			State = ClientState.Connected;

			opAuthenticate ();
			wakeGuard_start ();
		}

		private void onSocketClose()
		{
			State = ClientState.Disconnected;
		}

		private void onSocketError()
		{
			
		}

		/// <summary>
		/// A message carrying both codes is treated as an operation response.
		/// </summary>
		private void onSocketMessage(Msg msg)
		{
			if (msg.operation != null) {
				onOperationResponse (msg);
			}
			else if (msg.eventCode != null) {
				onEvent (msg);
			}
		}

		/// <summary>
		/// Central reaction to state changes. Entering Joined announces the room ready. Leaving
		/// Joined for any state strips remote players, resets local camera-share flags, drops the
		/// room and announces the loss. Handler exceptions are logged so they cannot abort the
		/// state change.
		/// </summary>
		public virtual void OnStateChanged(ClientState from, ClientState to)
		{
			DebugMsg (LogLevel.Info, string.Format("OnStateChanged: {0}->{1} room: {2}/{3}", from, to, RoomName, requestRoomName));

			if (to == ClientState.Joined) {
				DebugMsg (LogLevel.Warn, "OnReadyEstablished");

				if (roomReadyEstablished != null) {
					try {
						roomReadyEstablished ();
					} catch (Exception ex) {
						DebugMsg (LogLevel.Error, ex.ToString());
					}
				}
			}

			else if (from == ClientState.Joined) {
				// Reached for any transition out of Joined, such as Leaving, Disconnecting or
				// Disconnected.
				DebugMsg (LogLevel.Warn, "OnReadyLost");

				if (CurrentEvvirelRoom != null) {

					try {
						// Remote players are collected first and removed afterwards, so the
						// Players collection is not changed while it is being enumerated.
						List<EvvirelPlayer> list = new List<EvvirelPlayer>();
						
						foreach(var entry in CurrentEvvirelRoom.Players) {
							if (!entry.Value.IsLocal) {
								list.Add(entry.Value);
							}
						}

						foreach(var user in list) {
							CurrentEvvirelRoom.RemovePlayer(user);
						}
					}
					catch (Exception ex) {
						DebugMsg (LogLevel.Error, ex.ToString ());
					}

					// Clears the local master link, master flag and pending join flag, then lets
					// OnCameraShareSyncStates recompute states from these cleared values.
					LocalEvvirelPlayer.MasterCameraActorID = 0;
					LocalEvvirelPlayer.Flags &= ~ActorFlag.IsMaster;
					LocalEvvirelPlayer.CameraShare_slaveJoinRequest = false;

					OnCameraShareSyncStates ();
				}

				// Cleared before roomReadyLost runs, so handlers already see IsReady false.
				CurrentEvvirelRoom = null; 

                if (roomReadyLost != null) {
					try {
						roomReadyLost ();
					} catch (Exception ex) {
						DebugMsg (LogLevel.Error, ex.ToString());
					}
				}
			}
		}

		#endregion

		#region OnOperation

		/// <summary>
		/// Handles replies to this client's operations. Any non-null returnCode is treated as
		/// failure and disconnects. Otherwise Authenticate moves to JoinedLobby, Join builds the
		/// room and moves to Joined, and Leave returns to JoinedLobby. Any further join or leave is
		/// then driven by updateState.
		/// </summary>
		private void onOperationResponse(Msg msg)
		{
            DebugMsg(LogLevel.Info, string.Format("onOperationResponse: {0} res:{1} state: {2}", (OperationEnum)msg.operation.val, (msg.returnCode==null?"OK":((ReturnEnum)msg.returnCode.val).ToString()), State.ToString()));

            switch ((OperationEnum)msg.operation.val) {
			case OperationEnum.Authenticate: {
					if (msg.returnCode != null) {
						DebugMsg(LogLevel.Error,string.Format("onOperationResponse: {0} res:{1} state: {2}", (OperationEnum)msg.operation.val, ((ReturnEnum)msg.returnCode.val).ToString(), State.ToString()));
						opDisconnect();
						return;
					}
					else {

						// The server assigns the local actor id in the reply; it must be set
						// before opProps so later events match LocalEvvirelPlayer.ID.
						LocalEvvirelPlayer.changeLocalID(msg.actorId.val);

						State = ClientState.JoinedLobby;

						opUnique();

						// Publishes the profile values that login wrote into CustomProperties.
						opProps(LocalEvvirelPlayer.CustomProperties);
					}
				}
				break;
            case OperationEnum.Join:
                {
					if (msg.returnCode != null)
                    {
						DebugMsg(LogLevel.Error, string.Format("onOperationResponse: {0} res:{1} state: {2}", (OperationEnum)msg.operation.val, ((ReturnEnum)msg.returnCode.val).ToString(), State.ToString()));
						opDisconnect();
						return;
					}
                    else
                    {
						// The room is built from the string under key 1 of the reply, and the
						// local player is stored before State becomes Joined, so
						// roomReadyEstablished handlers already find it in the room.
						var props = ObjItemList.Deserialize(msg.args).toDictionary();

						CurrentEvvirelRoom = new EvvirelRoom (this, props [1].asString);
                        
                        CurrentEvvirelRoom.StorePlayer (LocalEvvirelPlayer);

                        State = ClientState.Joined;
					}
				}
				break;
			case OperationEnum.Leave:
                {
					if (msg.returnCode != null)
                    {
						DebugMsg(LogLevel.Error, string.Format("onOperationResponse: {0} res:{1} state: {2}", (OperationEnum)msg.operation.val, ((ReturnEnum)msg.returnCode.val).ToString(), State.ToString()));
						opDisconnect();
						return;
					}

                    State = ClientState.JoinedLobby;
				}
				break;
			// Camera-share replies are only logged above; nothing else is done with them here.
			case OperationEnum.CameraShare:
				break;
			}
		}

		#endregion

		#region OnEvent

		/// <summary>
		/// Resolves the sending actor once. Its own id maps to LocalEvvirelPlayer, other ids are
		/// looked up in the current room, and an unknown id or no room leaves player null. Most
		/// cases ignore events from unresolved players.
		/// </summary>
		private void onEvent(Msg msg)
		{
			EvvirelPlayer player = null;
			int id=0;

			if (msg.actorId != null)
            {
				id = msg.actorId.val;
				if (LocalEvvirelPlayer.ID == id)
                {
					player = LocalEvvirelPlayer;
				}
				else if(CurrentEvvirelRoom != null)
                {
					player = CurrentEvvirelRoom.GetPlayer (id);
				}
			}

			switch ((EventEnum)msg.eventCode.val) {
                case EventEnum.Props:
                {
				    if (player != null && msg.args != null) {
					    player.CacheProperties (ObjItemList.Deserialize(msg.args).toDictionary ());
				    }
			    }
			    break;
                case EventEnum.Join:
                    {
					// A Join event creates a new remote player even if the id is already present;
					// StorePlayer decides what happens to duplicates. The event is dropped while
					// no room exists.
					if (CurrentEvvirelRoom != null) {
						player = new EvvirelPlayer (this, msg.actorId.val, false);

						if (msg.args != null) {
							player.CacheProperties (ObjItemList.Deserialize(msg.args).toDictionary ());
						}

						CurrentEvvirelRoom.StorePlayer (player);
					}
					}
                    break;
                case EventEnum.Leave:
                    {
					if (CurrentEvvirelRoom != null && player != null) {
						CurrentEvvirelRoom.RemovePlayer (player);
					}
					}
                    break;
                case EventEnum.CameraPosition:
                    {
					// Actor id 0 is handled as a request to recompute camera-share states, not as
					// a position.
					if (id == 0) {
						OnCameraShareSyncStates ();
					} else {
						// Positions are applied only from the player the local player currently
						// follows, so positions from any other master are ignored.
						if (LocalEvvirelPlayer.MasterCameraActorID == id) {
							OnGetCameraPosition ((ObjFloats.Deserialize (msg.args)).val.ToArray());
						}
					}
				}
				break;
                        case EventEnum.CameraRequest_Join:
                    {
					if (player != null) {
						OnCameraShare_RequestJoin (player);
					}
					}
                    break;
                case EventEnum.CameraAnswer_Join_Cancel:
                    {
					if (player != null) {
						OnCameraShare_AnswerJoin_Cancel (player);
					}
				}
				break;
                case EventEnum.CameraRequest_Swap:
                    {
					if (player != null) {
						OnCameraShare_RequestSwap (player);
					}
					}
                    break;
                case EventEnum.CameraRequest_Swap_Cancel:
                    {
					    if (player != null) {
						    OnCameraShare_RequestSwap_Cancel (player);
					    }
					}
                    break;
                case EventEnum.CameraAnswer_Swap_Cancel:
                    {
					if (player != null) {
						OnCameraShare_AnswerSwap_Cancel (player);
					}
				}break;
                case EventEnum.Marker_Operation:
                    {
					// Marker, viewpoint and project payloads are passed on even when the sender is
					// unresolved.
					OnMarker_Operation (msg.args);
				}
				break;
                case EventEnum.Viewpoint_Operation:
                    {
					OnViewpoint_Operation (msg.args);
				}
                break;

                case EventEnum.Project_Operation:
                    {
                        OnProject_Operation(msg.args);
                    }
                break;

            }
		}

		#endregion

		#region manage operation

		/// <summary>
		/// Drives the connection from the current state on each Update, while the user is logged
		/// in. Disconnected or uninitialized clients reconnect. In the lobby the client joins the
		/// requested room, and when joined it leaves or switches room. Transitional states wait for
		/// the server. Logging out disconnects.
		/// </summary>
		private void updateState()
		{
			if (vim.UserInfo.IsLogin) {
				switch (State) {
				case ClientState.Uninitialized:
				case ClientState.Disconnected:
                        // Reconnect requires the web layer to be connected, the application not
                        // quitting, and more than intervalConnect ms since the last attempt.
                        if (!Web.LastConnected) {
						return;
					}
					else if (isApplicationQuit) {
						return;
					}
					else if (DeltaTicks(Environment.TickCount, lastConnect) <= intervalConnect) {
						return;
					}

					// The timestamp is taken before login, so a failed login also waits the full
					// interval before the next try.
					lastConnect = Environment.TickCount;

					if (!login ()) {
						return;
					}
					
					DebugMsg(LogLevel.Info, string.Format("Connect to {0}", ServerAddress));
						
					opConnect();
					break;

				case ClientState.JoinedLobby:
					if (!String.IsNullOrEmpty (requestRoomName)) {
						opJoinRoom(requestRoomName);
					}
					break;

				// An empty request leaves the room. A different name sends Join directly from
				// Joined; no Leave is sent first.
				case ClientState.Joined:
					if (String.IsNullOrEmpty (requestRoomName)) {
						opLeaveRoom ();
					}
					else if (!String.Equals (requestRoomName, RoomName)) {
						opJoinRoom (requestRoomName);
					}
					break;
				}
			}
			else {
				opDisconnect ();
			}
		}

		/// <summary>
		/// Per-frame entry point. The order is: workers queue, state machine, incoming messages,
		/// throttled camera post for masters, then the timeout check. A state change made by a
		/// message is therefore acted on by updateState in the next call.
		/// </summary>
		public virtual void Update()
		{
			(RevisionControl.workersQueue as RevisionControl.WorkersQueue).update ();

			if (IsConnectionEnable) {
				updateState ();

				socket_Update ();

				// With intervalMove 100, a master posts at most about ten positions a second,
				// however often Update runs.
				if (DeltaTicks(Environment.TickCount, lastMove) > intervalMove) {
					lastMove = Environment.TickCount;

					if (IsReady && LocalEvvirelPlayer.IsMaster) {
						OnPostCameraPosition ();
					}
				}
                checkTimeoutWake();        
            }
		}

		public virtual void LateUpdate()
		{
		
		}

		#endregion

		#region handle UserInfo

		/// <summary>
		/// Returns false when the current user has no notification host, so updateState skips the
		/// connect. Otherwise it sets ServerAddress to host:port, copies the profile into the local
		/// player and local user, and fetches the secret for opAuthenticate.
		/// </summary>
		private bool login()
		{
            if (UserInfo.CurrentUser == null || UserInfo.CurrentUser.ServerNotification == null || string.IsNullOrEmpty(UserInfo.CurrentUser.ServerNotification.host))
            {
				return false;
			}

			ServerAddress = UserInfo.CurrentUser.ServerNotification.host + ":" + UserInfo.CurrentUser.ServerNotification.port;

			String userId = UserInfo.CurrentUser.UserId;

			String firstName = UserInfo.CurrentUser.FirstName;
			String lastName = UserInfo.CurrentUser.LastName;
			String avatarUrl = UserInfo.CurrentUser.AvatarUrl;
			String eMail = UserInfo.CurrentUser.EMail;

			// Each profile value is written both to a property and to a CustomProperties key;
			// opProps sends the dictionary, so both must stay in step. The dictionary indexer
			// throws if one of these keys is missing.
			LocalEvvirelPlayer.NickName = userId;
			LocalEvvirelPlayer.CustomProperties[1].asString = userId;
			LocalEvvirelPlayer.FirstName = firstName;
			LocalEvvirelPlayer.CustomProperties[12].asString = firstName;
			LocalEvvirelPlayer.LastName = lastName;
			LocalEvvirelPlayer.CustomProperties[13].asString = lastName;
			LocalEvvirelPlayer.AvatarUrl = avatarUrl;
			LocalEvvirelPlayer.CustomProperties[20].asString = avatarUrl;
			LocalEvvirelPlayer.EMail = eMail;
			LocalEvvirelPlayer.CustomProperties[21].asString = eMail;

			LocalUser.UserId = userId;
			LocalUser.FirstName = firstName;
			LocalUser.LastName = lastName;
			LocalUser.AvatarUrl = avatarUrl;
			LocalUser.EMail = eMail;

			// The request runs inside Log.DisableInScope, and its result is kept as secret.
			using(Log.DisableInScope())
			{
				this.secret = Web.MakeRequestString(Web.Methods.userGetLimits, true);
			}

			return true;
		}

		#endregion

		#region handle ApplicationQuit

		private bool isApplicationQuit = false;

		/// <summary>
		/// After this, updateState never reconnects and ChangeRoom ignores new requests; clearing
		/// requestRoomName keeps the client from joining again before it disconnects.
		/// </summary>
		public virtual void OnApplicationQuit()
		{
			isApplicationQuit = true;
			requestRoomName = null;

			opDisconnect ();
		}

		#endregion

		#region handle UserInfo.ProjectRef

		/// <summary>
		/// Only records the wish; updateState performs the join, switch or leave on a later Update.
		/// Repeated identical requests are not logged again.
		/// </summary>
		private void ChangeRoom(String _requestRoomName)
		{
			if (!String.Equals (requestRoomName, _requestRoomName) && !isApplicationQuit) {
				requestRoomName = _requestRoomName;
                DebugMsg(LogLevel.Info, string.Format("ChangeRoom: {0}", requestRoomName));
			}
		}

		#endregion

		#region handle Marker.api

		/// <summary>
		/// Tells the marker API and the SNTP client that the web layer is connected.
		/// </summary>
		private void OnConnectionEstablished()
		{
            Marker.api.OnConnectionEstablished();

            SNTP.SNTPClient.OnConnectionEstablished ();
        }

		/// <summary>
		/// Losing the web connection also drops the notification socket; updateState will not
		/// reconnect until Web.LastConnected is true again.
		/// </summary>
		private void OnConnectionLost()
		{
			opDisconnect ();
		}

		private void OnProjectRefClose()
		{
			ChangeRoom (null);
		}

		/// <summary>
		/// Only cloud projects get a room, named by the project's bucket; other projects leave the
		/// previous request unchanged.
		/// </summary>
		private void OnProjectRefOpen()
		{
            if (UserInfo.ProjectRef.IsCloudProject())
            {
				ChangeRoom(UserInfo.ProjectRef.BucketName);
			}
		}

		#endregion

		#region Initiator

		/// <summary>
		/// Runs from the constructor. It creates the local player with id 0 and a placeholder user,
		/// installs the marker and misc-file web APIs, and routes their local operations into this
		/// client. It subscribes to room-ready, web connection and project events.
		/// </summary>
		private void init()
		{
			LocalEvvirelPlayer = new EvvirelPlayer (this, 0, true);

			LocalUser = CreateUser ("", "", "", null, null);

			Marker.api.SetWebAPI (new MarkerWebAPI());

            MiscFilesAPI.Instance.SetWebAPI(new RevisionControl.MiscFilesWeb());

            Marker.api.OnMarkerOperation += OpMarker_Operation;
            MiscFilesAPI.Instance.OnMiscFileOperation += OpViewpoint_Operation;

            OnRoomReadyEstablished += Marker.api.OnConnectionEstablished;
            OnRoomReadyEstablished += MiscFilesAPI.Instance.OnConnectionEstablished;



            Web.OnConnectionEstablished += OnConnectionEstablished;
			Web.OnConnectionLost += OnConnectionLost;

			UserInfo.OnProjectRefOpen += OnProjectRefOpen;
			UserInfo.OnProjectRefClose += OnProjectRefClose;

			// The connection event cannot replay a connection that already exists, so the handler
			// is called directly in that case.
			if (Web.LastConnected) {
				OnConnectionEstablished();
			}
		}

		#endregion

		#region OnMarker_Operation

		/// <summary>
		/// Local marker changes are broadcast only while in a room. Only code, in_marker,
		/// out_marker and out_comments are copied into the outgoing operation, so other fields
		/// never leave this client.
		/// </summary>
		private void OpMarker_Operation(SMarkerOperation operaion)
		{
			if (!IsReady) {
				return;
			}

            var op = new SMarkerOperation(){
				code = operaion.code,
				in_marker = operaion.in_marker,
				out_marker = operaion.out_marker,
				out_comments = operaion.out_comments
			};

			opEvent(EventEnum.Marker_Operation, SMarkerOperation.SerializeToBytes(op));
		}

		/// <summary>
		/// Decodes a remote marker operation and hands it to Marker.api; malformed buffers are
		/// logged and dropped.
		/// </summary>
		protected virtual void OnMarker_Operation(byte[] buf)
		{
            try {
                var operaion = SMarkerOperation.Deserialize(buf);

                Marker.api.RemoteMarkerOperation(operaion);
            }
            catch (Exception ex) {
				DebugMsg(LogLevel.Error, "OnMarker_Operation Exception: " + ex.ToString());
			}
		}

		#endregion

		#region OnViewpoint_Operation

		private void OpViewpoint_Operation(byte[] buf)
		{
            if (!IsReady) {
                return;
            }

			opEvent(EventEnum.Viewpoint_Operation, buf);
		}

		/// <summary>
		/// The buffer holds a length-delimited SMiscFileOperation, optionally followed by a
		/// length-delimited SViewPoint. Any bytes left after the first record are read as the
		/// viewpoint; otherwise the operation is passed on without one.
		/// </summary>
		protected virtual void OnViewpoint_Operation(byte[] buf)
		{
            try {
                using (MemoryStream ms = new MemoryStream(buf))
                {
                    SMiscFileOperation operation = SMiscFileOperation.DeserializeLengthDelimited(ms);
                    if (ms.Position < ms.Length)
                    {
                        operation.viewpoint = new SViewPoint();
                        SViewPoint.DeserializeLengthDelimited(ms, operation.viewpoint);
                    }
                    else
                        Log.Write("No viewpoint received");

                    MiscFilesAPI.Instance.RemoteOperation(operation);                    
                }
                
            }
            catch (Exception ex) {
                DebugMsg(LogLevel.Error, "OnViewpoint_Operation Exception: " + ex.ToString());
            }
        }
		/// <summary>
		/// Broadcasts a project operation to the room; the call does nothing unless IsReady.
		/// </summary>
		public void OpProject_Operation(ProjectOperation op)
		{
            if (!IsReady) {
                return;
            }

			opEvent(EventEnum.Project_Operation, ProjectOperation.SerializeToBytes(op));
        }

        protected virtual void OnProject_Operation(ProjectOperation op)
        {
            // ovveride me
		}

        /// <summary>
        /// Private byte overload used by onEvent: it decodes the payload and calls the virtual
        /// ProjectOperation overload, logging any decode or handler exception.
        /// </summary>
        private void OnProject_Operation(byte[] buf)
        {
            try {
                var op = ProjectOperation.Deserialize(buf);
                OnProject_Operation(op);
            }
            catch (Exception ex) {
				DebugMsg(LogLevel.Error, "OnProject_Operation Exception: " + ex.ToString());
			}
        }

		#endregion

		#region handle CameraShare

		#region public

		#region event

		/// <summary>
		/// The camera-share events below use the same CompareExchange add and remove loop as
		/// OnRoomReadyEstablished.
		/// </summary>
		public event Action<NetworkUser> NetworkUser_Joined {
			add {
				Action<NetworkUser> handler;
				Action<NetworkUser> newvalue;
				do {
					handler = networkUserJoined;
					newvalue = handler;
					newvalue += value;
				} while ((object)System.Threading.Interlocked.CompareExchange<Action<NetworkUser>>(ref networkUserJoined, newvalue, handler) != (object)handler);
			}
			remove {
				Action<NetworkUser> handler;
				Action<NetworkUser> newvalue;
				do {
					handler = networkUserJoined;
					newvalue = handler;
					newvalue -= value;
				} while ((object)System.Threading.Interlocked.CompareExchange<Action<NetworkUser>>(ref networkUserJoined, newvalue, handler) != (object)handler);
			}
		}

		public event Action<NetworkUser> NetworkUser_Leaved {
			add {
				Action<NetworkUser> handler;
				Action<NetworkUser> newvalue;
				do {
					handler = networkUserLeaved;
					newvalue = handler;
					newvalue += value;
				} while ((object)System.Threading.Interlocked.CompareExchange<Action<NetworkUser>>(ref networkUserLeaved, newvalue, handler) != (object)handler);
			}
			remove {
				Action<NetworkUser> handler;
				Action<NetworkUser> newvalue;
				do {
					handler = networkUserLeaved;
					newvalue = handler;
					newvalue -= value;
				} while ((object)System.Threading.Interlocked.CompareExchange<Action<NetworkUser>>(ref networkUserLeaved, newvalue, handler) != (object)handler);
			}
		}

		public event Action NetworkUser_SyncStates {
			add {
				Action handler;
				Action newvalue;
				do {
					handler = networkUserSyncStates;
					newvalue = handler;
					newvalue += value;
				} while ((object)System.Threading.Interlocked.CompareExchange<Action>(ref networkUserSyncStates, newvalue, handler) != (object)handler);
			}
			remove {
				Action handler;
				Action newvalue;
				do {
					handler = networkUserSyncStates;
					newvalue = handler;
					newvalue -= value;
				} while ((object)System.Threading.Interlocked.CompareExchange<Action>(ref networkUserSyncStates, newvalue, handler) != (object)handler);
			}
		}


		public event Action<NetworkUser.CameraShareState> CameraShare_LocalUser_State {
			add {
				Action<NetworkUser.CameraShareState> handler;
				Action<NetworkUser.CameraShareState> newvalue;
				do {
					handler = cameraShareLocalUserState;
					newvalue = handler;
					newvalue += value;
				} while ((object)System.Threading.Interlocked.CompareExchange<Action<NetworkUser.CameraShareState>>(ref cameraShareLocalUserState, newvalue, handler) != (object)handler);
			}
			remove {
				Action<NetworkUser.CameraShareState> handler;
				Action<NetworkUser.CameraShareState> newvalue;
				do {
					handler = cameraShareLocalUserState;
					newvalue = handler;
					newvalue -= value;
				} while ((object)System.Threading.Interlocked.CompareExchange<Action<NetworkUser.CameraShareState>>(ref cameraShareLocalUserState, newvalue, handler) != (object)handler);
			}
		}

		public event Action<NetworkUser, NetworkUser> CameraShare_MasterChanged {
			add {
				Action<NetworkUser, NetworkUser> handler;
				Action<NetworkUser, NetworkUser> newvalue;
				do {
					handler = cameraShareMasterChanged;
					newvalue = handler;
					newvalue += value;
				} while ((object)System.Threading.Interlocked.CompareExchange<Action<NetworkUser, NetworkUser>>(ref cameraShareMasterChanged, newvalue, handler) != (object)handler);
			}
			remove {
				Action<NetworkUser, NetworkUser> handler;
				Action<NetworkUser, NetworkUser> newvalue;
				do {
					handler = cameraShareMasterChanged;
					newvalue = handler;
					newvalue -= value;
				} while ((object)System.Threading.Interlocked.CompareExchange<Action<NetworkUser, NetworkUser>>(ref cameraShareMasterChanged, newvalue, handler) != (object)handler);
			}
		}

		public event Action<NetworkUser> CameraShare_RequestJoin {
			add {
				Action<NetworkUser> handler;
				Action<NetworkUser> newvalue;
				do {
					handler = cameraShareRequestJoin;
					newvalue = handler;
					newvalue += value;
				} while ((object)System.Threading.Interlocked.CompareExchange<Action<NetworkUser>>(ref cameraShareRequestJoin, newvalue, handler) != (object)handler);
			}
			remove {
				Action<NetworkUser> handler;
				Action<NetworkUser> newvalue;
				do {
					handler = cameraShareRequestJoin;
					newvalue = handler;
					newvalue -= value;
				} while ((object)System.Threading.Interlocked.CompareExchange<Action<NetworkUser>>(ref cameraShareRequestJoin, newvalue, handler) != (object)handler);
			}
		}

		public event Action<NetworkUser> CameraShare_AnswerJoin_Ok {
			add {
				Action<NetworkUser> handler;
				Action<NetworkUser> newvalue;
				do {
					handler = cameraShareAnswerJoinOk;
					newvalue = handler;
					newvalue += value;
				} while ((object)System.Threading.Interlocked.CompareExchange<Action<NetworkUser>>(ref cameraShareAnswerJoinOk, newvalue, handler) != (object)handler);
			}
			remove {
				Action<NetworkUser> handler;
				Action<NetworkUser> newvalue;
				do {
					handler = cameraShareAnswerJoinOk;
					newvalue = handler;
					newvalue -= value;
				} while ((object)System.Threading.Interlocked.CompareExchange<Action<NetworkUser>>(ref cameraShareAnswerJoinOk, newvalue, handler) != (object)handler);
			}
		}

		public event Action<NetworkUser> CameraShare_AnswerJoin_Cancel {
			add {
				Action<NetworkUser> handler;
				Action<NetworkUser> newvalue;
				do {
					handler = cameraShareAnswerJoinCancel;
					newvalue = handler;
					newvalue += value;
				} while ((object)System.Threading.Interlocked.CompareExchange<Action<NetworkUser>>(ref cameraShareAnswerJoinCancel, newvalue, handler) != (object)handler);
			}
			remove {
				Action<NetworkUser> handler;
				Action<NetworkUser> newvalue;
				do {
					handler = cameraShareAnswerJoinCancel;
					newvalue = handler;
					newvalue -= value;
				} while ((object)System.Threading.Interlocked.CompareExchange<Action<NetworkUser>>(ref cameraShareAnswerJoinCancel, newvalue, handler) != (object)handler);
			}
		}

		public event Action<NetworkUser> CameraShare_RequestSwap {
			add {
				Action<NetworkUser> handler;
				Action<NetworkUser> newvalue;
				do {
					handler = cameraShareRequestSwap;
					newvalue = handler;
					newvalue += value;
				} while ((object)System.Threading.Interlocked.CompareExchange<Action<NetworkUser>>(ref cameraShareRequestSwap, newvalue, handler) != (object)handler);
			}
			remove {
				Action<NetworkUser> handler;
				Action<NetworkUser> newvalue;
				do {
					handler = cameraShareRequestSwap;
					newvalue = handler;
					newvalue -= value;
				} while ((object)System.Threading.Interlocked.CompareExchange<Action<NetworkUser>>(ref cameraShareRequestSwap, newvalue, handler) != (object)handler);
			}
		}

		public event Action<NetworkUser> CameraShare_RequestSwap_Cancel {
			add {
				Action<NetworkUser> handler;
				Action<NetworkUser> newvalue;
				do {
					handler = cameraShareRequestSwapCancel;
					newvalue = handler;
					newvalue += value;
				} while ((object)System.Threading.Interlocked.CompareExchange<Action<NetworkUser>>(ref cameraShareRequestSwapCancel, newvalue, handler) != (object)handler);
			}
			remove {
				Action<NetworkUser> handler;
				Action<NetworkUser> newvalue;
				do {
					handler = cameraShareRequestSwapCancel;
					newvalue = handler;
					newvalue -= value;
				} while ((object)System.Threading.Interlocked.CompareExchange<Action<NetworkUser>>(ref cameraShareRequestSwapCancel, newvalue, handler) != (object)handler);
			}
		}

		public event Action<NetworkUser> CameraShare_AnswerSwap_Ok {
			add {
				Action<NetworkUser> handler;
				Action<NetworkUser> newvalue;
				do {
					handler = cameraShareAnswerSwapOk;
					newvalue = handler;
					newvalue += value;
				} while ((object)System.Threading.Interlocked.CompareExchange<Action<NetworkUser>>(ref cameraShareAnswerSwapOk, newvalue, handler) != (object)handler);
			}
			remove {
				Action<NetworkUser> handler;
				Action<NetworkUser> newvalue;
				do {
					handler = cameraShareAnswerSwapOk;
					newvalue = handler;
					newvalue -= value;
				} while ((object)System.Threading.Interlocked.CompareExchange<Action<NetworkUser>>(ref cameraShareAnswerSwapOk, newvalue, handler) != (object)handler);
			}
		}

		public event Action<NetworkUser> CameraShare_AnswerSwap_Cancel {
			add {
				Action<NetworkUser> handler;
				Action<NetworkUser> newvalue;
				do {
					handler = cameraShareAnswerSwapCancel;
					newvalue = handler;
					newvalue += value;
				} while ((object)System.Threading.Interlocked.CompareExchange<Action<NetworkUser>>(ref cameraShareAnswerSwapCancel, newvalue, handler) != (object)handler);
			}
			remove {
				Action<NetworkUser> handler;
				Action<NetworkUser> newvalue;
				do {
					handler = cameraShareAnswerSwapCancel;
					newvalue = handler;
					newvalue -= value;
				} while ((object)System.Threading.Interlocked.CompareExchange<Action<NetworkUser>>(ref cameraShareAnswerSwapCancel, newvalue, handler) != (object)handler);
			}
		}

		#endregion
		#endregion

		#region operations

		/// <summary>
		/// Asks every eligible player of the target user to follow the local player. Eligible means
		/// not already master or slave and not ignored, an editor or camera-share disabled. The
		/// number of requests sent is stored in CameraShare_JoinRequests. If the local user is a
		/// slave, the target is not Free, or no player qualifies, a local AnswerJoin_Cancel is
		/// raised instead.
		/// </summary>
		public void OpCameraShare_Request_Join(NetworkUser slave)
		{
            if (!IsReady) {
                return;
            }

			if (LocalUser.CameraShare_State != NetworkUser.CameraShareState.Slave &&
				slave.CameraShare_State == NetworkUser.CameraShareState.Free)
			{
				// This count falls as cancels arrive in
				// OnCameraShare_AnswerJoin_Cancel(EvvirelPlayer), and OnCameraShareSyncStates
				// resets it to 0 once the outcome is known.
				int count = 0;
				foreach (var player in slave.evvirelPlayers.Values)
				{
					if (!player.IsMaster && !player.IsSlave)if(!player.IsIgnore && !player.IsEditor && !player.IsDisableCameraShare)
					{
						opEvent (EventEnum.CameraRequest_Join, player.ID);
						count++;
					}
				}
				if (count > 0) {
					slave.CameraShare_JoinRequests = count;
					return;
				}
			}

			OnCameraShare_AnswerJoin_Cancel (slave);
		}

		/// <summary>
		/// Declines join requests from the given user: each eligible player with a pending request
		/// gets a cancel event and has its flag cleared. Nothing is sent if that user is already a
		/// slave.
		/// </summary>
		public void OpCameraShare_Answer_Join_Cancel(NetworkUser master)
		{
            if (!IsReady) {
                return;
            }

			if (master.CameraShare_State == NetworkUser.CameraShareState.Slave) {
				return;
			}

			foreach (var player in master.evvirelPlayers.Values) {
				if (!player.IsSlave) if(!player.IsIgnore && !player.IsEditor && !player.IsDisableCameraShare) {
					if (player.CameraShare_slaveJoinRequest) {
						player.CameraShare_slaveJoinRequest = false;

						opEvent (EventEnum.CameraAnswer_Join_Cancel, player.ID);
					}
				}
			}
		}

		/// <summary>
		/// Only the slave of this master may ask to swap. The request goes to the master's first
		/// IsMaster player and is remembered in CameraShare_SwapRequestLocal.
		/// OnCameraShareSyncStates reports success when the local user becomes Master. Any other
		/// case is answered with an immediate local cancel.
		/// </summary>
		public void OpCameraShare_Request_Swap(NetworkUser master)
		{
            if (!IsReady) {
                return;
            }

			if (LocalUser.CameraShare_State == NetworkUser.CameraShareState.Slave && LocalUser.CameraShare_Master == master) {
				bool ok = false;
				foreach (var player in master.evvirelPlayers.Values) {
					if (player.IsMaster) {
						opEvent (EventEnum.CameraRequest_Swap, player.ID);
						ok = true;
						break;
					}
				}

				if (ok) {
					LocalUser.CameraShare_SwapRequestLocal = master;
					return;
				}
			}

			OnCameraShare_AnswerSwap_Cancel (master);
		}

		/// <summary>
		/// Withdraws the pending swap request to the current master, clears it locally and raises
		/// the cancel event at once, without waiting for the master.
		/// </summary>
		public void OpCameraShare_Request_Swap_Cancel(NetworkUser master)
		{
            if (!IsReady) {
                return;
            }

			if (LocalUser.CameraShare_State != NetworkUser.CameraShareState.Slave) {
				return;
			}

			if (LocalUser.CameraShare_Master != master) {
				return;
			}

			if (LocalUser.CameraShare_SwapRequestLocal == null) {
				return;
			}

			foreach (var player in master.evvirelPlayers.Values) {
				if (player.IsMaster) {
					opEvent (EventEnum.CameraRequest_Swap_Cancel, player.ID);
					break;
				}
			}

			LocalUser.CameraShare_SwapRequestLocal = null;

			OnCameraShare_AnswerSwap_Cancel (master);
		}
			
		/// <summary>
		/// Master-side refusal of a swap. The cancel goes to the slave user's first IsSlave player;
		/// the user's request flag is then cleared and the pending count recomputed.
		/// </summary>
		public void OpCameraShare_Answer_Swap_Cancel(NetworkUser slave)
		{
            if (!IsReady) {
                return;
            }

			if (slave.CameraShare_State != NetworkUser.CameraShareState.Slave) {
				return;
			}

			foreach (var player in slave.evvirelPlayers.Values) {
				if (player.IsSlave) {
					opEvent (EventEnum.CameraAnswer_Swap_Cancel, player.ID);
					break;
				}
			}

			slave.CameraShare_SwapRequest = false;
			computeCameraShare_SwapRequests ();
		}

		/// <summary>
		/// Local user must be Free or Slave. It prefers a player of masterUser that asked the local
		/// user to join, consuming that request. Otherwise it uses the user's current master
		/// player. The Join command then names that player as master and the local player as slave;
		/// nothing is sent if neither exists.
		/// </summary>
		public void OpCameraShare_JoinToMaster(NetworkUser masterUser)
		{
            if (!IsReady) {
                return;
            }

			if (LocalUser.CameraShare_State != NetworkUser.CameraShareState.Free && LocalUser.CameraShare_State != NetworkUser.CameraShareState.Slave) {
				return;
			}

			EvvirelPlayer overrideMasterFlag = null;
			foreach (var player in masterUser.evvirelPlayers.Values) {
				if (!player.IsIgnore && !player.IsSlave && !player.IsEditor && !player.IsDisableCameraShare) if (player.CameraShare_slaveJoinRequest) {
					player.CameraShare_slaveJoinRequest = false;
					overrideMasterFlag = player;
					break;
				}
			}

			if (overrideMasterFlag == null) {
				foreach (var player in masterUser.evvirelPlayers.Values) {
					if (player.IsMaster) {
						overrideMasterFlag = player;
						break;
					}
				}
			}

			if (overrideMasterFlag == null) {
				return;
			}

			CameraShare_Request (CameraShareCommandEnum.Join, overrideMasterFlag, LocalEvvirelPlayer);
		}

		/// <summary>
		/// Leaves the current master. The local master link is cleared and states recomputed right
		/// after sending, without waiting for the server.
		/// </summary>
		public void OpCameraShare_BreakFromMaster(NetworkUser masterUser)
		{
            if (!IsReady) {
                return;
            }

            if (LocalUser.CameraShare_State != NetworkUser.CameraShareState.Slave) {
				return;
			}
		
			if (LocalUser.CameraShare_Master != masterUser) {
				return;
			}

			EvvirelPlayer master = null;
			foreach (var player in masterUser.evvirelPlayers.Values) {
				if (player.IsMaster) {
					master = player;
					break;
				}
			}

			if (master == null) {
				return;
			}

			if (LocalEvvirelPlayer.MasterCameraActorID != master.ID) {
				return;
			}

			CameraShare_Request (CameraShareCommandEnum.SlaveBreak, master, LocalEvvirelPlayer);

			// Cleared locally only after the request is built, because CameraShare_Request needs
			// the master's ID, not this field.
			LocalEvvirelPlayer.MasterCameraActorID = 0;

			OnCameraShareSyncStates ();
		}

		/// <summary>
		/// Releases one slave that currently follows the local player. Any swap request from that
		/// user is dropped first so the pending count stays correct.
		/// </summary>
		public void OpCameraShare_BreakSlave(NetworkUser slaveUser)
		{
            if (!IsReady) {
                return;
            }

            if (LocalUser.CameraShare_State != NetworkUser.CameraShareState.Master) {
				return;
			}

			EvvirelPlayer slave = null;
			foreach (var player in slaveUser.evvirelPlayers.Values) {
				if (player.IsSlave) {
					slave = player;
					break;
				}
			}

			if (slave == null) {
				return;
			}

			if (slave.MasterCameraActorID != LocalEvvirelPlayer.ID) {
				return;
			}

			slaveUser.CameraShare_SwapRequest = false;
			computeCameraShare_SwapRequests ();

			CameraShare_Request (CameraShareCommandEnum.SlaveBreak, LocalEvvirelPlayer, slave);
		}

		/// <summary>
		/// Sends MasterBreak with the local player in both roles; this needs both the Master user
		/// state and the IsMaster player flag.
		/// </summary>
		public void OpCameraShare_BreakMaster()
		{
            if (!IsReady) {
                return;
            }
            if (LocalUser.CameraShare_State != NetworkUser.CameraShareState.Master) {
				return;
			}

			if (!LocalEvvirelPlayer.IsMaster) {
				return;
			}

			CameraShare_Request (CameraShareCommandEnum.MasterBreak, LocalEvvirelPlayer, LocalEvvirelPlayer);
		}

		/// <summary>
		/// Accepts a swap with a slave of the local player; the swap request is cleared before the
		/// Swap command is sent.
		/// </summary>
		public void OpCameraShare_SwapSlave(NetworkUser slaveUser)
		{
            if (!IsReady) {
                return;
            }

			if (LocalUser.CameraShare_State != NetworkUser.CameraShareState.Master) {
				return;
			}

			EvvirelPlayer slave = null;
			foreach (var player in slaveUser.evvirelPlayers.Values) {
				if (player.IsSlave) {
					slave = player;
					break;
				}
			}

			if (slave == null) {
				return;
			}

			if (slave.MasterCameraActorID != LocalEvvirelPlayer.ID) {
				return;
			}

			slaveUser.CameraShare_SwapRequest = false;
			computeCameraShare_SwapRequests ();

			CameraShare_Request (CameraShareCommandEnum.Swap, LocalEvvirelPlayer, slave);
		}

		#endregion

		#region Events

		private Action<NetworkUser.CameraShareState> cameraShareLocalUserState;

		/// <summary>
		/// The raisers below invoke their delegate only when at least one handler is attached;
		/// subclasses may override them to react without subscribing.
		/// </summary>
		protected virtual void OnCameraShare_LocalUser_State(NetworkUser.CameraShareState state)
		{
			if (cameraShareLocalUserState != null) {
				cameraShareLocalUserState (state);
			}
		}

		private Action<NetworkUser,NetworkUser> cameraShareMasterChanged;

		protected virtual void OnCameraShare_MasterChanged(NetworkUser prev, NetworkUser current)
		{
			if (cameraShareMasterChanged != null) {
				cameraShareMasterChanged (prev, current);
			}
		}

		private Action<NetworkUser> cameraShareRequestJoin;

		protected virtual void OnCameraShare_RequestJoin(NetworkUser master)
		{
			if (cameraShareRequestJoin != null) {
				cameraShareRequestJoin (master);
			}
		}

		/// <summary>
		/// Called when a remote player asks the local user to follow it. The player is marked so
		/// OpCameraShare_JoinToMaster or OpCameraShare_Answer_Join_Cancel can find the request;
		/// players whose user is not in the room are ignored.
		/// </summary>
		protected virtual void OnCameraShare_RequestJoin(EvvirelPlayer masterPlayer)
		{
			var master = CurrentEvvirelRoom.GetUser(masterPlayer.NickName);
			if (master != null) {
				masterPlayer.CameraShare_slaveJoinRequest = true;

				OnCameraShare_RequestJoin (master);
			}
		}

		private Action<NetworkUser> cameraShareAnswerJoinOk;
		protected virtual void OnCameraShare_AnswerJoin_Ok(NetworkUser slave)
		{
			if (cameraShareAnswerJoinOk != null) {
				cameraShareAnswerJoinOk (slave);
			}
		}

		private Action<NetworkUser> cameraShareAnswerJoinCancel;
		protected virtual void OnCameraShare_AnswerJoin_Cancel(NetworkUser slave)
		{
			if (cameraShareAnswerJoinCancel != null) {
				cameraShareAnswerJoinCancel (slave);
			}
		}

		/// <summary>
		/// One of the players we asked declined. The outstanding count drops by one without going
		/// below zero, and the cancel event is raised for each decline.
		/// </summary>
		protected virtual void OnCameraShare_AnswerJoin_Cancel(EvvirelPlayer slavePlayer)
		{
			var slave = CurrentEvvirelRoom.GetUser(slavePlayer.NickName);
			if (slave != null) {

				if (slave.CameraShare_JoinRequests > 0) {
					slave.CameraShare_JoinRequests--;
				}

				OnCameraShare_AnswerJoin_Cancel (slave);
			}
		}

		private Action<NetworkUser> cameraShareRequestSwap;
		protected virtual void OnCameraShare_RequestSwap(NetworkUser slave)
		{
			if (cameraShareRequestSwap != null) {
				cameraShareRequestSwap (slave);
			}
		}

		/// <summary>
		/// Records an incoming swap request from a slave user and updates the pending count before
		/// raising the event.
		/// </summary>
		protected virtual void OnCameraShare_RequestSwap(EvvirelPlayer slavePlayer)
		{
			var slave = CurrentEvvirelRoom.GetUser(slavePlayer.NickName);
			if (slave != null) {
				slave.CameraShare_SwapRequest = true;

				computeCameraShare_SwapRequests ();

				OnCameraShare_RequestSwap (slave);
			}
		}

		private Action<NetworkUser> cameraShareRequestSwapCancel;
		protected virtual void OnCameraShare_RequestSwap_Cancel(NetworkUser slave)
		{
			if (cameraShareRequestSwapCancel != null) {
				cameraShareRequestSwapCancel (slave);
			}
		}

		/// <summary>
		/// Acts only if the request is still pending, so a duplicate cancel raises nothing.
		/// </summary>
		protected virtual void OnCameraShare_RequestSwap_Cancel(EvvirelPlayer slavePlayer)
		{
			var slave = CurrentEvvirelRoom.GetUser(slavePlayer.NickName);
			if (slave != null) if (slave.CameraShare_SwapRequest) {
				slave.CameraShare_SwapRequest = false;

				computeCameraShare_SwapRequests ();

				OnCameraShare_RequestSwap_Cancel (slave);
			}
		}

		private Action<NetworkUser> cameraShareAnswerSwapOk;
		protected virtual void OnCameraShare_AnswerSwap_Ok(NetworkUser master)
		{
			if (cameraShareAnswerSwapOk != null) {
				cameraShareAnswerSwapOk (master);
			}
		}

		private Action<NetworkUser> cameraShareAnswerSwapCancel;
		protected virtual void OnCameraShare_AnswerSwap_Cancel(NetworkUser master)
		{
			if (cameraShareAnswerSwapCancel != null) {
				cameraShareAnswerSwapCancel (master);
			}
		}

		/// <summary>
		/// The master refused our swap. The event carries the stored CameraShare_SwapRequestLocal,
		/// which may be null, not the looked-up user; the stored request is cleared.
		/// </summary>
		protected virtual void OnCameraShare_AnswerSwap_Cancel(EvvirelPlayer masterPlayer)
		{
			var master = CurrentEvvirelRoom.GetUser(masterPlayer.NickName);
			if (master != null) {

				var reqSwap = LocalUser.CameraShare_SwapRequestLocal;
				LocalUser.CameraShare_SwapRequestLocal = null;

				OnCameraShare_AnswerSwap_Cancel (reqSwap);
			}
		}

		private Action<NetworkUser> networkUserJoined;

		protected internal virtual void OnNetworkUser_Joined(NetworkUser user)
		{
			if (networkUserJoined != null) {
				networkUserJoined (user);
			}
		}

		private Action<NetworkUser> networkUserLeaved;

		protected internal virtual void OnNetworkUser_Leaved(NetworkUser user)
		{
			if (networkUserLeaved != null) {
				networkUserLeaved (user);
			}
		}

		private Action networkUserSyncStates;

		protected internal virtual void OnNetworkUser_SyncStates()
		{
			if (networkUserSyncStates != null) {
				networkUserSyncStates ();
			}
		}

		#endregion

		#region private

		#region operations

		/// <summary>
		/// Sends the given floats as one camera position; only the master player of a ready client
		/// sends, and receivers apply it only if that player is their master.
		/// </summary>
		protected void PostCameraPosition(float[] pos)
		{
            if (!IsReady) {
                return;
            }

			if (!LocalEvvirelPlayer.IsMaster) {
				return;
			}

			ObjFloats msg = new ObjFloats ();

			msg.val = new List<float> (pos);

			opEvent (EventEnum.CameraPosition, ObjFloats.SerializeToBytes (msg));
		}

		/// <summary>
		/// Called from Update at most every intervalMove ms while ready and master; an override is
		/// expected to call PostCameraPosition.
		/// </summary>
		protected virtual void OnPostCameraPosition()
		{
			
		}
		#endregion

		#region Events

		/// <summary>
		/// Receives positions from the local player's current master; empty by default.
		/// </summary>
		protected virtual void OnGetCameraPosition(float[] pos)
		{
			
		}

		protected virtual void OnSetCameraControl(bool bRemoteControl)
		{
			
		}

		/// <summary>
		/// Recomputes every user's camera-share state from player flags, then raises the events
		/// implied by the change. It runs after membership or camera changes and after local
		/// breaks. Camera control is updated even when there is no room.
		/// </summary>
		protected virtual void OnCameraShareSyncStates()
		{
			OnSetCameraControl (LocalEvvirelPlayer.IsSlave);

			if (CurrentEvvirelRoom == null)
				return;

			var Local_MasterUser = LocalUser.CameraShare_Master;

			LocalUser.CameraShare_StatePrev = LocalUser.CameraShare_State;

			// Slave counts are zeroed first because the loop below counts them up from scratch.
			foreach (var user in CurrentEvvirelRoom.Users.Values) {
				user.CameraShare_Slaves = 0;
			}

			foreach (var user in CurrentEvvirelRoom.Users.Values) {

                int evvirelpPlayers_isEditorCount = 0;

                foreach(var player in user.evvirelPlayers.Values){
                    if(!player.IsIgnore && !player.IsEditor && !player.IsDisableCameraShare)
                    {
                        // When a user has several eligible players, the last one enumerated
                        // decides the state. Ineligible players are only counted, so a user whose
                        // players are all ineligible keeps the values left from the previous sync
                        // until the Ignore check below.
                        user.CameraShare_State = player.IsMaster ? NetworkUser.CameraShareState.Master : NetworkUser.CameraShareState.Free;
                        if (player.IsSlave)
                        {
                            var master = CurrentEvvirelRoom.GetPlayer(player.MasterCameraActorID);
                            if (master != null)
                            {
                                user.CameraShare_State = NetworkUser.CameraShareState.Slave;

                                var masterU = CurrentEvvirelRoom.GetUser(master.NickName);

                                user.CameraShare_Master = masterU;

                                masterU.CameraShare_Slaves += 1;
                            }
                        }
                        else
                        {
                            user.CameraShare_Master = null;
                        }
                    }else{
                        evvirelpPlayers_isEditorCount++;
                    }
				}

				// The local user is forced to Ignore only by its own player's flag. A remote user
				// becomes Ignore when none of its players is eligible; for example, two players
				// both marked editor give a count of 2, equal to the player count.
				if (user.IsLocal) {
					if (LocalEvvirelPlayer.IsIgnore)
					{
						user.CameraShare_State = NetworkUser.CameraShareState.Ignore;
						user.CameraShare_Master = null;
					}
				}
				else if(user.evvirelPlayers.Count == evvirelpPlayers_isEditorCount){
					user.CameraShare_State = NetworkUser.CameraShareState.Ignore;
				}


			}

			// Local state changed. Free to Master or Slave starts a new session time. A pending
			// swap request succeeds if the local user is now Master. Incoming swap requests are
			// dropped once the local user is no longer Master.
			if (LocalUser.CameraShare_StatePrev != LocalUser.CameraShare_State) {
				
				if (LocalUser.CameraShare_State == NetworkUser.CameraShareState.Master
					|| LocalUser.CameraShare_State == NetworkUser.CameraShareState.Slave) {
					if (LocalUser.CameraShare_StatePrev == NetworkUser.CameraShareState.Free) {
						LocalUser.CameraShare_SessionStartup = DateTime.UtcNow;
					}
				}

				OnCameraShare_LocalUser_State (LocalUser.CameraShare_State);

				if (LocalUser.CameraShare_SwapRequestLocal != null) {

					var master = LocalUser.CameraShare_SwapRequestLocal;
					LocalUser.CameraShare_SwapRequestLocal = null;

					if (LocalUser.CameraShare_State == NetworkUser.CameraShareState.Master) {
						OnCameraShare_AnswerSwap_Ok (master);
					}

				}

				if (LocalUser.CameraShare_State != NetworkUser.CameraShareState.Master) {
					foreach (var user in CurrentEvvirelRoom.Users.Values) {
						user.CameraShare_SwapRequest = false;
					}
				}
			}

			// A swap request that no longer points at the current master, including one left
			// without any master, is cancelled here.
			if (LocalUser.CameraShare_SwapRequestLocal != null && LocalUser.CameraShare_SwapRequestLocal != LocalUser.CameraShare_Master) {

				var master = LocalUser.CameraShare_SwapRequestLocal;
				LocalUser.CameraShare_SwapRequestLocal = null;

				OnCameraShare_AnswerSwap_Cancel (master);

			}

			// Settles outgoing join requests. A requested user that became a slave of the local
			// player answers Ok. A user that became a slave of someone else, became a master, or
			// any request while the local user is itself a slave answers Cancel. The count is
			// reset to 0 so each request resolves once.
			foreach (var player in CurrentEvvirelRoom.Players.Values) {
				if (!player.IsLocal) {

					var masterPlayer = player;

					var masterUser = CurrentEvvirelRoom.GetUser (masterPlayer.NickName);
					if (masterUser != null) {
						if (masterUser.CameraShare_JoinRequests > 0) {
							if (masterPlayer.IsSlave) {
								
								masterUser.CameraShare_JoinRequests = 0;

								if (masterPlayer.MasterCameraActorID == LocalEvvirelPlayer.ID) {
									OnCameraShare_AnswerJoin_Ok (masterUser);
								} else {
									OnCameraShare_AnswerJoin_Cancel (masterUser);
								}
							} else if (masterPlayer.IsMaster) {

								masterUser.CameraShare_JoinRequests = 0;
								OnCameraShare_AnswerJoin_Cancel (masterUser);

							} 

							if (LocalUser.CameraShare_State == NetworkUser.CameraShareState.Slave) {
								masterUser.CameraShare_JoinRequests = 0;
								OnCameraShare_AnswerJoin_Cancel (masterUser);
							}
						}

						// A player that is now a slave can no longer be followed, so its pending
						// request to the local user is dropped.
						if (masterPlayer.CameraShare_slaveJoinRequest) {
							if (masterPlayer.IsSlave) {
								masterPlayer.CameraShare_slaveJoinRequest = false;
							}
						}
					}
				}
			}

			computeCameraShare_SwapRequests ();

			// The previous master was captured at the start so a change can be reported once,
			// after all states are final.
			if (Local_MasterUser != LocalUser.CameraShare_Master) {
				OnCameraShare_MasterChanged (Local_MasterUser, LocalUser.CameraShare_Master);
			}

			OnNetworkUser_SyncStates ();
		}

		#endregion

		#region Cache Commands

		/// <summary>
		/// Counts other users with a pending swap request, only while the local user is Master;
		/// otherwise the stored count is left unchanged.
		/// </summary>
		private void computeCameraShare_SwapRequests()
		{
			if (LocalUser.CameraShare_State == NetworkUser.CameraShareState.Master) {
				int value = 0;
				foreach (var user in CurrentEvvirelRoom.Users.Values) {
					if (user != LocalUser && user.CameraShare_SwapRequest) {
						value++;
					}
				}
				LocalUser.CameraShare_SwapRequests = value;
			}
		}

		/// <summary>
		/// Builds a camera-share operation. The command goes under key 3, the master's ID under key
		/// 4 and the slave's ID under key 5; each ID is added only for a non-null player. Nothing
		/// is sent unless IsReady, and onOperationResponse takes no action on the reply.
		/// </summary>
		private void CameraShare_Request(CameraShareCommandEnum cmd, EvvirelPlayer master, EvvirelPlayer slave)
		{
            if (!IsReady) {
                return;
            }

			ObjItemList items;

			items = ObjItemList.New ();

			items.items.Add (new ObjItem (3, new Obj ((int)cmd)));

			if (master != null) {
				items.items.Add (new ObjItem (4, new Obj (master.ID)));
			}

			if (slave != null) {
				items.items.Add (new ObjItem (5, new Obj (slave.ID)));
			}

			opOperation (OperationEnum.CameraShare, ObjItemList.SerializeToBytes(items));
		}

        /// <summary>
        /// Empty virtual hooks for subclasses; nothing in this class calls them.
        /// </summary>
        public virtual void OnUpdateSemanticsTable(byte[] bytes)
		{

		}

        public virtual void OnUpdateFOV(float fov)
        {
        }

        public virtual void OnUpdateVisibilityDistance(float dist)
        {

        }

        public virtual void OnUpdateCameraHeight(float height)
        {

        }

        public virtual void OnUpdateBacklightObject(int indx)
        {

        }

        public virtual void OnUpdateBacklightObjects(byte[] bytes)
        {

        }

        public virtual void OnUpdateShowObjectInfo(int state)
        {
        }

        public virtual void OnUpdateClipping(byte[] bytes)
        {

        }

        public virtual void OnUpdateSheetPort(byte[] bytes)
        {

        }

        public virtual void OnUpdateSheetPortPosition(byte[] bytes)
        {

        }

        public virtual void OnUpdateIsolate(bool isolate)
        {

        }

        #endregion
		#endregion
		#endregion
    }


}
