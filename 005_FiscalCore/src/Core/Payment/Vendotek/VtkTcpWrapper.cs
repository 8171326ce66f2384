/*
 * Talks to a payment terminal over TCP using length-prefixed frames of TLV tags. VtkPacket builds
 * outgoing frames for each message kind and parses incoming frames into generic or payment
 * responses. VtkTcpWrapper owns one socket on a background thread that connects, reconnects after
 * errors, refreshes the display and matches replies to the pending request. Callers hand it one
 * request at a time through fields guarded by networkLock, then wait for a response or an error. A
 * payment is SendPayment followed by FinishPayment, and both use the same operation number.
 */
using Commons.Payments;
using Commons.Utils;
using FiscalCore.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Numerics;
using System.Threading;

namespace FiscalCore.Core.Payment.Vendotek {
    /// <summary>
    /// opNumber stays 0 for packets without one, and ToBytes then leaves out the operation number
    /// tag.
    /// </summary>
    public abstract class VtkPacket {
        protected uint opNumber;
        protected List<Tlv> tags = new List<Tlv>();

        protected VtkPacket() {
        }

        /// <summary>
        /// Set by the network thread so that a pending request is written to the socket only once.
        /// </summary>
        public bool IsSent { get; set; }
        public uint OpNumber => opNumber;

        public class Init : VtkPacket {
            /// <summary>
            /// Without a QR only the message name is sent; with one, the optional text, the QR and
            /// the display time in seconds are added.
            /// </summary>
            public Init(string qr = null, string message = null, int timeout = 15) {
                tags.Add(new Tlv(TlvTagType.MESSAGE_NAME, "IDL"));
                if (qr != null) {
                    if (!string.IsNullOrEmpty(message)) tags.Add(new Tlv(TlvTagType.DISPLAY_TEXT, message, true));
                    tags.Add(new Tlv(TlvTagType.QR_CODE, qr, true));
                    tags.Add(new Tlv(TlvTagType.DISPLAY_TIME, timeout.ToString(), false));
                }
            }
        }

        public class Disable : VtkPacket {
            public Disable(uint opNumber) {
                this.opNumber = opNumber;
                tags.Add(new Tlv(TlvTagType.MESSAGE_NAME, "DIS"));
            }
        }

        public class Abort : VtkPacket {
            public Abort(uint opNumber) {
                this.opNumber = opNumber;
                tags.Add(new Tlv(TlvTagType.MESSAGE_NAME, "ABR"));
            }
        }

        public class Pay : VtkPacket {
            public Pay(uint opNumber, string title, BigInteger amount) {
                this.opNumber = opNumber;
                Amount = amount;
                tags.Add(new Tlv(TlvTagType.MESSAGE_NAME, "VRP"));
                tags.Add(new Tlv(TlvTagType.HOST_ID, "101"));
                tags.Add(new Tlv(TlvTagType.AMOUNT, amount.ToString()));
                tags.Add(new Tlv(TlvTagType.PRODUCT_NAME, title, true));
            }

            public BigInteger Amount { get; set; }

            /// <summary>
            /// Only a payment reply with this packet's operation number completes a payment. Other
            /// packets accept any valid reply through the base IsValidResponse.
            /// </summary>
            public override bool IsValidResponse(GenericResponse response) {
                return response is PayResponse && response.OpNumber == opNumber;
            }
        }

        public class Fin : VtkPacket {
            public Fin(uint opNumber, BigInteger amount, string message, string qr) {
                this.opNumber = opNumber;
                tags.Add(new Tlv(TlvTagType.MESSAGE_NAME, "FIN"));
                if (!string.IsNullOrEmpty(message)) tags.Add(new Tlv(TlvTagType.DISPLAY_TEXT, message, true));
                if (!string.IsNullOrEmpty(qr)) tags.Add(new Tlv(TlvTagType.QR_CODE, qr, true));
                if (amount > 0) tags.Add(new Tlv(TlvTagType.AMOUNT, amount.ToString(), false));
            }
        }

        public class GenericResponse : VtkPacket {
            public GenericResponse(List<Tlv> data) {
                tags = data;
                var opTag = data.FirstOrDefault(t => t.Tag == TlvTagType.OPERATION_NUMBER);
                if (opTag != null) opNumber = opTag.AsUint32();
                var nameTag = data.FirstOrDefault(t => t.Tag == TlvTagType.MESSAGE_NAME);
                if (nameTag != null) OpCode = nameTag.AsAsciiString();
            }

            public virtual bool IsValid => true;
            public virtual string OpCode { get; }
        }

