// Stand-in for the DorviLin service (see README): the kernel32 named-pipe calls of its router, and the message
// framing of the pipes (8-byte header + payload, as 002 RouterClient writes and reads it).
using System;
using System.Runtime.InteropServices;

namespace DorviLin.Service
{
	/// <summary>
	/// Frames each pipe message as an 8-byte header (type, three peer ids, then the payload size in
	/// 31 bits, low byte first) followed by its payload; Read and Write give false on any failed or
	/// short transfer.
	/// </summary>
	public static class Pipes
	{
		public static readonly IntPtr Invalid = new IntPtr(-1);

		const uint PIPE_ACCESS_DUPLEX = 3;
		const uint PIPE_TYPE_BYTE = 0;
		const uint PIPE_UNLIMITED_INSTANCES = 255;

		[DllImport("kernel32.dll", SetLastError = true)]
		static extern IntPtr CreateNamedPipe(string name, uint openMode, uint pipeMode, uint maxInstances,
			uint outBufferSize, uint inBufferSize, uint defaultTimeOut, IntPtr securityAttributes);

		[DllImport("kernel32.dll", SetLastError = true)]
		static extern bool ConnectNamedPipe(IntPtr handle, IntPtr overlapped);

		/// <summary>A new instance of the pipe \\.\pipe\name, or Invalid.</summary>
		public static IntPtr Create(string name)
		{
			return CreateNamedPipe(@"\\.\pipe\" + name, PIPE_ACCESS_DUPLEX, PIPE_TYPE_BYTE, PIPE_UNLIMITED_INSTANCES,
				65536, 65536, 0, IntPtr.Zero);
		}

		/// <summary>Waits until a client opens the instance.</summary>
		public static bool Accept(IntPtr handle)
		{
			return ConnectNamedPipe(handle, IntPtr.Zero);
		}

		public static void Close(IntPtr handle)
		{
			if (handle != IntPtr.Zero && handle != Invalid)
				Utils.CloseHandle(handle);
		}

		public static bool ReadAll(IntPtr handle, byte[] buf)
		{
			var tmp = new byte[buf.Length];
			int done = 0;
			while (done < buf.Length)
			{
				uint got = 0;
				if (!Utils.ReadFile(handle, tmp, (uint)(buf.Length - done), ref got, IntPtr.Zero) || got == 0)
					return false;
				Array.Copy(tmp, 0, buf, done, (int)got);
				done += (int)got;
			}
			return true;
		}

		public static bool Read(IntPtr handle, out Router.Msg msg)
		{
			msg = new Router.Msg();
			var header = new byte[8];
			if (!ReadAll(handle, header))
				return false;
			msg.type = header[0];
			msg.peer_id = header[1];
			msg.src_peer_id = header[2];
			msg.dest_peer_id = header[3];
			int size = header[4] | header[5] << 8 | header[6] << 16 | (header[7] & 0x7F) << 24;
			msg.buf = new byte[size];
			return size == 0 || ReadAll(handle, msg.buf);
		}

		public static bool Write(IntPtr handle, Router.Msg msg)
		{
			int size = msg.buf != null ? msg.buf.Length : 0;
			var data = new byte[8 + size];
			data[0] = msg.type;
			data[1] = msg.peer_id;
			data[2] = msg.src_peer_id;
			data[3] = msg.dest_peer_id;
			data[4] = (byte)size;
			data[5] = (byte)(size >> 8);
			data[6] = (byte)(size >> 16);
			data[7] = (byte)((size >> 24) & 0x7F);
			if (size != 0)
				Array.Copy(msg.buf, 0, data, 8, size);
			uint written = 0;
			return Utils.WriteFile(handle, data, (uint)data.Length, ref written, IntPtr.Zero) && written == data.Length;
		}
	}
}
