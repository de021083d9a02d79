/*
 * Carries three kinds of remote call between connected apps over the router: one-way actions,
 * requests that get one answer, and long-running tasks that stream progress back and can be
 * cancelled. On the calling side, a MsgRPC holding a method name, a payload and (for requests and
 * tasks) a marker is posted to the target, and the reply callback is stored under that marker. On
 * the receiving side, the method is found by reflection on the owner's type and invoked.
 * OnInputMsgRPC routes incoming messages by code, and OnDisconnected fails pending calls and
 * cancels tasks tied to a lost app. LockHost and requestLock build a queued lock on tasks,
 * signalling through progress text.
 */
using System;
using System.Collections.Generic;

using vib;

namespace DorviLin
{
    public partial class RPC
    {
        /// <summary>
        /// Outcome codes passed to answer callbacks and carried as an int in MsgRPC.result. Ok is
        /// zero and every failure is negative, so a reply's result casts straight back to this
        /// enum.
        /// </summary>
        public enum Result
        {
            Ok = 0,
            Disconnected = -1,
            NotFound = -2,
            Dublicate = -3,
            Exception = -4,
            // the names and codes later callers (001, 003) use
            OK = Ok,
            /// <summary>
            /// OK, RESULT_OK and ErrorIgnored share zero with Ok, so a success reply compares equal
            /// to any of them.
            /// </summary>
            RESULT_OK = Ok,
            ErrorIgnored = Ok,
            /// <summary>
            /// RPC itself only ever reports Ok, NotFound, Dublicate, Exception and Disconnected;
            /// the remaining codes are there for callers.
            /// </summary>
            Timeout = -5,
            ServerTimedOut = -6,
            ConnectionError = -7,
            ProtocolError = -8,
            NotAllowed = -9,
            ErrorAppNotFound = -10,
            RequestReOpen = -11,
            RequestLater = -12,
            OpCancel = -13,
            Canceled = -14
        }

        /// <summary>
        /// Every outgoing message is posted through this app, and incoming method names are looked
        /// up on its runtime type. It is set once by the constructor.
        /// </summary>
        protected AppCommon owner;
        /// <summary>
        /// Counter for request markers, incremented under lock(this) so concurrent requests get
        /// distinct keys into requestMap. Tasks use their own counter, so a request and a task may
        /// carry the same marker value without clashing.
        /// </summary>
        private int requestMarker;

        //----- action ---------------------------------------
        public
        void action(string method, byte[] data, AppCommon to_app = null, bool include_server_mirror = false)
        {
            // No marker is set because no reply is expected; the receiver neither answers nor
            // tells the sender when the method is missing.
            MsgRPC msgRPC = new MsgRPC
            {
                code = MsgRPC.Code.action,
                method = method,
                data = data
            };

            // Actions use the owner's Post overload with message type 62 and the optional
            // destination and server-mirror flag. Requests and tasks instead build a Router.Msg of
            // type 190 addressed by peer id.
            owner.Post(MsgRPC.SerializeToBytes(msgRPC), 62, to_app, include_server_mirror);
        }

        /// <summary>
        /// Same payload as action, but handed to PostBroadcast instead of addressed to one app.
        /// </summary>
        public
        void actionBroadcast(string method, byte[] data)
        {
            MsgRPC msgRPC = new MsgRPC
            {
                code = MsgRPC.Code.action,
                method = method,
                data = data
            };

            owner.PostBroadcast(MsgRPC.SerializeToBytes(msgRPC), 62);
        }

        /// <summary>
        /// Looks up a public method on the owner's runtime type named by msgRPC.method with
        /// parameters (AppCommon, byte[]), and calls it with the sender and payload. A method with
        /// that name but another signature counts as not found and is only logged.
        /// </summary>
        void onAction(AppCommon from, Router.Msg msg, MsgRPC msgRPC)
        {
            System.Reflection.MethodInfo method = owner.GetType().GetMethod(msgRPC.method, new Type[]{ typeof(AppCommon), typeof(byte[])});

            if (method != null)
            {
                method.Invoke(owner, new object[] { from, msgRPC.data });
            }
            else SLog.Write("rpc.onAction: method '{0}' not found", msgRPC.method);
        }
        //----- !action ---------------------------------------

        //----- request ---------------------------------------
        public
        void request(string method, byte[] data, Action<Result, byte[]> answer)
        {
            // Targets the owner itself, so the call runs one of the owner's own methods.
            request(owner, method, data, answer);
        }