        public class PayResponse : GenericResponse {
            public PayResponse(List<Tlv> data, VtkPacket request) : base(data) {
                var amountTag = data.FirstOrDefault(t => t.Tag == TlvTagType.AMOUNT);
                // A reply without AMOUNT is invalid, so the network thread keeps waiting. It
                // succeeds only if the echoed amount matches the request: a Pay for 15000 answered
                // with AMOUNT 15000 succeeds, one answered with 0 does not.
                IsValid = amountTag != null;
                IsSuccess = amountTag != null && request is Pay p && p.Amount == amountTag.AsUint32();
                Message = data.FirstOrDefault(t => t.Tag == TlvTagType.DISPLAY_TEXT)?.AsUtf8String();
                Receipt = data.FirstOrDefault(t => t.Tag == TlvTagType.BANKING_RECEIPT)?.AsUtf8String();
            }

            public override bool IsValid { get; }
            public bool IsSuccess { get; }
            public string Message { get; }
            public string Receipt { get; }
        }

        /// <summary>
        /// Frame layout: 2-byte big-endian length of the marker plus the body, 2-byte big-endian
        /// protocol marker, then the TLV body. Returns null while 3 or fewer bytes are waiting, so
        /// the caller just polls again.
        /// </summary>
        public static GenericResponse Read(TcpClient client, VtkPacket request) {
            if (client.Available <= 3) return null;
            byte[] buff = new byte[4];
            client.Client.Receive(buff);
            ushort length = BitConverter.ToUInt16(FromBE(buff.subArray(0, 2)), 0);
            ushort prot = BitConverter.ToUInt16(FromBE(buff.subArray(2, 2)), 0);
            // length includes the 2 marker bytes already read, so the body is length minus 2.
            buff = new byte[length - 2];
            int got = 0;
            // Receive may return only part of the body, so reading repeats until the body is
            // complete; a zero-byte read means the terminal closed the connection.
            while (got < buff.Length) {
                int n = client.Client.Receive(buff, got, buff.Length - got, SocketFlags.None);
                if (n == 0) throw new Exception("Connection closed in POS communication");
                got += n;
            }
            // The marker is checked only after the whole frame is consumed, and incoming frames
            // use a different marker from the one ToBytes writes.
            if (prot != 0x97FB) throw new Exception("Proto error in POS communication");
            var data = Tlv.Parse(buff, false);
            var nameTag = data.FirstOrDefault(t => t.Tag == TlvTagType.MESSAGE_NAME);
            if (nameTag != null) {
                switch (nameTag.AsAsciiString().ToUpper()) {
                case "VRP": return new PayResponse(data, request);
                }
            }
            return new GenericResponse(data);
        }

        /// <summary>
        /// The operation number is added to a copy of the tags, so repeated calls don't grow the
        /// packet. A 10-byte body gets length 12, written 00 0C, followed by the marker and the
        /// body.
        /// </summary>
        public byte[] ToBytes() {
            byte[] data;
            using (var mem = new MemoryStream()) {
                var tmpTags = new List<Tlv>(tags);
                if (opNumber != 0) tmpTags.Add(new Tlv(TlvTagType.OPERATION_NUMBER, opNumber.ToString(), false));
                foreach (var t in tmpTags) t.Write(mem);
                data = mem.ToArray();
            }

            var prefix = ToBE(BitConverter.GetBytes((ushort)(data.Length + 2)));
            var result = new List<byte>();
            result.AddRange(prefix);
            result.AddRange(ToBE(BitConverter.GetBytes((ushort)0x96FB)));
            result.AddRange(data);
            return result.ToArray();
        }

        /// <summary>
        /// Reverses the bytes on little-endian hosts so BitConverter values match big-endian wire
        /// order; big-endian hosts get the input back unchanged.
        /// </summary>
        private static byte[] FromBE(byte[] source) {
            if (BitConverter.IsLittleEndian) {
                //Reverse the byte order of input
                return source.Reverse().ToArray();
            }
            return source;
        }

        private static byte[] ToBE(byte[] source) {
            if (BitConverter.IsLittleEndian) {
                //Reverse the byte order of input
                return source.Reverse().ToArray();
            }
            return source;
        }

        public virtual bool IsValidResponse(GenericResponse response) => true;
    }



    /// <summary>
    /// networkLock guards the socket and the request, response and error slots shared with the
    /// network thread. requestLock lets only one caller have a request in flight.
    /// </summary>
    public class VtkTcpWrapper: IDisposable {
        readonly ILogger logger;

