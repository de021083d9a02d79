// Stand-in for the product's cloud web API (a server these machines lack): an HTTP server on 127.0.0.1 that answers
// {ServerUrl}/{area}/{action} as amazon.lib.Web sends it (form fields or multipart, and the ticket) with JSON
// {"result": code, "message": text, ...}. Each area's handlers live in their own file (UserApi.cs, RegionApi.cs, ...):
// a static method marked [Api("area/action")] taking a Call and answering a JsonData (or null: OK with no fields), or
// a string (a document, sent as it is); "area/action/*" takes any last part, the call's "item".
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using LitJson;

namespace Cloud
{
	/// <summary>Marks a handler of the web API: "area/action" (as Web.MethodPath names it).</summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
	public sealed class ApiAttribute : Attribute
	{
		public readonly string Path;

		public ApiAttribute(string path)
		{
			Path = path;
		}
	}

	/// <summary>A refusal: the handler's answer is {"result": code, "message": text} (plus its fields, if any).</summary>
	public sealed class ApiException : Exception
	{
		public readonly amazon.lib.Result Code;
		public readonly JsonData Fields;

		public ApiException(amazon.lib.Result code, string message, JsonData fields = null) : base(message)
		{
			Code = code;
			Fields = fields;
		}
	}

	public sealed class CloudServer : IDisposable
	{
		public readonly Settings Settings;
		public readonly Store Store;
		public NotifierServer Notifier { get; private set; }

		readonly HttpListener listener = new HttpListener();
		readonly Dictionary<string, MethodInfo> routes = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
		Thread thread;

		public CloudServer(Settings settings)
		{
			Settings = settings;
			Store = new Store(settings.DataFolder);
			foreach (var type in typeof(CloudServer).Assembly.GetTypes())
				foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
					foreach (ApiAttribute api in method.GetCustomAttributes(typeof(ApiAttribute), false))
						routes[api.Path] = method;
		}

		/// <summary>The address the viewer's server setting names.</summary>
		public string Url
		{
			get { return "http://127.0.0.1:" + Settings.Port; }
		}

		/// <summary>Starts the web API and the notifier on their ports; answers on a thread of its own.</summary>
		public void Start()
		{
			listener.Prefixes.Add(Url + "/");
			listener.Start();
			Notifier = new NotifierServer(this);
			Notifier.Start();
			thread = new Thread(serve) { IsBackground = true, Name = "Cloud" };
			thread.Start();
			Log("web API on " + Url + ", notifier on ws://127.0.0.1:" + Settings.NotifierPort + ", storage " + Settings.StorageUrl + ", data " + Store.Folder);
		}

		public void Dispose()
		{
			try { listener.Stop(); listener.Close(); } catch (Exception) { }
			if (Notifier != null) Notifier.Stop();
		}

		public static void Log(string text)
		{
			Console.WriteLine("[cloud] " + text);
		}

		void serve()
		{
			while (listener.IsListening)
			{
				HttpListenerContext ctx;
				try
				{
					ctx = listener.GetContext();
				}
				catch (Exception)
				{
					return;
				}
				ThreadPool.QueueUserWorkItem(_ => answer(ctx));
			}
		}

		void answer(HttpListenerContext ctx)
		{
			try
			{
				string path = ctx.Request.Url.AbsolutePath.Trim('/');
				MethodInfo method;
				int last = path.LastIndexOf('/');
				if (routes.TryGetValue(path, out method))
					answerApi(ctx, path, method);
				else if (last > 0 && routes.TryGetValue(path.Substring(0, last) + "/*", out method))
					answerApi(ctx, path, method);	// a handler of "area/action/*": the last part is the call's "item"
				else if (ctx.Request.HttpMethod == "GET")
					answerFile(ctx, path);
				else
					answerJson(ctx, 404, error(amazon.lib.Result.Http_NotFound, "no such method: " + path));
			}
			catch (Exception e)
			{
				Log("error: " + e);
				try { answerJson(ctx, 500, error(amazon.lib.Result.ERROR_SERVER, e.Message)); } catch (Exception) { }
			}
		}

		void answerApi(HttpListenerContext ctx, string path, MethodInfo method)
		{
			var call = new Call(this, ctx.Request);
			call.Fields["item"] = path.Substring(path.LastIndexOf('/') + 1);
			JsonData data;
			try
			{
				var answer = method.Invoke(null, new object[] { call });
				if (answer is string)
				{
					answerText(ctx, (string)answer);	// a document (the update check's XML), not the API's JSON
					return;
				}
				data = (JsonData)answer ?? new JsonData();
				if (!data.IsObject && !data.IsArray)
					data.SetJsonType(JsonType.Object);
				if (data.IsObject)
					data["result"] = (int)amazon.lib.Result.OK;
			}
			catch (TargetInvocationException e) when (e.InnerException is ApiException)
			{
				var refused = (ApiException)e.InnerException;
				data = refused.Fields ?? new JsonData();
				if (!data.IsObject) data.SetJsonType(JsonType.Object);
				data["result"] = (int)refused.Code;
				data["message"] = refused.Message;
				Log(path + ": " + refused.Code + " " + refused.Message);
			}
			answerJson(ctx, 200, data);
		}

		static JsonData error(amazon.lib.Result code, string message)
		{
			var data = new JsonData();
			data["result"] = (int)code;
			data["message"] = message;
			return data;
		}

		static void answerText(HttpListenerContext ctx, string text)
		{
			var body = Encoding.UTF8.GetBytes(text);
			ctx.Response.ContentType = "text/xml; charset=utf-8";
			ctx.Response.ContentLength64 = body.Length;
			ctx.Response.OutputStream.Write(body, 0, body.Length);
			ctx.Response.Close();
		}

		static void answerJson(HttpListenerContext ctx, int status, JsonData data)
		{
			var body = Encoding.UTF8.GetBytes(data.ToJson());
			ctx.Response.StatusCode = status;
			ctx.Response.ContentType = "application/json; charset=utf-8";
			ctx.Response.ContentLength64 = body.Length;
			ctx.Response.OutputStream.Write(body, 0, body.Length);
			ctx.Response.Close();
		}

		// GET /: the server answers (Web.IsConnected); GET /files/...: what the handlers stored (avatars, pictures).
		void answerFile(HttpListenerContext ctx, string path)
		{
			if (path.Length == 0)
			{
				var data = new JsonData();
				data["result"] = (int)amazon.lib.Result.OK;
				data["name"] = "cloud stand-in";
				answerJson(ctx, 200, data);
				return;
			}
			string file = Store.PublicFile(path);
			if (file == null || !File.Exists(file))
			{
				answerJson(ctx, 404, error(amazon.lib.Result.Http_NotFound, "no such file: " + path));
				return;
			}
			var bytes = File.ReadAllBytes(file);
			ctx.Response.ContentType = "application/octet-stream";
			ctx.Response.ContentLength64 = bytes.Length;
			ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
			ctx.Response.Close();
		}
	}
}