        public
        void request(AppCommon target, string method, byte[] data, Action<Result, byte[]> answer)
        {
            // If the master, the owner or the target is offline, answer is called synchronously on
            // the caller's thread with Disconnected. Nothing is stored or sent.
            if (!owner.AppMaster.IsConnected || !owner.IsConnected || !target.IsConnected)
            {
                answer(Result.Disconnected, null);
                return;
            }

            int marker = 0;
            lock (this)
            {
                marker =requestMarker++;
            }

            MsgRPC msgRPC = new MsgRPC
            {
                code = MsgRPC.Code.request,
                marker = marker,
                method = method,
                data = data
            };

            // dest_peer_id is a byte, so only target.PeerID values 0 to 255 are carried unchanged.
            Router.Msg msg = new Router.Msg
            {
                type = 190,
                buf = MsgRPC.SerializeToBytes(msgRPC),
                dest_peer_id = (byte)target.PeerID
            };

            Request request = new Request()
            {
                target = target,
                answer = answer
            };

            // The callback is registered before Post, so an answer that arrives at once on another
            // thread finds it. Dictionary.Add throws if the same marker is still pending.
            lock (this)
            {
                requestMap.Add(msgRPC.marker, request);
            }

            owner.Post(msg);
        }

        /// <summary>
        /// Pending-request record. target lets onRequestDisconnected find requests aimed at a lost
        /// app. answer is called at most once, by whichever of onAnswer or onRequestDisconnected
        /// removes the entry first.
        /// </summary>
        class Request
        {
            public AppCommon target;
            public Action<Result, byte[]> answer;
        }

        /// <summary>
        /// Pending requests keyed by marker; every access happens under lock(this).
        /// </summary>
        private Dictionary<int, Request> requestMap = new Dictionary<int, Request>();

        /// <summary>
        /// Answers an incoming request by finding a public owner method taking (AppCommon, byte[],
        /// Action&lt;byte[]&gt;). That method gets a delegate which sends its result back to the
        /// sender with the original marker.
        /// </summary>
        void onRequest(AppCommon from, Router.Msg msg, MsgRPC msgRPC)
        {
            // Every reply, success or failure, reuses the request's marker with code answer so the
            // caller's onAnswer can match it.
            Func<MsgRPC> makeMsgRPC = delegate()
            {
                return new MsgRPC
                {
                    code = MsgRPC.Code.answer,
                    marker = msgRPC.marker
                };
            };

            // Replies go to msg.src_peer_id, the peer that sent the request.
            Func<MsgRPC, Router.Msg> makeMsg = delegate(MsgRPC _msgRPC)
            {
                return new Router.Msg
                {
                    type = 190,
                    buf = MsgRPC.SerializeToBytes(_msgRPC),
                    dest_peer_id = msg.src_peer_id
                };
            };

            System.Reflection.MethodInfo method = null;
            // An exception from the lookup, such as for a null method name, is logged and leaves
            // method null, so the caller receives NotFound.
            try
            {
                method = owner.GetType().GetMethod(msgRPC.method, 
                        new Type[] {typeof(AppCommon),
                                    typeof(byte[]),
                            typeof(Action<byte[]>) });
            }
            catch (Exception ex)
            {
                SLog.Write("{0}", ex.ToString());
            }

            if (method == null)
            {
                MsgRPC _msgRPC = makeMsgRPC();
                _msgRPC.result = (int)Result.NotFound;

                owner.Post(makeMsg(_msgRPC));

                SLog.Write("rpc.onRequest: method '{0}' not found", msgRPC.method);
                return;
            }

            // The handler may call answer later, from another thread, after Invoke has returned.
            // Each call posts an Ok reply, but the caller uses only the first, because onAnswer
            // removes the marker on receipt.
            Action<byte[]> answer = delegate(byte[] data)
            {
                MsgRPC _msgRPC = makeMsgRPC();
                _msgRPC.data = data;
                _msgRPC.result = (int)Result.Ok;

                owner.Post(makeMsg(_msgRPC));
            };

            // A synchronous exception from the handler is reported as Result.Exception. If the
            // handler had already called answer, the caller has consumed that Ok reply and drops
            // this one.
            try
            {
                method.Invoke(owner, new object[] { from, msgRPC.data, answer });
            }
            catch (Exception ex)
            {
                SLog.Write("{0}", ex.ToString());

                MsgRPC _msgRPC = makeMsgRPC();
                _msgRPC.result = (int)Result.Exception;

                owner.Post(makeMsg(_msgRPC));
            }
        }

