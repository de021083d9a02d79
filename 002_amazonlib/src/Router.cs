using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace DorviLin
{
	public class RouterClient : Router
	{		
		public const string DBG_REVITADDIN_FOLDER = @"E:\Revit\RevitAddin\";

		/// <summary>
		/// Backing delegate for OnInputMsg. The accessors change it with a compare-exchange retry
		/// loop, so concurrent subscribe and unsubscribe calls cannot overwrite each other's
		/// changes.
		/// </summary>
		private Action<Msg> mh = null;
		public event Action<Msg> OnInputMsg 
		{ 
			add
			{
				Action<Msg> oldValue, newValue;
				// Retries whenever another thread replaced mh between the read and the exchange.
				do
				{
					oldValue = mh;
					newValue = (Action<Msg>)Delegate.Combine(oldValue, value);
				} while (System.Threading.Interlocked.CompareExchange<Action<Msg>>(ref mh, newValue, oldValue) != oldValue);
			}
			remove
			{
				Action<Msg> oldValue, newValue;
				do
				{
					oldValue = mh;
					newValue = (Action<Msg>)Delegate.Remove(oldValue, value);
				} while (System.Threading.Interlocked.CompareExchange<Action<Msg>>(ref mh, newValue, oldValue) != oldValue);
			}
		}

		/// <summary>
		/// Backing delegate for OnDisconnect, updated with the same lock-free retry pattern.
		/// </summary>
		private Action mi = null;
		public event Action OnDisconnect
		{
			add
			{
				Action oldValue, newValue;
				do
				{
					oldValue = mi;
					newValue = (Action)Delegate.Combine(oldValue, value);
				} while (System.Threading.Interlocked.CompareExchange<Action>(ref mi, newValue, oldValue) != oldValue);
			}
			remove
			{
				Action oldValue, newValue;
				do
				{
					oldValue = mi;
					newValue = (Action)Delegate.Remove(oldValue, value);
				} while (System.Threading.Interlocked.CompareExchange<Action>(ref mi, newValue, oldValue) != oldValue);
			}
		}

      
    	#region Revizto4.DorviLin
      	/// <summary>
      	/// LoadServiceAndConnect falls back to this registry value when no path is passed, and an
      	/// empty result aborts the launch.
      	/// </summary>
      	public static string getServiceLocation()
      	{
        	return Utils.RegGetString(Utils.HKEY_LOCAL_MACHINE, "Software\\Daltalia LLC\\Revizto4\\Service", "Location");
      	}
#endregion

		/// <summary>
		/// Runs on the reader thread for each received message. A handler exception is logged and
		/// swallowed, so it cannot end the read loop.
		/// </summary>
		void onInputMsg(Msg msg)
        {
			if (mh != null)
			{
				try
				{
					this.mh(msg);
				}
				catch (Exception ex)
				{
					SLog.Error("{0}",ex.ToString());
				}
			}
        }

		/// <summary>
		/// Reached from the reader thread's cleanup or from Stop. Handler exceptions are only
		/// logged.
		/// </summary>
		void onDisconnect()
		{
			SLog.Write("RouterClient: Peer disconnected.");
			if (mi != null)
			{
				try
				{
					this.mi();
				}
				catch (Exception ex)
				{
					SLog.Error("{0}", ex.ToString());
				}
			}
		}

		/// <summary>
		/// pipe_in is the read handle and pipe_out the write handle, and zero means closed. thread
		/// marks the current reader, so an older reader that finds a different thread here exits
		/// without cleanup.
		/// </summary>
		IntPtr pipe_in = IntPtr.Zero;
		IntPtr pipe_out = IntPtr.Zero;
		Thread thread = null;
		bool connected = false;
		bool connecting = false;

		public bool IsConnected
		{
			get { return connected; }
		}
        /// <summary>
        /// Sends an 8-byte header, then the payload. Bytes 0–3 hold the low byte of type and of
        /// each peer id, and bytes 4–7 hold the payload length little-endian. A 300-byte buffer
        /// gives 0x2C, 0x01, 0, 0. A null buffer sends only the header.
        /// </summary>
        bool _write(Msg msg)
		{
			try
			{
                Int32 size = 0;
                if (msg.buf != null)
                {
                    size = msg.buf.Length;
                }
                var header = new byte[8];
                header[0] = (byte)(msg.type & 0xFF);
                header[1] = (byte)(msg.peer_id & 0xFF);
                header[2] = (byte)(msg.src_peer_id & 0xFF);
                header[3] = (byte)(msg.dest_peer_id & 0xFF);
                header[4] = (byte)((size >> 0) & 0xFF);
                header[5] = (byte)((size >> 8) & 0xFF);
                header[6] = (byte)((size >> 16) & 0xFF);
                // Masking with 0x7F limits the length to 31 bits, matching the decode in read.
                header[7] = (byte)((size >> 24) & 0x7F);

                UInt32 written = 0;
                if (!Utils.WriteFile(this.pipe_out, header, (UInt32)header.Length, ref written, IntPtr.Zero))
                {
                    return false;
                }
         
                if (size != 0 && !Utils.WriteFile(this.pipe_out, msg.buf, (UInt32)size, ref written, IntPtr.Zero))
                {
                    return false;
                }
                return true;
            }
			catch (Exception ex)
			{
				SLog.Error("{0}",ex.ToString());
				return false;
			}
        }

		/// <summary>
		/// ReadFile may return fewer bytes than asked for, so this loops until buf is full. A
		/// failed call or a zero-byte read returns false, which callers treat as a closed pipe.
		/// Bytes pass through tmp because ReadFile always writes from index 0.
		/// </summary>
		Boolean _readFile(byte[] buf)
		{
			// read file and workaround InsufficientBuffer
			var tmp = new byte[buf.Length];
			int sizeToRead = 0;
			int totalSize = buf.Length;
			while (sizeToRead < totalSize)
			{
				int needToRead = totalSize - sizeToRead;
				UInt32 size = 0;
				if (!Utils.ReadFile(this.pipe_in, tmp, (UInt32)needToRead, ref size, IntPtr.Zero))
				{
					return false;
				}

				if (size == 0)
				{
					return false;
				}

				Array.Copy(tmp, 0, buf, sizeToRead, (Int32)size);
				sizeToRead += (int)size;
			}
			return true;
		}

        /// <summary>
        /// Decodes the header into msg, then replaces msg.buf with the payload. For a zero length,
        /// msg.buf stays the 8-byte header array. Header bytes 0x10,0,0,0 give size 16.
        /// </summary>
        bool read(ref Msg msg)
		{
			try
			{
				msg.buf = new byte[8];
				if (!_readFile(msg.buf)) return false;

				msg.type = msg.buf[0];
				msg.peer_id = msg.buf[1];
				msg.src_peer_id = msg.buf[2];
				msg.dest_peer_id = msg.buf[3];

				int size = (Int32)((msg.buf[4] & 0xFF) | ((msg.buf[5] << 8) & 0xFF00) | ((msg.buf[6] << 16) & 0xFF0000) | ((msg.buf[7] << 24) & 0x7F000000));
				if (size != 0)
				{
					msg.buf = new byte[size];
					if (!this._readFile(msg.buf)) return false;
				}
				return true;
			}
			catch (Exception ex)
			{
				SLog.Error("{0}",ex.ToString());
				return false;
			}
		}

		/// <summary>
		/// Takes the same lock as Stop and the reader cleanup, so the handle cannot be closed
		/// mid-write. Returns false when not connected.
		/// </summary>
		public bool write(Msg msg)
        {
			lock (this)
			{
				if (this.pipe_out != IntPtr.Zero)
				{
					return this._write(msg);
				}
			}
			return false;
        }

		/// <summary>
		/// Reader loop. It stops when pipe_in is cleared, when a newer Start replaced thread, or
		/// when a read fails. Only the still-registered thread clears state, and it raises
		/// OnDisconnect after releasing the lock.
		/// </summary>
		private void run()
		{
			try
			{
				while (this.pipe_in != IntPtr.Zero && this.thread == Thread.CurrentThread)
				{
					Msg msg = new Msg();
					if (!read(ref msg))
					{
						break;
					}
					onInputMsg(msg);
				}
			}
			catch(Exception ex)
			{
				SLog.Error("{0}",ex.ToString());
			}
			finally
			{
				bool current;
				lock (this)
				{
					current = this.thread == Thread.CurrentThread;
					if (current)
					{
						close();
						this.thread = null;
						this.connected = false;
					}
				}
				if (current)
				{
					onDisconnect();
				}
			}
		}

		/// <summary>
		/// Each field is zeroed before its handle is closed, and close errors are ignored. The
		/// method takes no lock itself.
		/// </summary>
		void close()
		{
			IntPtr h = this.pipe_out;
			if (h != IntPtr.Zero)
			{
				this.pipe_out = IntPtr.Zero;
				try
				{
					Utils.CloseHandle(h);
				}
				catch
				{
				}
			}

			h = this.pipe_in;
			if (h != IntPtr.Zero)
			{
				this.pipe_in = IntPtr.Zero;
				try
				{
					Utils.CloseHandle(h);
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Handshake: open the shared pipe, write one byte, and read back an ASCII peer id. Then
		/// close the shared pipe and open name+"in"+id for writing and name+"out"+id for reading.
		/// timeout is milliseconds to wait before the single retry of the first open.
		/// </summary>
		public bool Start(int timeout)
		{
			if (this.connected)
			{
				this.connected = false;
				this.stop();
			}
			String peerId = null;
			try
			{
				String fileName = @"\\.\pipe\" + PIPE_NAME;
				IntPtr h;
				h = Utils.CreateFile(fileName, Utils.GENERIC_READ | Utils.GENERIC_WRITE, 0, IntPtr.Zero, Utils.OPEN_EXISTING,0,IntPtr.Zero);
				// CreateFile returns -1 (INVALID_HANDLE_VALUE) on failure.
				if(h.ToInt32() == -1)
				{
					Thread.Sleep(timeout);
					h = Utils.CreateFile(fileName, Utils.GENERIC_READ | Utils.GENERIC_WRITE, 0, IntPtr.Zero, Utils.OPEN_EXISTING, 0, IntPtr.Zero);
					if (h.ToInt32() == -1)
						return false;
				}
				UInt32 w = 0;
				byte[] tmp = new byte[1];
				if (!Utils.WriteFile(h, tmp, (UInt32)tmp.Length, ref w, IntPtr.Zero))
				{
					return false;
				}

				// read always uses pipe_in, so the shared handle is parked there for the reply.
				this.pipe_in = h;
				Msg msg = new Msg();
				if (read(ref msg))
				{
					using (var rd = new StreamReader(new MemoryStream(msg.buf), System.Text.Encoding.ASCII))
					{
						peerId = rd.ReadToEnd();
					}
				}
				else
				{
					this.close();
					return false;
				}
				Utils.CloseHandle(this.pipe_in);
				this.pipe_in = IntPtr.Zero;

				fileName = @"\\.\pipe\" + PIPE_NAME + "in" + peerId;
				h = Utils.CreateFile(fileName, Utils.GENERIC_WRITE, 0, IntPtr.Zero, Utils.OPEN_EXISTING, 0, IntPtr.Zero);
				if (h.ToInt32() == -1)
				{
					return false;
				}
				this.pipe_out = h;

				fileName = @"\\.\pipe\" + PIPE_NAME + "out" + peerId;
				h = Utils.CreateFile(fileName, Utils.GENERIC_READ, 0, IntPtr.Zero, Utils.OPEN_EXISTING, 0, IntPtr.Zero);
				if (h.ToInt32() == -1)
				{
					return false;
				}
				this.pipe_in = h;
			}
			catch (Exception ex)
			{
				SLog.Error("{0}",ex.ToString());
				// The handles are zeroed here, not closed.
				this.pipe_in = IntPtr.Zero;
				this.pipe_out = IntPtr.Zero;
				return false;
			}

			// connected is set before the reader starts, so a read failure's cleanup can reset it.
			this.connected = true;
			this.thread = new Thread(run);
			this.thread.IsBackground = true;
			this.thread.Start();
			SLog.Write("RouterClient: Peer connected.");
			return true;
		}

		/// <summary>
		/// Unlike Stop, this takes no lock and raises no OnDisconnect.
		/// </summary>
		void stop()
		{
			this.close();
			this.thread = null;
		}

		/// <summary>
		/// Returns silently when not connected. Clearing connecting also cancels a pending
		/// LoadServiceAndConnect.
		/// </summary>
		public void Stop()
		{
			lock (this)
			{
				this.connecting = false;
				if (!this.connected)
				{
					return;
				}
				this.connected = false;
				this.stop();				
			}
			this.onDisconnect();
		}

		/// <summary>
		/// Works on a background thread. First it tries an already running service. Otherwise it
		/// launches the executable and retries Start(100), each failure sleeping 100 ms. result is
		/// called at most once.
		/// </summary>
		public void LoadServiceAndConnect(Int32 timeoutSec, String pathToService, Action<bool> result)
        {
			if (timeoutSec < 1) timeoutSec = 1;
            this.connecting = true;
            new Thread(() =>
			{
				if(this.Start(10))
				{
					lock (this)
					{
						// Stop may clear connecting while Start runs. In that case the new link is
						// closed instead of reported.
						if (this.connecting)
						{
							this.connecting = false;
							result(true);
						}
						else
						{
							this.close();
						}
					}
					return;
				}

				var p = string.IsNullOrEmpty(pathToService)?getServiceLocation():pathToService;
				if (string.IsNullOrEmpty(p))
				{
					SLog.Write("RouterClient: Unknown Service Location");
					this.connecting = false;
					result(false);
					return;
				}

				try
				{
					System.Diagnostics.Process.Start(p);
				}
				catch (Exception ex)
				{
					SLog.Error("{0}",ex.ToString());
					this.connecting = false;
					result(false);
					return;
				}

				// One attempt per 100 ms: timeoutSec 3 gives 30 attempts.
				int timeoutCount = timeoutSec * 1000 / 100;
				for (int i = 0; i < timeoutCount ; i++)
				{								
					// Once connecting is cleared, the remaining iterations skip Start, and the
					// loop ends with result(false).
					if (this.connecting && this.Start(100))
					{
						lock (this)
						{
							if (this.connecting)
							{
								this.connecting = false;
								result(true);
							}
							else
							{
								this.close();
							}
						}
						return;
					}
				}

				SLog.Write("RouterClient: Timeout connection to Service");
				this.connecting = false;
				result(false);
			}){IsBackground = true}.Start();
        }
	}
}
