// Part of the Services stand-in (see Program.cs). Stands in for the internet time server of
// 005_FiscalCore/src/Utils/DateTimeProviders/InternetDateTimeProvider.cs, which the engine uses when its
// preference coreSettings has "useInternetTime": true; "internetTimeServer" names the host (UDP port 123,
// the GuerrillaNtp client's port; the stand-in runs as root in the loopback namespace to bind it).
//
// An SNTP server (RFC 4330) on 127.0.0.1:<port>: each client-mode request (mode 3) gets a server-mode reply
// (mode 4, stratum 1, reference "LOCL") whose receive and transmit timestamps are this machine's clock plus
// --ntp-offset seconds (negative for a clock behind), and whose originate timestamp echoes the request's
// transmit timestamp. The service takes the server's time as it comes; with no server to answer, its clock
// has no time and the tray app is told (invalidDateTime).
using System.Net;
using System.Net.Sockets;

namespace Services
{
    public class NtpServer : IDisposable
    {
        private const int PacketLength = 48;
        private static readonly DateTime Era0 = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private static readonly DateTime Era1 = Era0.AddSeconds(4294967296d);

        private readonly UdpClient udp;
        private readonly TimeSpan offset;
        private readonly DateTime referenceTime;

        public NtpServer(int port, TimeSpan offset)
        {
            this.offset = offset;
            udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            referenceTime = DateTime.UtcNow + offset;
            Console.WriteLine($"ntp listening on udp 127.0.0.1:{port}, offset {offset.TotalSeconds} s");
            new Thread(Loop) { IsBackground = true, Name = "ntp" }.Start();
        }

        private void Loop()
        {
            while (true)
            {
                IPEndPoint remote = null;
                byte[] request;
                try { request = udp.Receive(ref remote); }
                catch (ObjectDisposedException) { break; }
                catch (SocketException) { continue; }
                DateTime received = DateTime.UtcNow + offset;

                if (request.Length < PacketLength || (request[0] & 0x07) != 3)
                {
                    Console.WriteLine($"{DateTime.Now:HH:mm:ss} ntp ignored a {request.Length}-byte packet that is not a client request");
                    continue;
                }

                var reply = new byte[PacketLength];
                int version = (request[0] >> 3) & 0x07;
                reply[0] = (byte)((version << 3) | 4);  // LI 0 (no warning), the client's version, mode 4
                reply[1] = 1;                           // stratum 1: a primary reference
                reply[2] = request[2];                  // poll: copied from the request
                reply[3] = unchecked((byte)-20);        // precision about 1 µs
                reply[9] = 0x01;                        // root dispersion 1/256 s
                reply[12] = (byte)'L'; reply[13] = (byte)'O'; reply[14] = (byte)'C'; reply[15] = (byte)'L';
                WriteTimestamp(reply, 16, referenceTime);
                Buffer.BlockCopy(request, 40, reply, 24, 8);
                WriteTimestamp(reply, 32, received);
                WriteTimestamp(reply, 40, DateTime.UtcNow + offset);
                try { udp.Send(reply, reply.Length, remote); }
                catch (SocketException e) { Console.Error.WriteLine(e.Message); }
                Console.WriteLine($"{DateTime.Now:HH:mm:ss} ntp answered {remote} with {received:yyyy-MM-dd HH:mm:ss} UTC");
            }
        }

        private static void WriteTimestamp(byte[] buffer, int at, DateTime utc)
        {
            long sinceEpoch = (utc >= Era1 ? utc - Era1 : utc - Era0).Ticks;
            ulong seconds = (ulong)(sinceEpoch / TimeSpan.TicksPerSecond);
            ulong fraction = (ulong)(sinceEpoch % TimeSpan.TicksPerSecond) * 0x100000000UL / TimeSpan.TicksPerSecond;
            ulong value = (seconds << 32) | fraction;
            for (int i = 7; i >= 0; i--)
            {
                buffer[at + i] = (byte)value;
                value >>= 8;
            }
        }

        public void Dispose()
        {
            udp.Dispose();
        }
    }
}