        /// <summary>
        /// Removes the pending entry under lock and calls the callback outside it, so a second
        /// reply for the same marker is dropped and the callback can start new requests. The
        /// callback runs on whichever thread delivers the message.
        /// </summary>
        void onAnswer(AppCommon from, Router.Msg msg, MsgRPC msgRPC)
        {
            Request request = null;

            lock (this)
            {
                if (requestMap.TryGetValue(msgRPC.marker, out request) == false)
                {
                    return;
                }
                requestMap.Remove(msgRPC.marker);
            }

            // data is whatever the handler passed to answer; failure replies never set it.
            request.answer((Result)msgRPC.result, msgRPC.data);
        }

        /// <summary>
        /// Collects the markers aimed at the lost app under one lock, then removes and fails each
        /// one under a separate lock, so callbacks run unlocked. If onAnswer takes an entry in
        /// between, the indexer throws KeyNotFoundException, the catch logs it, and the callback is
        /// not called a second time.
        /// </summary>
        void onRequestDisconnected(AppCommon app)
        {
            List<int> remMarkerList = null;

            lock (this)
            {
                foreach (KeyValuePair<int, Request> kvp in requestMap)
                {
                    if (kvp.Value.target == app)
                    {
                        if (remMarkerList == null)
                        {
                            remMarkerList = new List<int>();
                        }
                        remMarkerList.Add(kvp.Key);
                    }
                }
            }

            if (remMarkerList != null)
            {
                foreach(int marker in remMarkerList)
                {
                    try
                    {
                        Request request = null;

                        lock (this)
                        {
                            request = requestMap[marker];

                            requestMap.Remove(marker);
                        }

                        request.answer(Result.Disconnected, null);
                    }
                    catch (Exception ex)
                    {
                        SLog.Write("{0}", ex.ToString());
                    }
                }
            }
        }
        //----- !request ---------------------------------------

        //----- progress task ---------------------------------------
        public class ProgressAsync : vib.ProgressAsyncBase
        {
            /// <summary>
            /// Copies value into value_reported and calls update, but only when there is an update
            /// callback. An exception from the callback is logged and never reaches whoever
            /// triggered the update.
            /// </summary>
            protected override
            void doUpdate()
            {
                if (update == null)
                {
                    return;
                }

                value_reported = value;

                try
                {
                    update(this);
                }
                catch (Exception ex)
                {
                    SLog.Write("{0}", ex.ToString());
                }
            }

            /// <summary>
            /// Sends one text message through the update callback. message is set only around the
            /// synchronous doUpdate call and is cleared afterwards. LockHost uses this to send its
            /// lock status strings.
            /// </summary>
            public
            void post(string message)
            {
                this.message = message;
                doUpdate();
                this.message = null;
            }

            /// <summary>
            /// isMainThreadUpdate goes to the base unchanged: onTaskRequest passes true on the host
            /// side, and both requestLock overloads pass false on the caller side.
            /// </summary>
            public
            ProgressAsync(
                Action<vib.ProgressAsyncInterface> update = null, bool isMainThreadUpdate = true)
                : base(update, isMainThreadUpdate)
            {
            }
        }

        /// <summary>
        /// Caller-side record of a running task. progress receives the streamed updates.
        /// progress_listener is the cancel hook registered on it, kept so it can be unregistered
        /// when the task ends or its target disconnects.
        /// </summary>
        private
        class TaskRequest
        {
            public AppCommon target;
            public Action<Result, byte[]> answer;
            public vib.ProgressAsyncInterface progress;
            public Action progress_listener;
        }

        /// <summary>
        /// Host-side record of a running task. initiator lets onTaskDisconnected cancel tasks
        /// started by a lost app. progress is the ProgressAsync handed to the handler, and its
        /// updates are forwarded to the initiator.
        /// </summary>
        private
        class Task
        {
            public AppCommon initiator;
            public vib.ProgressAsyncInterface progress;
        }

        /// <summary>
        /// Task markers come from their own counter, separate from requestMarker.
        /// </summary>
        private int taskRequestMarker;
        private Dictionary<int, TaskRequest> taskRequestMap = new Dictionary<int, TaskRequest>();
        /// <summary>
        /// Host-side running tasks keyed by taskKey: method, sender peer id and marker joined as
        /// text. For example, method "scan" from peer 5 with marker 12 gives "scan512".
        /// </summary>
        private Dictionary<string, Task> taskMap = new Dictionary<string, Task>();

