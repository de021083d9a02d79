// Members of the customised AWS SDK fork that 002 was written against and that the served AWSSDK.Core/AWSSDK.S3 3.7
// (net45) lack, added in the fewest lines: new types in the fork's namespace Amazon.Util, and C# 14 extension members
// where the code calls a member on a package type (AWSSDKUtils.ResetDispatcher, IClientConfig.Canceled,
// IAmazonS3.BeginListObjects/EndListObjects, TransferProgressArgs.IncrementTransferred). Written from their callers
// in 002.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Amazon.Runtime;
using Amazon.Runtime.Internal;
using Amazon.S3.Model;
using Amazon.Util;

namespace Amazon.Util
{
    /// <summary>
    /// The runtimes the fork's Unity helper named. 001 hands UnityHelper.Runtime to vim.HostApp.set as a
    /// vim.HostApp.Runtime, so these are that enum's values under the fork's names.
    /// </summary>
    public static class Runtime
    {
        /// <summary>The Windows player: the library's RUNTIME_VIMAR (its DorviLin service, the editor beside it: the
        /// library answers "Convert only for windows" outside RUNTIME_VIMAR(P), and BelbevikProject asks
        /// IsEditorAvalable, which looks only there, when the runtime is Windows).</summary>
        public const vim.HostApp.Runtime Windows = vim.HostApp.Runtime.RUNTIME_VIMAR;
        /// <summary>
        /// OSX and MacOS hold the same value, so the two names compare equal.
        /// </summary>
        public const vim.HostApp.Runtime OSX = vim.HostApp.Runtime.OSX;
        public const vim.HostApp.Runtime MacOS = vim.HostApp.Runtime.OSX;
        public const vim.HostApp.Runtime Android = vim.HostApp.Runtime.Android;
        public const vim.HostApp.Runtime iOS = vim.HostApp.Runtime.iOS;
        /// <summary>Inside the Unity editor (vim's Unity host).</summary>
        public const vim.HostApp.Runtime UnityEditor = vim.HostApp.Runtime.Unity;
    }

    /// <summary>The texture format the platform's GPU takes natively; the fork's versions named them differently.</summary>
    public enum NativeTextureFormat
    {
        RGB_RGBA,
        Dxt,
        /// <summary>
        /// Aliases share their value: RGB_RGBA is 0, Dxt and DXT5_RGBA are 1, Pvrtc, PVR and
        /// PVRTC_4bpp_RGBA are 2, and ETC2 is 3. Because of this, a switch cannot list two aliases
        /// as separate cases.
        /// </summary>
        DXT5_RGBA = Dxt,
        Pvrtc,
        PVR = Pvrtc,
        PVRTC_4bpp_RGBA = Pvrtc,
        ETC2,
    }

    /// <summary>What the fork knew of its host: platform, texture format, whether it runs inside the Unity viewer.</summary>
    public static class UnityHelper
    {
        /// <summary>
        /// Stays null until the first read of UnityRuntime or an explicit set, and the setter
        /// overrides the detection.
        /// </summary>
        static bool? _unityRuntime;

        /// <summary>The platform, from the OS (Mono elsewhere than Windows and macOS); the viewer sets its own.</summary>
        public static vim.HostApp.Runtime Runtime { get; set; } = DetectRuntime();

        /// <summary>Desktop GPUs take DXT; the viewer sets its platform's.</summary>
        public static NativeTextureFormat nativeTextureFormat { get; set; } = NativeTextureFormat.Dxt;

        /// <summary>The fork raised it on its worker threads for an Android player's thread fix; no Android player runs here.</summary>
        public static event Action fixDetachThreadAndroidPlayer431EventHandler;

        /// <summary>True inside the Unity viewer: the process has loaded the UnityEngine assembly.</summary>
        public static bool UnityRuntime
        {
            get
            {
                // The loaded assemblies are scanned once and the result is cached, so a
                // UnityEngine assembly loaded after the first read is not seen unless the value is
                // set.
                if (_unityRuntime == null)
                    _unityRuntime = AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "UnityEngine");
                return _unityRuntime.Value;
            }
            set { _unityRuntime = value; }
        }

        /// <summary>The library talks to the test (devel/stage) services.</summary>
        public static bool IsTestRuntime { get; set; }

        static vim.HostApp.Runtime DetectRuntime()
        {
            // Windows is tested first; the folder test catches a macOS host whose platform id does
            // not say MacOSX.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                return Util.Runtime.Windows;
            if (Environment.OSVersion.Platform == PlatformID.MacOSX || System.IO.Directory.Exists("/System/Library/CoreServices"))
                return Util.Runtime.OSX;
            // Any other host, such as Linux, counts as Mono.
            return vim.HostApp.Runtime.Mono;
        }
    }

    /// <summary>Marks an exception that means "the user cancelled" (the fork nested it in AWSSDKUtils).</summary>
    public interface IUserCancelException
    {
    }

    /// <summary>Thrown by a request of a client whose config was cancelled (IClientConfig.Canceled).</summary>
    public class ClientCanceledException : OperationCanceledException, IUserCancelException
    {
        public ClientCanceledException() : base("The request was cancelled by the user")
        {
        }
    }
}

