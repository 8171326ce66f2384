// Stand-in for GuerrillaNtp (not served): an SNTP client (RFC 4330) with the members that
// 005_FiscalCore/src/Utils/DateTimeProviders/InternetDateTimeProvider.cs calls. Query() sends one
// client-mode packet over UDP, checks the reply and computes the clock offset
// ((T2 - T1) + (T3 - T4)) / 2 from the four timestamps.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace GuerrillaNtp
{
    public class NtpClient
    {
        public const string DefaultHost = "pool.ntp.org";
        public const int DefaultPort = 123;
        public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(1);

        private const int PacketLength = 48;

        private readonly string host;
        private readonly int port;
        private readonly TimeSpan timeout;

        public NtpClient() : this(DefaultHost)
        {
        }

        public NtpClient(string host, TimeSpan? timeout = null, int port = DefaultPort)
        {
            this.host = host ?? throw new ArgumentNullException(nameof(host));
            this.timeout = timeout ?? DefaultTimeout;
            this.port = port;
        }

        /// <summary>The clock of the last synchronized reply; null until there is one.</summary>
        public NtpClock Last { get; private set; }

        /// <summary>
        /// Asks the server once. Throws on network errors, a timeout or an invalid reply; a valid
        /// reply from an unsynchronized server (alarm leap indicator, stratum 0 or 16 and above)
        /// gives a clock whose Synchronized is false.
        /// </summary>
        public NtpClock Query()
        {
            var addresses = Dns.GetHostAddresses(host);
            var address = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses.First();

            using var socket = new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            socket.ReceiveTimeout = (int)timeout.TotalMilliseconds;
            socket.SendTimeout = (int)timeout.TotalMilliseconds;
            socket.Connect(new IPEndPoint(address, port));

            // LI 0, version 4, mode 3 (client); only the transmit timestamp is set.
            var request = new byte[PacketLength];
            request[0] = 0x23;
            var t1 = DateTime.UtcNow;
            WriteTimestamp(request, 40, t1);
            socket.Send(request);

            var reply = new byte[PacketLength + 64];
            int received;
            try
            {
                received = socket.Receive(reply);
            }
            catch (SocketException e) when (e.SocketErrorCode == SocketError.TimedOut)
            {
                throw new TimeoutException($"NTP server {host}:{port} did not answer within {timeout.TotalMilliseconds} ms", e);
            }
            var t4 = DateTime.UtcNow;

            if (received < PacketLength)
                throw new NtpException($"NTP reply is {received} bytes, shorter than {PacketLength}");

            var mode = reply[0] & 0x07;
            if (mode != 4)
                throw new NtpException($"NTP reply has mode {mode}, not 4 (server)");

            // The originate timestamp must echo our transmit timestamp.
            for (var i = 0; i < 8; i++)
            {
                if (reply[24 + i] != request[40 + i])
                    throw new NtpException("NTP reply does not answer this request");
            }

            var response = new NtpResponse(
                leapIndicator: reply[0] >> 6,
                stratum: reply[1],
                pollInterval: (sbyte)reply[2],
                receiveTimestamp: ReadTimestamp(reply, 32),
                transmitTimestamp: ReadTimestamp(reply, 40));

            var t2 = response.ReceiveTimestamp;
            var t3 = response.TransmitTimestamp;
            var offset = TimeSpan.FromTicks(((t2 - t1).Ticks + (t3 - t4).Ticks) / 2);

            var synchronized = response.LeapIndicator != 3
                               && response.Stratum >= 1 && response.Stratum <= 15
                               && !IsZero(reply, 40);

            var clock = new NtpClock(response, offset, synchronized);
            if (synchronized)
                Last = clock;
            return clock;
        }

        // NTP era 0 starts 1900-01-01; a seconds value with the top bit clear is read as era 1,
        // which starts 2036-02-07 06:28:16 UTC (RFC 4330, section 3).
        private static readonly DateTime Era0 = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private static readonly DateTime Era1 = Era0.AddSeconds(4294967296d);

        private static void WriteTimestamp(byte[] buffer, int offset, DateTime utc)
        {
            var sinceEpoch = (utc >= Era1 ? utc - Era1 : utc - Era0).Ticks;
            var seconds = (ulong)(sinceEpoch / TimeSpan.TicksPerSecond);
            var fraction = (ulong)(sinceEpoch % TimeSpan.TicksPerSecond) * 0x100000000UL / TimeSpan.TicksPerSecond;
            var value = (seconds << 32) | fraction;
            for (var i = 7; i >= 0; i--)
            {
                buffer[offset + i] = (byte)value;
                value >>= 8;
            }
        }

        private static DateTime ReadTimestamp(byte[] buffer, int offset)
        {
            ulong value = 0;
            for (var i = 0; i < 8; i++)
                value = (value << 8) | buffer[offset + i];

            var seconds = value >> 32;
            var fraction = value & 0xFFFFFFFFUL;
            var epoch = (seconds & 0x80000000UL) != 0 ? Era0 : Era1;
            var ticks = (long)seconds * TimeSpan.TicksPerSecond + (long)(fraction * TimeSpan.TicksPerSecond >> 32);
            return epoch.AddTicks(ticks);
        }

        private static bool IsZero(byte[] buffer, int offset)
        {
            for (var i = 0; i < 8; i++)
            {
                if (buffer[offset + i] != 0)
                    return false;
            }
            return true;
        }
    }

    /// <summary>The fields of a server reply.</summary>
    public class NtpResponse
    {
        internal NtpResponse(int leapIndicator, int stratum, int pollInterval, DateTime receiveTimestamp, DateTime transmitTimestamp)
        {
            LeapIndicator = leapIndicator;
            Stratum = stratum;
            PollInterval = pollInterval;
            ReceiveTimestamp = receiveTimestamp;
            TransmitTimestamp = transmitTimestamp;
        }

        internal int LeapIndicator { get; }

        internal int Stratum { get; }

        /// <summary>Maximum interval between polls, as a power of two in seconds.</summary>
        public int PollInterval { get; }

        internal DateTime ReceiveTimestamp { get; }

        internal DateTime TransmitTimestamp { get; }
    }

    /// <summary>The local clock corrected by the offset one reply gave.</summary>
    public class NtpClock
    {
        internal NtpClock(NtpResponse response, TimeSpan correctionOffset, bool synchronized)
        {
            Response = response;
            CorrectionOffset = correctionOffset;
            Synchronized = synchronized;
        }

        public NtpResponse Response { get; }

        internal TimeSpan CorrectionOffset { get; }

        /// <summary>True when the server said its own clock is synchronized.</summary>
        public bool Synchronized { get; }

        /// <summary>The current time: the local clock plus the correction offset.</summary>
        public DateTimeOffset Now => DateTimeOffset.Now + CorrectionOffset;
    }

    /// <summary>A reply that is not a valid answer to the request.</summary>
    public class NtpException : Exception
    {
        public NtpException(string message) : base(message)
        {
        }
    }
}