        /// <summary>
        /// Runs the task on the owner itself.
        /// </summary>
        public
        void task(string method, byte[] data, Action<Result, byte[]> answer, vib.ProgressAsyncInterface progress)
        {
            task(owner, method, data, answer, progress);
        }

        /// <summary>
        /// Registers the callback and hooks the progress object's cancel request so it sends
        /// task_cancel with the same marker, then sends task_request. As with request, a
        /// disconnected master, owner or target makes it answer Disconnected synchronously without
        /// registering anything.
        /// </summary>
        public
        void task(AppCommon target, string method, byte[] data, Action<Result, byte[]> answer, vib.ProgressAsyncInterface progress)
        {
            if (!owner.AppMaster.IsConnected || !owner.IsConnected || !target.IsConnected)
            {
                answer(Result.Disconnected, null);
                return;
            }

            int marker = 0;
            lock (this)
            {
                marker = taskRequestMarker++;
            }

            // Every message for this task carries the same marker and method, because the host's
            // taskKey needs both to match a cancel to its task.
            Func<MsgRPC> makeMsgRPC = delegate()
            {
                return new MsgRPC()
                {
                    marker = marker,
                    method = method
                };
            };

            Func<MsgRPC, Router.Msg> makeMsg = delegate(MsgRPC _msgRPC)
            {
                return new Router.Msg
                {
                    type = 190,
                    buf = MsgRPC.SerializeToBytes(_msgRPC),
                    dest_peer_id = (byte)target.PeerID
                };
            };

            TaskRequest taskRequest = new TaskRequest()
            {
                target = target,
                answer = answer,
                progress = progress
            };

            // Without a progress object the task cannot be cancelled, and onTaskProgress drops
            // whatever progress the host sends.
            if (progress != null)
            {
                taskRequest.progress_listener += delegate()
                    {
                        MsgRPC _msgRPC = makeMsgRPC();
                        _msgRPC.code = MsgRPC.Code.task_cancel;

                        owner.Post(makeMsg(_msgRPC));
                    };

                // The listener stays registered until onTaskAnswer or onTaskDisconnected removes
                // it, so a cancel requested before then reaches the host.
                progress.AddCancelRequestListener(taskRequest.progress_listener);
            }

            // Registered before posting, so an early answer or progress message finds the entry.
            lock (this)
            {
                taskRequestMap.Add(marker, taskRequest);
            }

            MsgRPC msgRPC = makeMsgRPC();
            msgRPC.code = MsgRPC.Code.task_request;
            msgRPC.data = data;

            owner.Post(makeMsg(msgRPC));
        }

        /// <summary>
        /// Removes the entry, unregisters the cancel listener so later cancels send nothing, then
        /// calls answer outside the lock. A reply for an unknown or already finished marker is
        /// ignored.
        /// </summary>
        void onTaskAnswer(AppCommon from, Router.Msg msg, MsgRPC msgRPC)
        {
            TaskRequest taskRequest = null;

            lock (this)
            {
                if (taskRequestMap.TryGetValue(msgRPC.marker, out taskRequest) == false)
                {
                    return;
                }
                taskRequestMap.Remove(msgRPC.marker);
            }

            if (taskRequest.progress_listener != null)
            {
                taskRequest.progress.RemCancelRequestListener(taskRequest.progress_listener);
            }

            taskRequest.answer((Result)msgRPC.result, msgRPC.data);
        }

        /// <summary>
        /// Leaves the entry in place, because a task may report many times before it answers. The
        /// MsgProgress payload is applied as operation counters first, then the fraction and info
        /// text.
        /// </summary>
        void onTaskProgress(AppCommon from, Router.Msg msg, MsgRPC msgRPC)
        {
            TaskRequest taskRequest = null;

            lock (this)
            {
                if (taskRequestMap.TryGetValue(msgRPC.marker, out taskRequest) == false)
                {
                    return;
                }
            }

            if (taskRequest.progress != null)
            {
                MsgProgress msgProgress = MsgProgress.Deserialize(msgRPC.data);
                taskRequest.progress.setOperation(msgProgress.operation, msgProgress.complete, msgProgress.total);
                taskRequest.progress.set(msgProgress.progress, msgProgress.info);
            }
        }