        readonly object networkLock = new object();
        readonly object requestLock = new object();
        TcpClient client = NewClient();
        readonly string host;
        readonly int port;
        /// <summary>
        /// Keep-alive Init frames go out every pingTime seconds, each asking for a display time 5
        /// seconds longer.
        /// </summary>
        int pingTime = 10;

        VtkPacket currentRequest;
        VtkPacket currentResponse;
        Exception currentException;

        long lastPingTime;
        /// <summary>
        /// Last operation number reported by the terminal, raised by one before each payment.
        /// </summary>
        uint opNumber;
        bool first = true;

        string currentQr, currentQrTitle;
        bool isOnline;
        bool isDisposed;

        public VtkTcpWrapper(ILogger logger, string host, int port) {
            this.logger = logger;
            this.host = host;
            this.port = port;
            var thread = new Thread(NetworkThread);
            thread.Name = "VTK Control thread at " + host;
            thread.Start();
        }

        /// <summary>
        /// Each pass connects if needed, reads at most one frame, then either drives the pending
        /// request or does idle work. The pass holds networkLock throughout, and because C# locks
        /// are reentrant, the Abort calls made inside it do not block.
        /// </summary>
        private void NetworkThread() {
            while (!isDisposed) {
                try {
                    lock (networkLock) {
                        if (!client.Connected) {
                            var task = client.ConnectAsync(host, port);
                            if (!task.Wait(5000)) throw new Exception("Таймаут соединения к терминалу");
                            // Every new connection starts by showing the stored QR, or the idle
                            // screen if none is stored.
                            client.Client.Send(new VtkPacket.Init(currentQr, currentQrTitle, pingTime + 5).ToBytes());
                            isOnline = true;
                        }

                        var resp = VtkPacket.Read(client, currentRequest);
                        if (resp != null && resp.OpNumber != 0) {
                            opNumber = resp.OpNumber;
                            if (first) {
                                // The first operation number seen after start triggers an Abort
                                // for whatever operation the terminal still has open.
                                if (opNumber != 0) Abort();
                                first = false;
                            }
                        }

                        if (currentRequest != null) {
                            // A pending request resets the ping timer, so no keep-alive Init
                            // interrupts it.
                            lastPingTime = Environment.TickCount64;
                            if (!currentRequest.IsSent) {
                                currentRequest.IsSent = true;
                                client.Client.Send(currentRequest.ToBytes());
                            }
                            if (resp != null && resp.IsValid && currentRequest.IsValidResponse(resp)) {
                                currentRequest = null;
                                currentResponse = resp;
                            }
                        }
                        else {
                            if (resp != null && resp.IsValid) {
                                switch (resp.OpCode) {
                                case "VRP": Abort(); break;
                                }
                            }
                            // With pingTime 10, the Init is resent once more than 10000 ms have
                            // passed since the last send or request.
                            if (lastPingTime < Environment.TickCount64 - pingTime * 1000) {
                                lastPingTime = Environment.TickCount64;
                                client.Client.Send(new VtkPacket.Init(currentQr, currentQrTitle, pingTime + 5).ToBytes());
                            }
                        }
                    }
                }
                catch (Exception ex) {
                    // The pending request is dropped and the error stored for the waiting caller
                    // to rethrow. The socket is replaced after a 5 second pause, which disposal
                    // cuts short.
                    isOnline = false;
                    lock (networkLock) {
                        currentException = ex;
                        currentRequest = null;
                    }
                    client.Dispose();
                    Wait(5000);
                    client = NewClient();
                }
            }
            // On disposal the terminal gets an Abort and a Disable with the last operation number,
            // and send errors are ignored.
            Abort();
            try {
                client.Client.Send(new VtkPacket.Disable(opNumber).ToBytes());
            }
            catch {
            }
        }

        /// <summary>
        /// Clearing the pending request makes a waiting ExecuteAndWaitResponse report the operation
        /// as cancelled.
        /// </summary>
        public void Abort() {
            try {
                lock (networkLock) {
                    currentRequest = null;
                    client.Client.Send(new VtkPacket.Abort(opNumber).ToBytes());
                }
            }
            catch {

            }
        }

        private static TcpClient NewClient() => new TcpClient { SendTimeout = 5000, ReceiveTimeout = 10000 };