// The extension members in the global namespace, so that every caller sees them without a using.
public static class AwsSdkForkMembers
{
    /// <summary>
    /// Entries live only as long as their config object, and the presence of an entry is the whole
    /// flag, since the stored value is never read.
    /// </summary>
    static readonly ConditionalWeakTable<IClientConfig, object> _canceled = new ConditionalWeakTable<IClientConfig, object>();
    /// <summary>
    /// Looked up once by reflection; IncrementTransferred depends on the SDK keeping a private long
    /// field with this name.
    /// </summary>
    static readonly FieldInfo _incrementField = typeof(TransferProgressArgs).GetField("_incrementTransferred", BindingFlags.Instance | BindingFlags.NonPublic);

    static AwsSdkForkMembers()
    {
        // A static constructor runs once per AppDomain, so the customizer is registered exactly
        // once for the clients created afterwards.
        RuntimePipelineCustomizerRegistry.Instance.Register(new CancelCustomizer());
    }

    /// <summary>Runs the static constructor (registers the cancel check) when the assembly loads.</summary>
    [ModuleInitializer]
    internal static void Init()
    {
    }

    /// <summary>
    /// A static extension, so the call AWSSDKUtils.ResetDispatcher() compiles against the package
    /// type.
    /// </summary>
    extension(AWSSDKUtils)
    {
        /// <summary>The fork queued callbacks on a dispatcher; the net45 SDK calls back on its own threads, so there is none to reset.</summary>
        public static void ResetDispatcher()
        {
        }
    }

    extension(IClientConfig config)
    {
        /// <summary>Once set, every further request of the clients using this config throws ClientCanceledException.</summary>
        public bool Canceled
        {
            get
            {
                object flag;
                return _canceled.TryGetValue(config, out flag);
            }
            set
            {
                // The entry is removed first because ConditionalWeakTable.Add throws on an
                // existing key. Setting true twice therefore works, and setting false only removes
                // the entry.
                _canceled.Remove(config);
                if (value)
                    _canceled.Add(config, true);
            }
        }
    }

    extension(Amazon.S3.IAmazonS3 client)
    {
        /// <summary>The fork's Begin/End pair (the net45 package has Task methods only): runs ListObjects on the thread pool.</summary>
        public IAsyncResult BeginListObjects(ListObjectsRequest request, AsyncCallback callback, object state)
        {
            // StartNew with a state argument makes the task's AsyncState the caller's state, as
            // the Begin/End pattern expects, and the Task is itself the IAsyncResult.
            var task = System.Threading.Tasks.Task.Factory.StartNew(_ => client.ListObjects(request), state);
            if (callback != null)
                task.ContinueWith(t => callback(t));
            return task;
        }

        /// <summary>Waits for BeginListObjects and gives its response, or throws its exception.</summary>
        public ListObjectsResponse EndListObjects(IAsyncResult asyncResult)
        {
            // Blocks until the task is done; GetResult rethrows the original exception instead of
            // an AggregateException. Only a result of BeginListObjects passes this cast.
            return ((System.Threading.Tasks.Task<ListObjectsResponse>)asyncResult).GetAwaiter().GetResult();
        }
    }

    extension(TransferProgressArgs args)
    {
        /// <summary>The bytes transferred since the previous progress event (the SDK keeps it, without a getter).</summary>
        public long IncrementTransferred
        {
            // Reads the private field by reflection on every call, then unboxes it to long.
            get { return (long)_incrementField.GetValue(args); }
        }
    }

    class CancelCustomizer : IRuntimePipelineCustomizer
    {
        public string UniqueName { get { return "amazon.lib cancel"; } }

        public void Customize(Type type, RuntimePipeline pipeline)
        {
            // Runs for every pipeline the SDK builds, so each client type gets the check.
            pipeline.AddHandler(new CancelHandler());
        }
    }

    // the outermost handler: checks the flag before each request
    class CancelHandler : PipelineHandler
    {
        public override void InvokeSync(IExecutionContext executionContext)
        {
            Check(executionContext);
            // The flag is tested only when a request enters, so a request already past this point
            // runs to its end; only later requests throw.
            base.InvokeSync(executionContext);
        }

        public override System.Threading.Tasks.Task<T> InvokeAsync<T>(IExecutionContext executionContext)
        {
            // Throws before any task exists, so the exception comes out of this call itself, not
            // out of a faulted task.
            Check(executionContext);
            return base.InvokeAsync<T>(executionContext);
        }

        static void Check(IExecutionContext executionContext)
        {
            // The request context carries the config the client was built with, so setting
            // Canceled on that config object stops all of its clients.
            if (executionContext.RequestContext.ClientConfig.Canceled)
                throw new ClientCanceledException();
        }
    }
}

namespace System.Runtime.CompilerServices
{
    // the attribute C# needs for [ModuleInitializer]; net48 lacks it, the runtime runs module initializers all the same
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace amazon.lib
{
    /// <summary>
    /// The AmazonS3Client that S3Sample.LocalClient derives from, so that it implements the package's IAmazonS3 with its
    /// own members first and the rest fall to this base (the fork's IAmazonS3 was smaller).
    /// </summary>
    internal static class LocalClientBase
    {
        /// <summary>Where the base would send a request LocalClient does not serve itself: this machine, so that none leaves it.</summary>
        internal static string ServiceURL = "http://127.0.0.1";

        internal static Amazon.S3.AmazonS3Config Config()
        {
            // A new config is made on each call, so a change to ServiceURL reaches only configs
            // made afterwards.
            return new Amazon.S3.AmazonS3Config { ServiceURL = ServiceURL };
        }
    }
}