        /// <summary>
        /// Uses the sender peer from the message, so the cancel later sent by that same peer with
        /// the same method and marker produces the same key.
        /// </summary>
        string taskKey(Router.Msg msg, MsgRPC msgRPC)
        {
            return string.Format("{0}{1}{2}", msgRPC.method, msg.src_peer_id, msgRPC.marker);
        }

        /// <summary>
        /// A key that is absent is simply skipped, so both the answer delegate and the exception
        /// path can call this.
        /// </summary>
        void taskRemoveFromMap(Router.Msg msg, MsgRPC msgRPC)
        {
            string key = taskKey(msg, msgRPC);

            Task task = null;
            lock (this)
            {
                if (taskMap.TryGetValue(key, out task) == true)
                {
                    taskMap.Remove(key);
                }
            }
        }

        /// <summary>
        /// Host side of a task. It finds a public owner method taking (AppCommon, byte[],
        /// Action&lt;byte[]&gt;, ProgressAsyncInterface) and records the task in taskMap so it can
        /// be cancelled. It then invokes the method with an answer delegate and a ProgressAsync
        /// whose every update is sent back as task_progress.
        /// </summary>
        void onTaskRequest(AppCommon from, Router.Msg msg, MsgRPC msgRPC)
        {
            Func<MsgRPC> makeMsgRPC = delegate()
            {
                return new MsgRPC
                {
                    code = MsgRPC.Code.task_answer,
                    marker = msgRPC.marker
                };
            };

            Func<MsgRPC, Router.Msg> makeMsg = delegate(MsgRPC _msgRPC)
            {
                return new Router.Msg
                {
                    type = 190,
                    buf = MsgRPC.SerializeToBytes(_msgRPC),
                    dest_peer_id = msg.src_peer_id
                };
            };

            System.Reflection.MethodInfo method = null;
            try
            {
                method = owner.GetType().GetMethod(msgRPC.method, 
                        new Type[] {typeof(AppCommon),
                                   typeof(byte[]),
                                          typeof(Action<byte[]>), 
                                    typeof(vib.ProgressAsyncInterface)});
            }
            catch (Exception ex)
            {
                SLog.Write("{0}", ex.ToString());
            }

            if (method == null)
            {
                MsgRPC _msgRPC = makeMsgRPC();
                _msgRPC.result = (int)Result.NotFound;

                owner.Post(makeMsg(_msgRPC));

                SLog.Write("rpc.onTask: method '{0}' not found", msgRPC.method);
                return;
            }

            // Each update snapshots the fraction, info text and operation counters and posts them
            // to the sender with code task_progress.
            Task task = new Task()
            {
                initiator = from,
                progress = new ProgressAsync(delegate(vib.ProgressAsyncInterface pr)
                {
                    MsgRPC _msgRPC = makeMsgRPC();
                    _msgRPC.code = MsgRPC.Code.task_progress;

                    string progress_info;
                    float progress = pr.Get(out progress_info);

                    MsgProgress msgProgress = new MsgProgress
                    {
                        progress = progress,
                        info = progress_info
                    };

                    long operation, total;
                    // GetOperation returns the operation and fills the completed and total counts.
                    // onTaskProgress passes them back to setOperation in the same order.
                    msgProgress.operation = pr.GetOperation(out operation, out total);
                    msgProgress.complete = operation;
                    msgProgress.total = total;

                    _msgRPC.data = MsgProgress.SerializeToBytes(msgProgress);

                    owner.Post(makeMsg(_msgRPC));

                }, true)
            };

            // If the same key is still running, Add throws, the new request is answered with
            // Dublicate, and its method is not invoked.
            try
            {
                lock (this)
                {
                    taskMap.Add(taskKey(msg, msgRPC), task);
                }
            }
            catch (Exception ex)
            {
                SLog.Write("{0}", ex.ToString());

                MsgRPC _msgRPC = makeMsgRPC();
                _msgRPC.result = (int)Result.Dublicate;

                owner.Post(makeMsg(_msgRPC));
                return;
            }

            // The task is removed before the reply, so a cancel arriving afterwards finds nothing.
            // makeMsgRPC gives the reply code task_answer.
            Action<byte[]> answer = delegate(byte[] data)
            {
                taskRemoveFromMap(msg, msgRPC);

                MsgRPC _msgRPC = makeMsgRPC();
                _msgRPC.data = data;
                _msgRPC.result = (int)Result.Ok;

                owner.Post(makeMsg(_msgRPC));
            };

            // A synchronous exception drops the task and returns Exception. A handler that returns
            // normally may keep working and answer later.
            try
            {
                method.Invoke(owner, new object[] { from, msgRPC.data, answer, task.progress });
            }
            catch (Exception ex)
            {
                SLog.Write("{0}", ex.ToString());

                taskRemoveFromMap(msg, msgRPC);
                
                MsgRPC _msgRPC = makeMsgRPC();
                _msgRPC.result = (int)Result.Exception;

                owner.Post(makeMsg(_msgRPC));
            }
        }

