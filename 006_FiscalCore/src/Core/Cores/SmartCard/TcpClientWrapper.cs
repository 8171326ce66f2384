/*
 * Sends a request over one lazily opened TCP connection and returns the reply, which is framed by
 * a length field. Send holds a lock while it connects or reconnects if needed, writes the bytes,
 * and reads a fixed 26-byte header. The unsigned 16-bit value at offset 24 of that header sets how
 * much more to read. Any failure while connecting or exchanging closes and clears the connection
 * before the exception is rethrown, so the next Send starts a fresh one. Dispose takes the same
 * lock to tear the connection down.
 */
using Commons.Utils;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace FiscalCore.Core.Cores.SmartCard
{
    public class TcpClientWrapper : IDisposable
    {
        /// <summary>
        /// Both timeouts are in milliseconds, so each is 10 seconds.
        /// </summary>
        const int CONNECT_TIMEOUT = 10 * 1000;
        const int DATA_TIMEOUT = 10 * 1000;

        string address;
        int port;

        TcpClient? tcpClient = null;
        NetworkStream? stream = null;

        /// <summary>
        /// Monitor locks are reentrant, so ReconnectIfNeeded can take this lock again while Send
        /// already holds it.
        /// </summary>
        readonly object networkLock = new();

        public TcpClientWrapper(string address, int port)
        {
            this.address = address;
            this.port = port;
        }

        public byte[] Send(byte[] data)
        {
            lock (networkLock)
            {
                ReconnectIfNeeded();

                return SendInternal(data);
            }
        }

        void ReconnectIfNeeded()
        {
            lock (networkLock)
            {
                // CloseConnection sets the client to null, so a new TcpClient is created here
                // after any failure.
                tcpClient ??= new TcpClient();

                try
                {
                    if (!tcpClient.Connected)
                    {
                        tcpClient.SendTimeout = DATA_TIMEOUT;
                        tcpClient.ReceiveTimeout = DATA_TIMEOUT;

                        // If the address is a host name, it is resolved and the first address
                        // returned is used.
                        if (!IPAddress.TryParse(address, out IPAddress ipAddr))
                        {
                            IPHostEntry hostInfo = Dns.GetHostEntry(address);
                            if (hostInfo == null || hostInfo.AddressList.Length == 0)
                            {
                                throw new Exception("Cannot resolve " + address);
                            }
                            ipAddr = Dns.GetHostEntry(address).AddressList[0];
                        }

                        // Wait returns false if the connect does not finish in time. A failed
                        // connect makes Wait throw instead, and both cases reach the catch below.
                        if (!tcpClient.ConnectAsync(ipAddr, port).Wait(CONNECT_TIMEOUT))
                        {
                            throw new Exception("Server connection timeout");
                        }

                        stream = tcpClient.GetStream();
                    }
                }
                catch (Exception)
                {
                    CloseConnection();

                    throw;
                }
            }
        }

        byte[] SendInternal(byte[] data)
        {
            try
            {
                // The stream was set when this or an earlier call connected.
                stream!.Write(data);

                byte[] writeResponse = new byte[26];
                int totalCount = 0;
                // Read can return fewer bytes than asked for, so it loops until the buffer is
                // full. A return of 0 means the peer closed the connection.
                while (totalCount < writeResponse.Length)
                {
                    int result = stream.Read(writeResponse, totalCount, writeResponse.Length - totalCount);
                    if (result <= 0)
                    {
                        throw new Exception("Network error");
                    }

                    totalCount += result;
                }

                int dataLength = Helper.bytesToUShort(writeResponse, 24);
                // For example, a length of 100 reads 104 more bytes, so the reply is 26 + 104 =
                // 130 bytes.
                byte[] readResponse = new byte[dataLength + 4];
                totalCount = 0;
                while (totalCount < readResponse.Length)
                {
                    int result = stream.Read(readResponse, totalCount, readResponse.Length - totalCount);
                    if (result <= 0)
                    {
                        throw new Exception("Network error");
                    }

                    totalCount += result;
                }

                using (MemoryStream memoryStream = new())
                {
                    memoryStream.Write(writeResponse);
                    memoryStream.Write(readResponse);

                    return memoryStream.ToArray();
                }
            }
            catch (Exception)
            {
                CloseConnection();

                throw;
            }
        }

        /// <summary>
        /// Each step has its own try, so one failing still lets the rest run and the fields are
        /// always cleared.
        /// </summary>
        void CloseConnection()
        {
            try
            {
                stream?.Close();
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
            try
            {
                tcpClient?.Close();
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
            try
            {
                tcpClient?.Dispose();
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }

            stream = null;
            tcpClient = null;
        }

        public void Dispose()
        {
            // The lock keeps Dispose from closing the stream in the middle of a Send.
            lock (networkLock)
            {
                CloseConnection();
            }
        }
    }
}
