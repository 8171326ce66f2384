/*
 * Gives the fiscal core one APDU byte channel to a smart card over one of three transports, chosen
 * by the reader name. Names starting with "http:" use a remote HTTP service, names starting with
 * "/dev/ttyS1" use a single serial port shared by all such facades, and any other name is opened
 * as a PC/SC reader. GetCardFacade hands out one facade per lower-cased name from a static
 * registry and counts each hand-out. Dispose takes back one use and releases the transport only
 * when the count reaches zero. SendPacket is the single exchange point and can require a 0x9000
 * status word. The registry, the serial port and its frame flags are static, and registry changes
 * and port opening and closing happen under initLock, which callers can also reach through
 * GlobalLock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using Commons.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PCSC;
using PCSC.Exceptions;

namespace FiscalCore.Core.FN;

public class SmartCardFacade : IDisposable
{
    /// <summary>
    /// Run through bash once, before the shared serial port is first opened. A non-zero exit code
    /// aborts the facade construction.
    /// </summary>
    private const string TTY_INIT_CMD = "echo 1 > /sys/class/pwm/pwmchip0/export;echo 0 > /sys/class/pwm/pwmchip0/pwm1/enable;echo 70 > /sys/class/pwm/pwmchip0/pwm1/period;echo 35 > /sys/class/pwm/pwmchip0/pwm1/duty_cycle;echo 1 > /sys/class/pwm/pwmchip0/pwm1/enable";
    private const string TTY_RESET_PIN_CMD = "echo 265 > /sys/class/gpio/export;echo out > /sys/class/gpio/gpio265/direction;echo 1 > /sys/class/gpio/gpio265/value;echo 265 > /sys/class/gpio/unexport";

    /// <summary>
    /// A single client with a 5-second timeout serves every HTTP-backed facade and is never
    /// disposed here.
    /// </summary>
    private static readonly HttpClient httpClient;

    private static readonly object initLock = new object();
    /// <summary>
    /// Caches the server's maxBuffer per exact reader name, so creating a new facade for the same
    /// URL skips the getSmartCardConfig request.
    /// </summary>
    private static readonly IDictionary<string, int> maxBuffers = new Dictionary<string, int>();
    /// <summary>
    /// Keyed by the lower-cased reader name, so names that differ only in case share one facade.
    /// </summary>
    private static readonly IDictionary<string, SmartCardFacade> cardReaders = new Dictionary<string, SmartCardFacade>();
    /// <summary>
    /// Null whenever the port is closed; the constructor reopens it, and CloseGlobalPort clears it.
    /// </summary>
    private static SerialPort? globalSerialPort;
    /// <summary>
    /// Flips on every command frame written to the serial port, so consecutive frames alternate 0
    /// and 0x40 in their second byte.
    /// </summary>
    private static bool isSequence;
    /// <summary>
    /// Set once a packet whose first byte is non-zero has gone out on the serial port, and cleared
    /// only by CloseGlobalPort.
    /// </summary>
    private static bool hasSentSelect;

    public static object GlobalLock => initLock;
    private readonly string cardReaderName;
    private static readonly IContextFactory contextFactory;
    private readonly ICardReader? cardReader;
    private readonly ISCardContext? context;
    private readonly Uri? baseUri;
    /// <summary>
    /// The number of GetCardFacade hand-outs not yet matched by a Dispose call; InSharedUse is true
    /// when it is above 1.
    /// </summary>
    private int usageCounter = 0;
    private long lastAccessTime;
    private readonly bool isGlobalPort;
    /// <summary>
    /// Stays at 250 for PC/SC readers, takes the server's value for HTTP readers and is set to 200
    /// for the serial port.
    /// </summary>
    public Int32 MaxBuffer { get; private set; } = 250;


    static SmartCardFacade()
    {
        httpClient = new HttpClient();
        httpClient.Timeout = TimeSpan.FromSeconds(5);
        
        contextFactory = ContextFactory.Instance;
    }

    /// <summary>
    /// The list combines PC/SC readers, serial ports starting with "/dev/ttyS1" and the names in
    /// the "externalSmartCardReaders" preference. A failure listing either of the first two sources
    /// is logged and skipped, so the other sources still contribute.
    /// </summary>
    public static String[] GetSmartCardReaders(FiscalCore fiscalCore)
    {
        List<string> readers = new List<string>();

        JArray? externalReaders;
        try
        {
            using var context = contextFactory.Establish(SCardScope.System);

            readers = context.GetReaders().ToList();
        }
        catch (Exception ex) 
        {
            fiscalCore.Logger.Log(ex);
        }

        string[]? serialPortNames;
        try
        {
            serialPortNames = SerialPort
                .GetPortNames()
                .Where(p => p.StartsWith("/dev/ttyS1"))
                .ToArray();
            readers.AddRange(serialPortNames);
        }
        catch (Exception ex)
        {
            fiscalCore.Logger.Log(ex);
        }

        externalReaders = fiscalCore.GlobalPreferences.GetJArray("externalSmartCardReaders");
        if(externalReaders is not null)
        {
            foreach (JObject reader in externalReaders)
                readers.Add(Helper.getString(reader, "name"));
        }
        
        return readers.ToArray();
    }

    public static SmartCardFacade GetCardFacade(String cardReaderName)
    {
        lock (initLock)
        {
            if(string.IsNullOrEmpty(cardReaderName))
                throw new FiscalCoreException(FiscalErrorEnum.SMARTCARD_NOT_CONFIGURED, "Смарт-карта не настроена");

            // The facade is built with the spelling of the first caller's name. The "http:" prefix
            // test in the constructor is case-sensitive, so that spelling decides the transport.
            var readerKey = cardReaderName.ToLower();
            if (!cardReaders.ContainsKey(readerKey))
                cardReaders[readerKey] = new SmartCardFacade(cardReaderName);

            var facade = cardReaders[readerKey];

            // The count rises on every call, including reuse. Two calls for one reader give a
            // count of 2, and both holders must call Dispose before the transport is released.
            facade.usageCounter++;

            return cardReaders[readerKey];
        }
    }

    private SmartCardFacade(String cardReaderName)
    {
        this.cardReaderName = cardReaderName;

        if (cardReaderName.StartsWith("http:"))
        {
            baseUri = new Uri(cardReaderName.TrimEnd('/'));
            baseUri = new Uri(baseUri, "/fiscal/commons/");

            UsbDeviceId = -1;

            if (!maxBuffers.ContainsKey(cardReaderName))
            {
                var response = SendHttpRequest("getSmartCardConfig", new JObject());
                maxBuffers[cardReaderName] = Helper.getInt(response, "maxBuffer");
            }

            MaxBuffer = maxBuffers[cardReaderName];
        }
        else if (cardReaderName.StartsWith("/dev/ttyS1"))
        {
            // Only the first serial facade opens and initialises the port; later ones reuse the
            // static port as it is.
            isGlobalPort = true;
            if(globalSerialPort is null)
            {
                try
                {
                    using (Process? process = Process.Start("/bin/bash", "-c \"" + TTY_INIT_CMD + "\""))
                    {
                        process.WaitForExit();
                        if (process.ExitCode != 0)
                            throw new FiscalCoreException(FiscalErrorEnum.SMARTCARD_ERROR, "Не удалось инициализировать смарт-карту");
                    }

                    // The port is opened at 38400 baud, even parity, 8 data bits and 2 stop bits.
                    globalSerialPort = new SerialPort("/dev/ttyS1", 38400, Parity.Even, 8, StopBits.Two);
                    globalSerialPort.Open();

                    Process.Start("/bin/bash", "-c \"" + TTY_RESET_PIN_CMD + "\"").WaitForExit();

                    // Waiting and then discarding input drops anything received during the reset,
                    // so it is not read as part of the first reply.
                    Thread.Sleep(100);
                    globalSerialPort.DiscardInBuffer();

                    // A fixed five-byte frame is written once, right after the port opens, before
                    // any command.
                    byte[] emvActivate = new byte[] { 0x00, 0xC1, 0x01, 0xFE, 0x3E };
                    globalSerialPort.Write(emvActivate, 0, emvActivate.Length);

                    Thread.Sleep(50);

                    // The flag is reset so that the first command frame after opening carries 0 in
                    // its second byte.
                    isSequence = false;
                }
                catch
                {
                    // On any failure the port is dropped and set to null, so the next construction
                    // retries the whole initialisation, and the exception is rethrown.
                    globalSerialPort?.Dispose();
                    globalSerialPort = null;
                    throw;
                }
            }

            MaxBuffer = 200;
        }
        else
        {
            context = contextFactory.Establish(SCardScope.System);
            cardReader = context.ConnectReader(cardReaderName, SCardShareMode.Shared, SCardProtocol.T0 | SCardProtocol.T1);

            // The upper 16 bits of ChannelId are compared with 0x20; on a match the lower 16 bits
            // become UsbDeviceId. For example, 0x00200005 gives 5. Otherwise UsbDeviceId stays 0,
            // while HTTP readers get -1.
            var attrValue = cardReader.GetAttrib(SCardAttribute.ChannelId);
            var channelId = BitConverter.ToUInt32(attrValue, 0);
            var deviceType = channelId >> 16;
            if (deviceType == 0x20)
                UsbDeviceId = ((int)channelId) & 0xFFFF;
        }

        // TickCount64 counts milliseconds since system start, and SendPacket refreshes this value.
        lastAccessTime = Environment.TickCount64;
    }

    public bool InSharedUse => usageCounter > 1;

    public int UsbDeviceId { get; private set; }

    public long LastAccessTime => lastAccessTime;

    /// <summary>
    /// Sends the JSON body as a blocking POST. A failed HTTP status or a non-zero "status" field
    /// also throws. Every failure, timeouts included, is rethrown as a PCSCException with
    /// CommError, so HTTP readers fail the same way as PC/SC ones.
    /// </summary>
    private JObject SendHttpRequest(string path, JObject request)
    {
        using(HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, new Uri(baseUri, path)))
        {
            try
            {
                using (var content = new StringContent(request.ToString(Formatting.None), Encoding.UTF8, "application/json"))
                {
                    req.Content = content;

                    using (HttpResponseMessage response = httpClient.SendAsync(req).Result)
                    {
                        response.EnsureSuccessStatusCode();

                        JObject jResponse = Helper.parseJson(response.Content.ReadAsStringAsync().Result);

                        if (Helper.getInt(jResponse, "status") != 0)
                            throw new Exception(Helper.getString(jResponse, "errorMessage"));
                        return jResponse;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new PCSCException(SCardError.CommError, Helper.WalkError(ex).Message);
            }
        }
        
    }

    /// <summary>
    /// Throws once CloseGlobalPort has run, until a facade constructor opens the port again.
    /// </summary>
    private SerialPort GetGlobalPort()
    {
        var port = globalSerialPort;
        if (port is null)
            throw new FiscalCoreException(FiscalErrorEnum.SMARTCARD_ERROR, "Фискальный сервис останавливается");

        return port;
    }

    /// <summary>
    /// Returns the raw reply, which ends in the two status bytes. With handleCode set, any status
    /// other than 0x9000 throws.
    /// </summary>
    public byte[] SendPacket(byte[] packet, bool handleCode)
    {
        lastAccessTime = Environment.TickCount64;

        byte[]? result = null;
        if (baseUri is not null)
        {
            var jReq = new JObject()
            {
                ["packet"] = Helper.bytesToBase64(packet)
            };
            var jResponse = SendHttpRequest("sendSmartCardAPDU", jReq);

            int extCode2 = Helper.getInt(jResponse, "extCode2");
            // A non-zero extCode2 becomes the two-byte result in place of card data, so the
            // handleCode check treats it as the card's status.
            result = extCode2 == 0 ? Helper.base64ToBytes(Helper.getString(jResponse, "responsePacket")) : Helper.ushortToBytes((ushort)extCode2);
        }
        else if (isGlobalPort)
        {
            // Once a packet with a non-zero first byte has been sent, later packets starting with
            // 0 get a local 0x90 0x00 reply without touching the port.
            if (packet[0] == 0)
            {
                if(hasSentSelect)
                    return new byte[]{0x90, 0};
            }
            else
            {
                hasSentSelect = true;
            }
            var port = GetGlobalPort();
            port.DiscardInBuffer();

            List<byte> datagram = new List<byte>();

            // The frame is 0, the sequence byte, the payload length, the payload and an LRC. A
            // 5-byte packet sent with isSequence false becomes 00 00 05 p0…p4 LRC, nine bytes in
            // all.
            datagram.Add(0);
            datagram.Add(isSequence ? (byte)0x40 : (byte)0);
            isSequence = !isSequence;
            datagram.Add((byte)packet.Length);
            datagram.AddRange(packet);

            datagram.Add(CalculateLRC(datagram.ToArray()));

            port.Write(datagram.ToArray(), 0, datagram.Count);

            long startTime = Environment.TickCount64;
            List<byte> buffer = new List<byte>();
            List<byte> rBuffer = new List<byte>();

            // Parsing starts after as many received bytes as the frame just written; the reply is
            // expected to follow them.
            int bPos = datagram.Count;

            bool stop = false;
            // The 2-second limit restarts whenever bytes arrive, so it measures silence, not the
            // total time of the exchange.
            while (Environment.TickCount64 - startTime < 2000)
            {
                if (stop)
                    break;
                
                int len = port.BytesToRead;
                if (len > 0)
                {
                    byte[] bytes = new byte[Math.Min(255, len)];
                    port.Read(bytes, 0, bytes.Length);

                    buffer.AddRange(bytes);
                    startTime = Environment.TickCount64;

                    // At least bPos bytes must have arrived before the reply header can be
                    // inspected.
                    if (buffer.Count < bPos)
                        continue;

                    
                    if (ParsePacket(buffer, rBuffer, bPos, out int pLen, out bool hasMoreData, out bool moreDataSequence))
                    {
                        if (hasMoreData)
                        {
                            // A more-data reply is answered with a four-byte frame 0, 0x80 or 0x90
                            // (chosen by the reply's 0x40 flag), 0, LRC. The payload already
                            // collected stays in rBuffer.
                            datagram.Clear();

                            datagram.Add(0);
                            datagram.Add(moreDataSequence ? (byte)0x80 : (byte)0x90);
                            datagram.Add(0);

                            datagram.Add(CalculateLRC(datagram.ToArray()));

                            // Skips the consumed reply (3 header bytes, pLen payload bytes and the
                            // LRC) plus the four bytes just written. For pLen 20, bPos advances by
                            // 28.
                            bPos += pLen + 8;

                            port.Write(datagram.ToArray(), 0, datagram.Count);
                        }
                        else
                        {
                            // Fewer than two bytes cannot hold a status word, so the port is
                            // closed and the call fails.
                            if (rBuffer.Count < 2)
                            {
                                CloseGlobalPort();
                                throw new FiscalCoreException(FiscalErrorEnum.SMARTCARD_ERROR, "Неверный ответ от смарт-карты", 0, pLen);
                            }

                            result = rBuffer.ToArray();
                            stop = true;
                        }

                    }
                }
                else
                {
                    Thread.Sleep(10);
                }
            }

            // After two silent seconds the port is closed, which also clears hasSentSelect, before
            // the call throws.
            if (!stop)
            {
                CloseGlobalPort();
                throw new FiscalCoreException(FiscalErrorEnum.SMARTCARD_ERROR, "Смарт-карта не отвечает", 0, 0);
            }
        }
        else
        {
            // A dropped connection is re-established with a card reset before transmitting.
            if (!cardReader.IsConnected)
                cardReader.Reconnect(SCardShareMode.Shared, SCardProtocol.T0 | SCardProtocol.T1, SCardReaderDisposition.Reset);

            // Transmit returns how many of the 512 buffer bytes it filled, and only those bytes
            // are returned.
            var buff = new byte[512];
            int len = cardReader.Transmit(packet, buff);

            if (len < 2)
            {
                throw new FiscalCoreException(FiscalErrorEnum.SMARTCARD_ERROR, "Смарт-карта не отвечает", 0, len);
            }

            result = Helper.subArray(buff, 0, len);
        }

        if(handleCode)
        {
            // The status is read big-endian from the last two bytes.
            ushort response = Helper.bytesToUShort(result, result.Length - 2);
            switch (response)
            {
                default:
                    throw new FiscalCoreException(FiscalErrorEnum.SMARTCARD_ERROR, "ФН вернул код " + Helper.byteArrayToHexString(Helper.subArray(result, 0, 2), addHexMarker: true));

                case 0x9000: break;
            }
        }
        return result;
    }

    /// <summary>
    /// Reads the reply starting at bPos: the flags byte at bPos+1 (0x20 means more data, 0x40 is
    /// the sequence bit) and the payload length at bPos+2. It returns false until header, payload
    /// and trailing LRC byte (pLen+4 bytes) have all arrived, then appends the payload to rBuffer.
    /// </summary>
    private bool ParsePacket(List<byte> buffer, List<byte> rBuffer, int bPos, out int pLen, out bool hasMoreData, out bool moreDataSequence)
    {
        pLen = 0;
        hasMoreData = false;
        moreDataSequence = false;
        if (buffer.Count - bPos < 3)
            return false;

        hasMoreData = (buffer[bPos + 1] & 0x20) == 0x20;
        moreDataSequence = (buffer[bPos + 1] & 0x40) == 0x40;

        pLen = buffer[bPos + 2];

        if (buffer.Count - bPos < pLen + 4)
            return false;

        rBuffer.AddRange(buffer.Skip(bPos + 3).Take(pLen));

        return true;
    }

    /// <summary>
    /// XORs every byte. For 00 40 02 10 20 the running value goes 40, 42, 52, 72, giving 0x72.
    /// </summary>
    public static byte CalculateLRC(byte[] bytes)
    {
        byte result = 0;
        for (int i = 0; i < bytes.Length; ++i)
            result ^= bytes[i];

        return result;
    }

    /// <summary>
    /// Runs the call under the caller's lock. PCSCException and FiscalCoreException pass through
    /// unchanged; any other exception becomes a SMARTCARD_ERROR FiscalCoreException with the same
    /// message.
    /// </summary>
    public T ExecuteWithLock<T>(object callLock, Func<T> call)
    {
        lock (callLock)
        {
            try
            {
                return call.Invoke();
            }
            catch (PCSCException)
            {
                throw;
            }
            catch (FiscalCoreException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new FiscalCoreException(FiscalErrorEnum.SMARTCARD_ERROR, ex.Message);
            }
        }
    }

    /// <summary>
    /// Same as the generic overload, but for calls with no result.
    /// </summary>
    public void ExecuteWithLock(object callLock, Action call)
    {
        lock (callLock)
        {
            try
            {
                call.Invoke();
            }
            catch (PCSCException)
            {
                throw;
            }
            catch (FiscalCoreException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new FiscalCoreException(FiscalErrorEnum.SMARTCARD_ERROR, ex.Message);
            }
        }
    }

    /// <summary>
    /// Asks the HTTP service to terminate the card session. Errors are only printed, so Dispose
    /// still goes on to remove the facade.
    /// </summary>
    private void CloseHttpClient()
    {
        if (baseUri is not null)
        {
            try
            {
                Console.WriteLine("Closing http client");

                SendHttpRequest("terminateSmartCard", new JObject());
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }
    }

    public static void DisposeReader(string readerName)
    {
        string key = readerName.ToLower();
        lock (initLock)
        {
            // Every Dispose call lowers the count by one, so the loop repeats until the last
            // release removes the entry, whatever uses are still outstanding. The C# lock is
            // reentrant, so Dispose can take initLock again inside this lock.
            while (cardReaders.ContainsKey(key))
                cardReaders[key].Dispose();
        }
    }

    public void Dispose()
    {
        lock (initLock)
        {
            // Extra Dispose calls after the count reaches zero do nothing.
            if (usageCounter <= 0)
                return;

            usageCounter--;

            if (usageCounter > 0)
                return;

            // Only the last release frees the reader, context and HTTP session. The shared serial
            // port is static and is closed only by CloseGlobalPort.
            try
            {
                cardReader?.Dispose();
            }
            catch(Exception e)
            {
                Console.WriteLine(e);
            }
            try
            {
                context?.Dispose();
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }

            CloseHttpClient();

            // Removing the entry lets the next GetCardFacade for this name build a fresh facade.
            cardReaders.Remove(cardReaderName.ToLower());
        }
    }

    public static void CloseGlobalPort()
    {
        lock(initLock)
        {
            globalSerialPort?.Dispose();
            globalSerialPort = null;

            // Clearing the flag means that, after reopening, packets starting with 0 go to the
            // port again until a non-zero packet is sent.
            hasSentSelect = false;
        }
    }

    /// <summary>
    /// Global shutdown consists only of closing the shared serial port; registered facades are left
    /// as they are.
    /// </summary>
    public static void TerminateGlobal()
    {
        CloseGlobalPort();
    }
}