        /// <summary>
        /// Only signals the handler's progress object; the task stays in taskMap until the handler
        /// answers. An unknown key, such as for a task that already finished, is ignored.
        /// </summary>
        void onTaskCancel(AppCommon from, Router.Msg msg, MsgRPC msgRPC)
        {
            string key = taskKey(msg, msgRPC);

            Task task = null;
            lock (this)
            {
                if (taskMap.TryGetValue(key, out task) == true)
                {
                    task.progress.CancelRequest();
                }
            }
        }

        /// <summary>
        /// Makes two cleanups for a lost app. It fails every task the owner started on that app
        /// with Disconnected, unregistering their cancel listeners. It also cancels every task that
        /// app started here, removing it from taskMap. Both use onRequestDisconnected's
        /// collect-then-remove pattern, with per-entry locks and logged exceptions.
        /// </summary>
        void onTaskDisconnected(AppCommon app)
        {
            List<int> remMarkerList = null;

            lock (this)
            {
                foreach (KeyValuePair<int, TaskRequest> kvp in taskRequestMap)
                {
                    if (kvp.Value.target == app)
                    {
                        if (remMarkerList == null)
                        {
                            remMarkerList = new List<int>();
                        }
                        remMarkerList.Add(kvp.Key);
                    }
                }
            }

            if (remMarkerList != null)
            {
                foreach (int marker in remMarkerList)
                {
                    try
                    {
                        TaskRequest taskRequest = null;

                        lock (this)
                        {
                            taskRequest = taskRequestMap[marker];

                            taskRequestMap.Remove(marker);
                        }

                        if (taskRequest.progress_listener != null)
                        {
                            taskRequest.progress.RemCancelRequestListener(taskRequest.progress_listener);
                        }

                        taskRequest.answer(Result.Disconnected, null);
                    }
                    catch (Exception ex)
                    {
                        SLog.Write("{0}", ex.ToString());
                    }
                }
            }

            List<string> remTaskList = null;

            lock (this)
            {
                foreach (KeyValuePair<string, Task> kvp in taskMap)
                {
                    if (kvp.Value.initiator == app)
                    {
                        if (remTaskList == null)
                        {
                            remTaskList = new List<string>();
                        }
                        remTaskList.Add(kvp.Key);
                    }
                }
            }

            if (remTaskList != null)
            {
                foreach (string task_key in remTaskList)
                {
                    try
                    {
                        Task task = null;

                        lock (this)
                        {
                            task = taskMap[task_key];

                            taskMap.Remove(task_key);
                        }

                        // The task leaves taskMap before it is cancelled, so the handler's later
                        // answer finds nothing for taskRemoveFromMap to remove.
                        task.progress.CancelRequest();
                    }
                    catch (Exception ex)
                    {
                        SLog.Write("{0}", ex.ToString());
                    }
                }
            }
        }
        //----- !progress task ---------------------------------------
        public
        class LockHost
        {
            /// <summary>
            /// One waiter: the requesting app, the callback run when its entry leaves the queue,
            /// and the progress of its task, which carries the lock status text.
            /// </summary>
            protected
            class Item
            {
                public AppCommon app;
                public Action on_end;
                public vib.ProgressAsyncInterface progress;
            }

            /// <summary>
            /// FIFO of waiters; the first item holds the lock and the rest wait. requestLock is
            /// given a task's progress object, so status text reaches the caller as progress, and
            /// cancelling that progress removes the waiter.
            /// </summary>
            protected LinkedList<Item> queue = new LinkedList<Item>();

            public virtual
            string id {
                get { return ""; }
            }