        /// <summary>
        /// Sleeps in 100 ms steps and returns early once disposed, so Wait(5000) is at most 50
        /// steps.
        /// </summary>
        private void Wait(int timeout) {
            while (!isDisposed && timeout > 0) {
                timeout -= 100;
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// timeout is in seconds. If the terminal last reported 41, the payment goes out as 42, and
        /// only a reply numbered 42 completes it. The cast holds because a Pay accepts only a
        /// PayResponse.
        /// </summary>
        public void SendPayment(string title, BigInteger amount, int timeout, out string receipt) {
            receipt = null;
            IncreaseOpNumber();
            var response = (VtkPacket.PayResponse)ExecuteAndWaitResponse(new VtkPacket.Pay(opNumber, title, amount), timeout);
            if (!response.IsSuccess) {
                // The display message is used first. Failing that, the receipt lines without a
                // colon are trimmed and joined, so DECLINED and Code: 05 give DECLINED. Failing
                // that, a generic error is raised.
                if (string.IsNullOrEmpty(response.Message)) {
                    if (!string.IsNullOrEmpty(response.Receipt)) {
                        var rec = response.Receipt.Split(new char[] { '\n', '\r' });
                        var ch = string.Join(" ", rec.Select(l => l.Trim()).Where(l => l.Length > 0 && l.IndexOf(':', StringComparison.InvariantCultureIgnoreCase) < 0));
                        if (!string.IsNullOrEmpty(ch)) throw new Exception(ch);
                    }
                    throw new Exception("Ошибка платежа");
                }
                throw new Exception(response.Message);
            }
            receipt = response.Receipt;
        }

        public void FinishPayment(BigInteger amount, int timeout, string message, string qr) {
            try {
                // FIN reuses the payment's operation number, and failures are only logged and
                // never reach the caller.
                ExecuteAndWaitResponse(new VtkPacket.Fin(opNumber, amount, message, qr), timeout);
            }
            catch (Exception e) {
                logger.Log(e);
            }
        }

        private void IncreaseOpNumber() {
            lock (networkLock) opNumber++;
        }

        /// <summary>
        /// timeout is in seconds. Fails at once while offline, with the last connection error.
        /// Otherwise it installs the request and polls about every 100 ms until a response, an
        /// error or a timeout arrives. A request cleared without either is reported as cancelled.
        /// </summary>
        private VtkPacket ExecuteAndWaitResponse(VtkPacket request, int timeout) {
            long tickCountOnEntry = Environment.TickCount64;
            lock (requestLock) {
                lock (networkLock) {
                    if (!isOnline) {
                        throw currentException ?? new Exception("Нет соединения с терминалом");
                    }
                    currentException = null;
                    currentResponse = null;
                    currentRequest = request;
                }
                while (currentException == null && currentResponse == null) {
                    Wait(100);
                    if (tickCountOnEntry < Environment.TickCount64 - timeout * 1000) {
                        // Only a payment is aborted; a FIN comes after the receipt is fiscalised.
                        if (request is VtkPacket.Pay) Abort();
                        throw new Exception("Таймаут операции");
                    }
                    lock (networkLock) {
                        if (currentRequest == null && currentException == null && currentResponse == null) throw new Exception("Операция отменена");
                    }
                }
                // Disposal during the wait is reported even if a response arrived.
                if (isDisposed) throw new Exception("Платёжный сервис останавливается");
                if (currentException != null) {
                    // An error during the request also aborts the terminal's current operation
                    // before being rethrown.
                    Abort();
                    throw currentException;
                }
                return currentResponse;
            }
        }

        /// <summary>
        /// The stored QR and title keep showing after reconnects and keep-alives; the call waits up
        /// to 5 seconds for a reply.
        /// </summary>
        public void ShowQr(string title, string qr) {
            lock (networkLock) {
                currentQrTitle = title;
                currentQr = qr;
            }
            ExecuteAndWaitResponse(new VtkPacket.Init(qr, title, pingTime + 5), 5);
        }

        public void HideQr() {
            lock (networkLock) {
                currentQr = null;
                currentQrTitle = null;
            }
            ExecuteAndWaitResponse(new VtkPacket.Disable(opNumber), 5);
            ExecuteAndWaitResponse(new VtkPacket.Init(null, null, 15), 5);
        }

        /// <summary>
        /// Используется для показа QR фискализации
        /// </summary>
        public void ShowFiscalQr(string qr) {
            // Clearing the stored QR means this QR goes out once with a 15 second display time,
            // while later keep-alives and reconnects send the idle screen.
            lock (networkLock) {
                currentQrTitle = null;
                currentQr = null;
            }
            ExecuteAndWaitResponse(new VtkPacket.Init(qr, null, 15), 5);
        }

        /// <summary>
        /// Sets the flag that the network thread and Wait check, then gives the thread 500 ms to
        /// notice before the socket is disposed.
        /// </summary>
        public void Dispose() {
            isDisposed = true;
            Thread.Sleep(500);
            client.Dispose();
        }
    }
}
