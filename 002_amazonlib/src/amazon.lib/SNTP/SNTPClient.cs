/*
 * Keeps the local clock's offset from a configured SNTP time server. OnConnectionEstablished
 * queues a background Query whose result is stored atomically, and UtcNow adds that offset to the
 * local time. Query sends a 48-byte client request stamped with its send time and derives the
 * offset from four timestamps. readTimestamp and writeTimestamp convert between DateTime and the
 * 64-bit NTP format counted from 1900. Until a query succeeds, Offset stays zero.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace amazon.lib.SNTP
{
    /// <summary>
    /// Asks a time server (SNTP, RFC 4330) for the time, to know the local clock's offset from it.
    /// The server comes from the settings (Server); with none set the offset stays zero.
    /// </summary>
    public static class SNTPClient
    {
        public static string Server;
        public static int Port = 123;
        public static int TimeoutMs = 3000;

        /// <summary>
        /// The offset is kept as ticks in a long, so Interlocked can read and swap it as one value
        /// across threads, including on 32-bit runtimes.
        /// </summary>
        static long offsetTicks;

        /// <summary>The time server's clock minus the local one.</summary>
        public static TimeSpan Offset
        {
            get { return new TimeSpan(Interlocked.Read(ref offsetTicks)); }
        }

        /// <summary>The current time by the server's clock (UTC).</summary>
        public static DateTime UtcNow
        {
            get { return DateTime.UtcNow + Offset; }
        }

        /// <summary>The link to the cloud is up: the offset is measured again in the background.</summary>
        public static void OnConnectionEstablished()
        {
            // Server is read once, so the queued work uses the same address even if the setting
            // changes meanwhile.
            string server = Server;
            if (string.IsNullOrEmpty(server))
                return;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    // A failed or timed-out query is swallowed, and the previous offset stays in
                    // place.
                    Interlocked.Exchange(ref offsetTicks, Query(server, Port, TimeoutMs).Ticks);
                }
                catch (Exception)
                {
                }
            });
        }

        static readonly DateTime epoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>One request to the server; returns the clock offset ((t2 - t1) + (t3 - t4)) / 2.</summary>
        public static TimeSpan Query(string server, int port, int timeoutMs)
        {
            var request = new byte[48];
            // The first byte packs the leap indicator into the top 2 bits, the version into the
            // next 3, and the mode into the low 3.
            request[0] = (byte)(((int)LeapIndicator.NoWarning << 6) | ((int)VersionNumber.Version4 << 3) | (int)Mode.Client);
            using (var udp = new UdpClient())
            {
                udp.Client.ReceiveTimeout = timeoutMs;
                udp.Connect(server, port);
                DateTime t1 = DateTime.UtcNow;
                // Offset 40 is the transmit timestamp field. It is stamped just before sending, so
                // t1 is as close to the real send time as possible.
                writeTimestamp(request, 40, t1);
                udp.Send(request, request.Length);
                IPEndPoint from = null;
                byte[] answer = udp.Receive(ref from);
                DateTime t4 = DateTime.UtcNow;
                // The mode sits in the low 3 bits. An answer shorter than a full header, or not in
                // server mode, is rejected.
                if (answer.Length < 48 || (Mode)(answer[0] & 7) != Mode.Server)
                    throw new InvalidOperationException("not an SNTP server answer");
                // In the answer, bytes 32 and 40 hold the server's receive time (t2) and transmit
                // time (t3).
                DateTime t2 = readTimestamp(answer, 32);
                DateTime t3 = readTimestamp(answer, 40);
                // Example: t1 = 10.0 s, t2 = 15.1, t3 = 15.2, t4 = 10.3 gives (5.1 + 4.9) / 2 =
                // 5.0 s, so the server is 5 s ahead. A symmetric network delay cancels out.
                return new TimeSpan(((t2 - t1) + (t3 - t4)).Ticks / 2);
            }
        }

        static DateTime readTimestamp(byte[] buf, int at)
        {
            ulong seconds = ((ulong)buf[at] << 24) | ((ulong)buf[at + 1] << 16) | ((ulong)buf[at + 2] << 8) | buf[at + 3];
            ulong fraction = ((ulong)buf[at + 4] << 24) | ((ulong)buf[at + 5] << 16) | ((ulong)buf[at + 6] << 8) | buf[at + 7];
            // The fraction is in units of 2^-32 s. Multiplying by 10,000,000 ticks per second
            // stays below 2^56, then the shift right by 32 gives ticks; a fraction of 2^31 yields
            // 5,000,000 ticks, which is half a second.
            return epoch.AddTicks((long)seconds * TimeSpan.TicksPerSecond + (long)((fraction * TimeSpan.TicksPerSecond) >> 32));
        }

        static void writeTimestamp(byte[] buf, int at, DateTime t)
        {
            long ticks = (t - epoch).Ticks;
            ulong seconds = (ulong)(ticks / TimeSpan.TicksPerSecond);
            // This is the inverse of readTimestamp: the leftover ticks are shifted left 32 and
            // divided by ticks per second. The product stays below 2^56, so it fits in a ulong.
            ulong fraction = ((ulong)(ticks % TimeSpan.TicksPerSecond) << 32) / TimeSpan.TicksPerSecond;
            // Both 32-bit values are written big-endian, most significant byte first.
            for (int i = 0; i < 4; i++)
            {
                buf[at + i] = (byte)(seconds >> (24 - 8 * i));
                buf[at + 4 + i] = (byte)(fraction >> (24 - 8 * i));
            }
        }
    }
}