            /// <summary>
            /// True while any waiter is queued, read under the same lock that guards queue changes.
            /// </summary>
            public
            bool IsLocked
            {
                get
                {
                    bool locked = false;
                    lock (this)
                    {
                        locked = queue.Count > 0;
                    }
                    return locked;
                }
            }

            /// <summary>
            /// Called inside the lock when an app becomes first in the queue; empty in the base.
            /// </summary>
            protected virtual
            void locked(AppCommon app)
            {
            }

            /// <summary>
            /// Called inside the lock when the holder leaves and nobody is waiting, with the app
            /// that released it.
            /// </summary>
            protected virtual
            void unlocked(AppCommon app)
            {
            }

            /// <summary>
            /// Casts to RPC.ProgressAsync, so any other progress implementation given to
            /// requestLock throws InvalidCastException here.
            /// </summary>
            protected
            void post(Item item, string msg)
            {
                ((ProgressAsync)item.progress).post(msg);
            }

            /// <summary>
            /// The first waiter is told "lock" at once. Otherwise the newcomer is told "busy" plus
            /// the holder's peer id, and the holder is told "request_free" plus the newcomer's id.
            /// For example, holder 3 and newcomer 7 give "busy 3" and "request_free 7".
            /// </summary>
            void addRequest(Item item)
            {
                lock (this)
                {
                    queue.AddLast(item);
                    if (queue.Count == 1)
                    {
                        post(item, "lock");
                        locked(item.app);
                    }
                    else
                    {
                        LinkedListNode<Item> first = queue.First;
                        post(item, "busy " + first.Value.app.PeerID);
                        post(first.Value, "request_free " + item.app.PeerID);
                    }
                }
            }

