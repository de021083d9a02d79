/*
 * Pairs a Result code with explanatory text and an exception, and converts it to and from a small
 * binary form for the RPC link. IsOk requires exactly Result.OK, while IsSucceeded accepts any
 * value at or above it. A bare Result converts implicitly, so methods can return codes directly.
 */
using System;
using System.IO;
using System.Text;

namespace amazon.lib
{
	/// <summary>A Result with the text and the exception that explain it.</summary>
	public class ResultInfo
	{
		public Result res;
		public string info;
		public Exception ex;

		public ResultInfo()
			: this(Result.OK)
		{
		}

		public ResultInfo(Result res, string info = null, Exception exception = null)
		{
			this.res = res;
			this.info = info;
			this.ex = exception;
		}

		/// <summary>A bare result where its info is asked for.</summary>
		public static implicit operator ResultInfo(Result res)
		{
			return new ResultInfo(res);
		}

		/// <summary>A new success answer (a new object each time: callers add to its info).</summary>
		public static ResultInfo Ok
		{
			// This builds a fresh object on each read instead of sharing one, so a caller changing
			// res or info never alters another caller's result.
			get { return new ResultInfo(Result.OK); }
		}

		public bool IsOk
		{
			get { return res == Result.OK; }
		}

		/// <summary>Succeeded: done, or done with a remark (not changed, skipped, a warning: the results above 0).</summary>
		public bool IsSucceeded
		{
			get { return res >= Result.OK; }
		}

		/// <summary>The result and its text for the RPC link (the exception travels as its message).</summary>
		public static byte[] SerializeToBytes(ResultInfo resultInfo)
		{
			using (var ms = new MemoryStream())
			using (var w = new BinaryWriter(ms, Encoding.UTF8))
			{
				// Layout: an Int32 result, a bool saying whether text follows, then the
				// length-prefixed UTF-8 string.
				w.Write((int)resultInfo.res);
				string text = resultInfo.info;
				if (resultInfo.ex != null)
					text = string.IsNullOrEmpty(text) ? resultInfo.ex.Message : text + ": " + resultInfo.ex.Message;
				w.Write(text != null);
				if (text != null)
					w.Write(text);
				w.Flush();
				return ms.ToArray();
			}
		}

		public static ResultInfo Deserialize(byte[] data)
		{
			// Five bytes is the smallest valid form, the int plus the flag. Anything shorter
			// becomes a ParseError.
			if (data == null || data.Length < 5)
				return new ResultInfo(Result.ParseError, "empty result");
			using (var r = new BinaryReader(new MemoryStream(data), Encoding.UTF8))
			{
				var res = (Result)r.ReadInt32();
				string text = r.ReadBoolean() ? r.ReadString() : null;
				// No exception is rebuilt; its message now lives in info.
				return new ResultInfo(res, text);
			}
		}

		public override string ToString()
		{
			var sb = new StringBuilder(res.ToString());
			if (!string.IsNullOrEmpty(info))
				sb.Append(": ").Append(info);
			if (ex != null)
				sb.Append(" (").Append(ex.GetType().Name).Append(": ").Append(ex.Message).Append(')');
			return sb.ToString();
		}
	}
}