            /// <summary>
            /// Removes the waiter and calls its on_end. If it held the lock, the next waiter is
            /// told "lock"; if none remain, unlocked is called. A waiter that was not first leaves
            /// silently, and an item no longer queued is ignored.
            /// </summary>
            void onCancel(Item item)
            {
                lock (this)
                {
                    if (queue.Contains(item))
                    {
                        bool was_first = (item == queue.First.Value);
                        queue.Remove(item);
                        
                        try
                        {
                            item.on_end();
                        }
                        catch (Exception ex)
                        {
                            SLog.Write("{0}", ex.ToString());
                        }
                        
                        if(was_first)
                        {
                            if(queue.Count > 0)
                            {
                                LinkedListNode<Item> new_first = queue.First;
                                post(new_first.Value, "lock");
                                locked(new_first.Value.app);
                            }
                            else
                            {
                                unlocked(item.app);
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Queues the calling app behind any current holder and waiters.
            /// </summary>
            public
            void requestLock(AppCommon from, Action on_end, vib.ProgressAsyncInterface progress)
            {
                Item item = new Item
                {
                    app = from,
                    on_end = on_end,
                    progress = progress
                };

                // Force cancel event
                progress.Threshold = -0.01f;

                // Declared before assignment so the lambda can unregister itself; that keeps
                // onCancel to at most one call per item.
                Action listener = null;
                listener = () =>
                {
                    progress.RemCancelRequestListener(listener);
                    onCancel(item);
                };

                progress.AddCancelRequestListener(listener);

                // The listener is in place before the item is queued, so any cancel after queueing
                // releases it.
                addRequest(item);
            }
        }

        //----- !lock ---------------------------------------

        public
        vib.ProgressAsyncInterface requestLock(string method, byte[] data, Action<Result> on_lock)
        {
            return requestLock(owner, method, data, on_lock);
        }

        /// <summary>
        /// begin_lock runs once: with Ok when the host's "lock" text arrives, or with the task's
        /// result if the task ends first. do_lock clears itself on first use, so later messages do
        /// nothing. If begin_lock throws, the progress is cancelled, which sends task_cancel
        /// through the listener task registered.
        /// </summary>
        public
        vib.ProgressAsyncInterface requestLock(AppCommon target, string method, byte[] data, Action<Result> begin_lock)
        {
            ProgressAsync progress = null;
            Action<Result> do_lock = null;

            do_lock = delegate(Result res)
            {
                do_lock = null;
                try
                {
                    begin_lock(res);
                }
                catch(Exception ex)
                {
                    SLog.Write(ex.ToString());
                    if (progress != null)
                    {
                        progress.CancelRequest();
                    }
                }
            };

            // The update callback reads the text with Get and ignores everything except "lock".
            progress = new ProgressAsync(delegate(ProgressAsyncInterface prs)
            {
                if (do_lock != null)
                {
                    string message;
                    prs.Get(out message);

                    if (string.Equals("lock", message))
                    {
                        do_lock(Result.Ok);
                    }
                }
            }, false);

            task(target, method, data, delegate(Result res, byte[] res_data)
                {
                    if (do_lock != null)
                    {
                        do_lock(res);
                    }
                }, progress
            );

            return progress;
        }

        public
        vib.ProgressAsyncInterface requestLock(string method, byte[] data, 
                Action<ProgressAsyncInterface, int> on_busy, Action<ProgressAsyncInterface> on_lock, 
                Action<ProgressAsyncInterface, int> on_request_free, 
                Action<Result> on_end, Action<ProgressAsyncInterface, string> on_custom = null)
        {
            return requestLock(owner, method, data, on_busy, on_lock, 
                on_request_free, on_end, on_custom);
        }

        /// <summary>
        /// Maps host status text to callbacks: "lock" to on_lock, "busy N" to on_busy,
        /// "request_free N" to on_request_free, and anything else to on_custom if given. on_end
        /// receives the task's result after TaskEnded is set.
        /// </summary>
        public
        vib.ProgressAsyncInterface requestLock(AppCommon target, string method, byte[] data, 
                Action<ProgressAsyncInterface, int> on_busy, Action<ProgressAsyncInterface> on_lock, 
                Action<ProgressAsyncInterface, int> on_request_free, 
                Action<Result> on_end, Action<ProgressAsyncInterface, string> on_custom = null)
        {
            ProgressAsync progress = new ProgressAsync(delegate(vib.ProgressAsyncInterface prs)
            {
                string message;
                int request_free_peer_id = 0;
                prs.Get(out message);

                if (string.Equals("lock", message))
                {
                    on_lock(prs);
                }
                else if (message.StartsWith("busy "))
                {
                    // For "busy 3" this passes 3. If the rest is not a number, TryParse leaves the
                    // id at 0 and 0 is passed on.
                    int.TryParse(message.Substring("busy ".Length), out request_free_peer_id);
                    on_busy(prs, request_free_peer_id);
                }
                else if (message.StartsWith("request_free "))
                {
                    int.TryParse(message.Substring("request_free ".Length), out request_free_peer_id);
                    on_request_free(prs, request_free_peer_id);
                }
                else
                {
                    if (on_custom != null)
                    {
                        on_custom(prs, message);
                    }
                }
            }, false);

            task(target, method, data, delegate(Result res, byte[] res_data)
            {
                progress.TaskEnded = true;
                on_end(res);

            }, progress);

            return progress;
        }
        //----- request lock ---------------------------------------

        public
        RPC(AppCommon owner)
        {
            // Every outgoing call and every incoming dispatch goes through owner.
            this.owner = owner;
        }

        /// <summary>
        /// Single entry point for incoming RPC messages. The code chooses a host-side handler
        /// (action, request, task_request, task_cancel) or a caller-side one (answer, task_answer,
        /// task_progress). Unknown codes are dropped.
        /// </summary>
        public
        void OnInputMsgRPC(AppCommon from, Router.Msg msg, MsgRPC msgRPC)
        {
            switch (msgRPC.code)
            {
                case MsgRPC.Code.action:
                    {
                        onAction(from, msg, msgRPC);
                        break;
                    }

                case MsgRPC.Code.request:
                    {
                        onRequest(from, msg, msgRPC);
                        break;
                    }

                case MsgRPC.Code.answer:
                    {
                        onAnswer(from, msg, msgRPC);
                        break;
                    }
               
                case MsgRPC.Code.task_request:
                    {                        
                        onTaskRequest(from, msg, msgRPC);
                        break;
                    }

                case MsgRPC.Code.task_cancel:
                    {
                        onTaskCancel(from, msg, msgRPC);
                        break;
                    }

                case MsgRPC.Code.task_answer:
                    {                        
                        onTaskAnswer(from, msg, msgRPC);
                        break;
                    }

                case MsgRPC.Code.task_progress:
                    {
                        onTaskProgress(from, msg, msgRPC);
                        break;
                    }

                default:
                    break;
            }
        }

        /// <summary>
        /// Fails pending requests first, then pending tasks, then cancels host-side tasks the lost
        /// app started.
        /// </summary>
        public
        void OnDisconnected(AppCommon app)
        {
            onRequestDisconnected(app);
            onTaskDisconnected(app);
        }
    }

}
