/*
 * Drives a receipt printer over a serial port by sending binary command frames and reading framed
 * replies. Every frame goes through WriteCommand, which builds STX, length, command, password
 * field, data and an XOR checksum, then uses ReadCommandResponse to collect the reply and turns a
 * non-zero status byte into a FiscalCoreException carrying a message from GetErrorMessage.
 * Initialize must run first because it sets the encoding and log tag. BeginPrint then opens the
 * port with a handshake, falling back to baud-rate auto-detection. Text, QR, barcode and bitmap
 * calls follow, and EndPrint feeds, cuts and closes the port. Bitmaps are turned into numbered
 * 320-dot rows that are loaded into the printer's graphics buffer and printed in batches.
 */
using Commons.Utils;
using Commons.Utils.Graphics;
using FiscalCore.Core.Commons;
using FiscalCore.Core.DTO;
using FiscalCore.Core.Printer.Hardware;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;

namespace FiscalCore.Core.Printer.Hardware.ShtrikhM
{
    /// <summary>
    /// The port field is null whenever the port is closed, and WriteCommand reopens it lazily. The
    /// model-dependent limits (printChars, maxChars and both buffer sizes) stay on the instance
    /// once the first successful open has read them.
    /// </summary>
    public class ShtrikhMPrinter : BaseTextPrinter, ICashDrawerPrinter
    {

        /// <summary>
        /// Row width in dots; BitmapToLines packs it into 40 bytes per row, and it is also returned
        /// as PrintWidth and LogoWidth so rendered images arrive at exactly this width.
        /// </summary>
        public const int BITMAP_WIDTH = 320;
        /// <summary>
        /// Besides the height limit, this value is passed as the 1000 ms read and write timeout
        /// whenever the port is opened for normal work.
        /// </summary>
        public const int BITMAP_HEIGHT = 1000; // огромные логотипы тоже можно
        public const int LOGO_HEIGHT = 200;

        private string portName;
        /// <summary>
        /// The position of a rate in this array is the index byte sent by the rate-change command
        /// in TryAndFindPrinter, e.g. 115200 is index 6.
        /// </summary>
        private int[] baudRates = new int[] { 2400, 4800, 9600, 19200, 38400, 57600, 115200, 230400, 460800, 921600 };
        /// <summary>
        /// Holds the same rates as baudRates in probing order; the first rate whose handshake
        /// succeeds ends the scan.
        /// </summary>
        private int[] detectRates = new int[] { 4800, 9600, 19200, 38400, 57600, 115200, 230400, 460800, 921600, 2400 };// в последнюю очередь пробуем самое медленное
        private int baudRate;
        private ILogger logger;
        private int maxChars;
        private string logTag;
        private string charset;
        /// <summary>
        /// Wraps the one-byte row numbers of logo uploads and caps the logo height in PrintLogo;
        /// OpenPort lowers it to 55 for the matched model prefix.
        /// </summary>
        private int maxBufferLines = 200; // 255 на моделях SIRIUS-K и ATOL-V4
        /// <summary>
        /// Wraps the two-byte row numbers in Print and is the number of rows after which Print
        /// prints the filled buffer before loading more.
        /// </summary>
        private int maxEBufferLines = 1200; // 5000 на моделях SIRIUS-K и ATOL-V4
        private Encoding encoding;
        /// <summary>
        /// Keeps only the first exception from the model check, so a repeating failure is logged
        /// once.
        /// </summary>
        private Exception lastInitException;
        private double paperWidthMm;

        private string mode;
        private int paperFeedLn;
        private string cutMode;
        private bool qrGraphicMode;
        private SerialPort port;
        /// <summary>
        /// Stays zero until the model check reads a width from the printer; MaxChars prefers it
        /// whenever it is positive.
        /// </summary>
        private int printChars;
        /// <summary>
        /// Set only after the model query finishes without error, so a failed check runs again on
        /// the next OpenPort.
        /// </summary>
        private bool modelChecked;

        public ShtrikhMPrinter()
        {
        }

        /// <summary>
        /// Reads every setting from config. qrGraphicMode is false unless the key exists and is
        /// true. maxChars scales 48 characters per 78 mm of paper and truncates: 80 mm gives 49, 58
        /// mm gives 35.
        /// </summary>
        public ShtrikhMPrinter(ILogger logger, ILogoService logoService, JObject config)
            : base(logger, logoService, config)
        {
            this.logger = logger;
            logger.Log(Class, "Initializing ШТРИХ-М printer");
            portName = Helper.getString(config, "portName");
            baudRate = Helper.getInt(config, "baudRate");
            paperWidthMm = Helper.getInt(config, "paperWidthMm");
            mode = Helper.getString(config, "mode");
            charset = Helper.getString(config, "charset");
            paperFeedLn = Helper.getInt(config, "paperFeedLn");
            cutMode = Helper.getString(config, "cutMode");
            qrGraphicMode = config.ContainsKey("qrGraphicMode") && Helper.getBool(config, "qrGraphicMode");
            maxChars = (int)(48 * paperWidthMm / 78d);
        }

        public override string Class { get => "shtrikh_m"; }

        public override string Title
        {
            get { return "Штрих-М на " + portName; }
        }

        public override int PrintWidth
        {
            get { return BITMAP_WIDTH; }
        }

        public override int PrintHeight
        {
            get { return BITMAP_HEIGHT; }
        }

        public override int LogoWidth
        {
            get { return BITMAP_WIDTH; }
        }

        public override int LogoHeight
        {
            get { return LOGO_HEIGHT; }
        }

        public override int DpiX
        {
            get { return 203; }
        }

        public override int DpiY
        {
            get { return 203; }
        }

        /// <summary>
        /// Returns the width reported by the printer once the model check has set it, and otherwise
        /// the width derived from the paper size.
        /// </summary>
        public override int MaxChars
        {
            get { return printChars > 0 ? printChars : maxChars; }
        }

        public override bool SupportsQROverlay
        {
            get { return false; }
        }

        public override bool IsReady
        {
            get { return true; }
        }

        public override bool CanPrintDefaultLogo
        {
            get { return false; }
        }

        public override BasePrinter Create(ILogger logger, ILogoService logoService, JObject config)
        {
            return new ShtrikhMPrinter(logger, logoService, config);
        }

        /// <summary>
        /// Selects the graphic renderer only when mode equals "graphic" ignoring case; any other
        /// mode gets the text renderer.
        /// </summary>
        public override IPrinterRenderer CreateRenderer()
        {
            if (mode.ToLower().Equals("graphic"))
            {
                return new StandardGraphicRenderer(logger, config);
            }
            else
            {
                return new StandardTextRenderer(logger);
            }
        }

        /// <summary>
        /// Accepts only the two spellings of the Windows-1251 charset and normalizes them. Any
        /// other charset, or a failure inside GetEncoding, is reported as one unsupported-encoding
        /// FiscalCoreException.
        /// </summary>
        public override void Initialize()
        {
            try
            {
                switch (charset.ToLower())
                {
                    case "win-1251":
                    case "windows-1251":
                        charset = "windows-1251";
                        break;

                    default:
                        throw new ArgumentException();
                }

                encoding = Encoding.GetEncoding(charset);

                if (encoding == null)
                {
                    throw new ArgumentNullException();
                }
            }
            catch (Exception)
            {
                throw new FiscalCoreException(FiscalErrorEnum.PRINTER_ERROR, "Неподдерживаемая кодировка " + charset);
            }

            // The port name is checked after the charset, so a bad charset is reported first even
            // when both settings are wrong.
            if (string.IsNullOrEmpty(portName))
            {
                throw new FiscalCoreException(FiscalErrorEnum.PRINTER_ERROR, "Штрих-М принтер не настроен");
            }

            // logTag is assigned here, so log lines and exception tags written before Initialize
            // carry no tag.
            logTag = Title;

            logger.Log(logTag, $"Selected printer at {portName}, baud {baudRate}");
        }

        /// <summary>
        /// Passes true so that a failed handshake at the configured rate may fall back to
        /// auto-detecting the baud rate.
        /// </summary>
        public override void BeginPrint()
        {
            OpenPort(true);
        }

        /// <summary>
        /// Checks that the port exists, opens it with a handshake, then runs the one-time model
        /// query. Errors from the model query other than FiscalCoreException are swallowed so that
        /// printing can go on with the default limits. Any error escaping the outer try closes the
        /// port, gets tagged with logTag if it is a FiscalCoreException, and is rethrown.
        /// </summary>
        private void OpenPort(bool tryResetOnError)
        {
            try
            {
                CheckSerialPort();
                OpenAndResetSerialPort(tryResetOnError);

                // проверим модель (новые модели поддерживают команду 0xC2, старые нет)
                try
                {
                    if (!modelChecked)
                    {
                        // Sent without the password field, with no retry and without closing the
                        // port on error, so that a failure lands in the catch blocks below.
                        byte[] response = WriteCommand(0xFC, new byte[0], false, true, true, false);
                        // The reply array starts with the status byte, so the model name is read
                        // as text from offset 7 to the end, and a reply that short gives an empty
                        // name.
                        string model = response.Length > 7 ? encoding.GetString(response, 7, response.Length - 7) : string.Empty;

                        if (model.StartsWith("ШТРИХ-ФР-Ф-KIR", StringComparison.InvariantCultureIgnoreCase)) // ШТРИХ-ФР-Ф-KIRILL
                        {
                            // ENQ: Запрос параметров станицы и буфера принтера :: (0x26)
                            byte[] bufferStatus = WriteCommand(0x26, new byte[] { 0x01 }, false, false, true, false);
                            // The width in characters is the 16-bit little-endian value at bytes
                            // 1–2 divided by byte 3; for example 576 and 12 give 48. The character
                            // limit is then raised to at least 40.
                            printChars = Helper.bytesToUShortLE(bufferStatus, 1) / bufferStatus[3];
                            maxChars = Math.Max(printChars, 40);
                            maxBufferLines = 55;
                            maxEBufferLines = 55;
                        }

                        modelChecked = true;
                    }
                }
                catch (FiscalCoreException) { throw; }
                catch (Exception ex)
                {
                    // modelChecked stays false on this path, so the query is tried again on the
                    // next open.
                    if (lastInitException == null)
                    {
                        lastInitException = ex;
                        logger.Log(logTag, ex);
                    }
                }
            }
            catch (Exception ex)
            {
                // Only FiscalCoreException gets the tag; other exception types are rethrown
                // unchanged after the port is closed.
                FiscalCoreException ex2 = ex as FiscalCoreException;
                if (ex2 != null) ex2.Tag = logTag;
                ClosePort();
                throw;
            }
        }

        /// <summary>
        /// Uses 8 data bits, no parity and one stop bit, and clears both buffers right after
        /// opening so stale bytes cannot be taken as a reply.
        /// </summary>
        private void OpenAndPreparePort(int baudRate, int timeout)
        {
            port = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One);
            port.WriteTimeout = timeout;
            port.ReadTimeout = timeout;
            port.Open();
            port.DiscardOutBuffer();
            port.DiscardInBuffer();
        }

        /// <summary>
        /// Opens at the configured rate and runs the handshake and a status query, trying a second
        /// time after 200 ms. If both attempts fail and retry is true, it probes other rates, then
        /// calls itself once with retry false, which rethrows on a further failure.
        /// </summary>
        private void OpenAndResetSerialPort(bool retry)
        {
            OpenAndPreparePort(baudRate, BITMAP_HEIGHT);

            try
            {
                // перезагружаем принтер на домашнюю скорость
                try
                {
                    // The value returned by ProcessAckByte is not checked here; only a timeout or
                    // other exception makes a step fail and sends control to the catch.
                    port.Write(new byte[] { CharsEx.ENQ }, 0, 1); Thread.Sleep(100); // проверка готовности устройства к обмену :: (0x05)
                    port.Write(new byte[] { CharsEx.ACK, CharsEx.ENQ }, 0, 2); ProcessAckByte();
                    Thread.Sleep(100);

                    // prompt status - rq unknwn data, looks like part of handshake
                    WriteCommand(0xFC, new byte[0], false, true, false, false);
                }
                catch (Exception)
                {
                    // The second attempt repeats the same steps after a longer pause. Its failure
                    // escapes to the outer catch.
                    Thread.Sleep(200);
                    port.Write(new byte[] { CharsEx.ENQ }, 0, 1); Thread.Sleep(100); // проверка готовности устройства к обмену :: (0x05)
                    port.Write(new byte[] { CharsEx.ACK, CharsEx.ENQ }, 0, 2); ProcessAckByte();
                    Thread.Sleep(100);

                    // prompt status - rq unknwn data, looks like part of handshake
                    WriteCommand(0xFC, new byte[0], false, true, false, false);
                }
            }
            catch
            {
                // TryAndFindPrinter closes the current port first, and the recursive call opens a
                // fresh one, clears its buffers and returns; so the discard below runs only on the
                // direct success path.
                if (retry)
                {
                    TryAndFindPrinter();
                    OpenAndResetSerialPort(false);
                    return;
                }
                else { throw; }
            }

            port.DiscardOutBuffer();
            port.DiscardInBuffer();
        }

        /// <summary>
        /// Requires an exact, case-sensitive match of the configured name among the system port
        /// names, and fails before any open attempt.
        /// </summary>
        private void CheckSerialPort()
        {
            string[] portNames = DeviceHelper.GetPortNames();

            foreach (string p in portNames)
            {
                if (p.Equals(portName))
                {
                    return;
                }
            }

            throw new FiscalCoreException(FiscalErrorEnum.PRINTER_ERROR, "Порт " + portName + " не найден");
        }

        /// <summary>
        /// Probes each rate in detectRates with a short handshake and stops at the first that
        /// answers. If that rate differs from the configured one, it reconnects and asks the
        /// printer to switch to the configured rate. When no rate answers it does nothing, and the
        /// caller's next open attempt fails.
        /// </summary>
        private void TryAndFindPrinter()
        {
            logger.Log(logTag, "Trying to auto-detect speed...");
            ClosePort();
            int foundRate = 0;
            foreach (int rate in detectRates)
            {
                try
                {
                    // The 300 ms timeout keeps a scan over ten silent rates short compared with
                    // the normal 1000 ms.
                    OpenAndPreparePort(rate, 300);
                    port.Write(new byte[] { CharsEx.ENQ }, 0, 1); Thread.Sleep(100); // проверка готовности устройства к обмену :: (0x05)
                    port.Write(new byte[] { CharsEx.ACK, CharsEx.ENQ }, 0, 2); ProcessAckByte();
                    // prompt status - rq unknwn data, looks like part of handshake
                    WriteCommand(0xFC, new byte[0], false, true, false, false);
                    foundRate = rate;
                    break;
                }
                catch (Exception)
                {
                }
                finally
                {
                    // Runs on both success and failure, so each probe leaves the port closed and
                    // the caller reopens it at the chosen rate.
                    ClosePort();
                }
            }

            if (foundRate > 0 && foundRate != baudRate)
            {
                logger.Log(logTag, $"Printer found at {foundRate}, attempt to set baud rate {baudRate}");
                Thread.Sleep(100);
                try
                {
                    // Looks up the configured rate's position in baudRates, which becomes the
                    // index byte of the rate-change data.
                    int newRateIndex = Array.IndexOf(baudRates, baudRate);
                    OpenAndPreparePort(foundRate, BITMAP_HEIGHT);
                    port.Write(new byte[] { CharsEx.ENQ }, 0, 1); Thread.Sleep(100); // проверка готовности устройства к обмену :: (0x05)
                    port.Write(new byte[] { CharsEx.ACK, CharsEx.ENQ }, 0, 2); ProcessAckByte();
                    // set baud rate
                    byte[] data = new byte[3];
                    data[0] = 0; data[1] = (byte)newRateIndex; data[2] = 100;
                    List<byte> cmd = new List<byte>();
                    // Built by hand with the same layout WriteCommand uses with a password: STX,
                    // length 8 (command, four password bytes, three data bytes), then command 20.
                    // The checksum is appended next.
                    cmd.AddRange(new byte[] { CharsEx.STX, (byte)(5 + (data.Length)), 20, 30, 0, 0, 0 });
                    cmd.AddRange(data);
                    cmd.Add(CalcLRC(cmd.ToArray()));
                    port.Write(cmd.ToArray(), 0, cmd.Count);
                    // The reply list holds STX, length, command and status, so resp[3] is the
                    // status byte, and any non-zero value aborts with its hex code.
                    List<byte> resp = ReadCommandResponse(); //checksum
                    if (resp[3] != 0) throw new FiscalCoreException(FiscalErrorEnum.PRINTER_ERROR, $"Не удалось установить скорость {baudRate}, ошибка принтера {Helper.byteToHexString(resp[3])}");
                    // Waits before the port is closed, so the caller's reopen at the new rate does
                    // not come right after the command.
                    Thread.Sleep(500);
                }
                finally
                {
                    ClosePort();
                }

            }
        }

        /// <summary>
        /// Converts each image row into a command payload: a row number followed by 40 bytes of
        /// 1-bit pixels. Extended rows carry a 16-bit number wrapped by maxEBufferLines, and plain
        /// rows an 8-bit number wrapped by maxBufferLines. Row numbers start at 1, so with 1200 the
        /// row at y=1200 is numbered 1 again.
        /// </summary>
        private byte[][] BitmapToLines(BitmapWrapper image, bool extended)
        {
            List<byte[]> lines = new List<byte[]>();

            for (int y = 0; y < image.Height; y++)
            {
                // Each row starts all-white; columns past the image width stay zero, and pixels
                // past 320 are cropped.
                BitArray data = new BitArray(BITMAP_WIDTH);
                // тут не должно выйти ноль, потому что мы не можем печатать картинки шириной меньше макс. ширины принтера
                int w = Math.Min(image.Width, data.Length); // может быть больше, если вдруг ошиблись везде с расчётами

                for (int x = 0; x < w; x++)
                {
                    Pixel px = image.GetPixel(x, y);
                    // Weighted grayscale: a pixel (200, 100, 50) gives 60 + 59 + 5.5 = 124, which
                    // is below 127 and so is printed black.
                    int gs = (int)(px.R * 0.3 + px.G * 0.59 + px.B * 0.11);
                    data.Set(x, (x < image.Width && gs < 127));
                }

                // если в ответе прошивки ошибка 205 "передан неверный номер строки", значит мы забили буфер и его послать нужно в начале,
                // проставив 00 вместо номера строки (для extended) - на данный момент сделано в цикле, нет необходимости.
                byte[] lineData;

                if (extended)
                {
                    // вот этот номер строки считается правильно!
                    ushort ln = (ushort)((y % maxEBufferLines) + 1);
                    byte[] pfx = Helper.ushortToBytesLE(ln);
                    // The extended payload is 2 + 40 = 42 bytes.
                    lineData = new byte[(data.Length / 8) + 2];
                    pfx.CopyTo(lineData, 0);
                    // BitArray.CopyTo packs bits lowest-first, so pixel x lands in bit x % 8 of
                    // byte x / 8 after the prefix.
                    data.CopyTo(lineData, 2);
                }
                else
                {
                    // The plain payload is 1 + 40 = 41 bytes; the byte cast holds because numbers
                    // run only from 1 to maxBufferLines.
                    byte ln = (byte)((y % maxBufferLines) + 1);
                    lineData = new byte[(data.Length / 8) + 1];
                    lineData[0] = ln;
                    data.CopyTo(lineData, 1);
                }

                lines.Add(lineData);
            }

            return lines.ToArray();
        }

        /// <summary>
        /// Loads every row into the graphics buffer and prints the buffer in batches of
        /// maxEBufferLines rows. An empty image sends no command at all.
        /// </summary>
        public override void Print(BitmapWrapper image)
        {
            ClearText();
            byte[][] lines = BitmapToLines(image, true);
            // Each row carries its wrapped row number, so after a batch is printed the next rows
            // overwrite the buffer from row 1.
            for (int i = 0; i < lines.Length; ++i)
            {
                byte[] line = lines[i];
                // загрузка в графический буфер принтера (FCh) - Загрузить строку в графический буфер (0xC0)
                // не можем заполнить только одну строку, заполнить нужно сразу всё :(

                if (i > 0 && i % maxEBufferLines == 0)
                {
                    // Before the first row of a new batch is loaded, the full previous batch is
                    // printed from row 1 for maxEBufferLines rows.
                    byte[] ln = Helper.ushortToBytesLE((ushort)maxEBufferLines);
                    WriteCommand(0xC3, new byte[] { 1, 0, ln[0], ln[1] }, false, false, true, true);
                }

                // Loads one extended row; errors are retried once at most, and the port is closed
                // on error.
                WriteCommand(0xC4, line, false, false, true, true);
            }

            // Prints the last partial batch: with 1200-row batches, 2500 rows give batches at
            // i=1200 and 2400 and then 100 rows here. 2400 rows give one flush at 1200, and rest
            // becomes a full 1200.
            int rest = lines.Length % maxEBufferLines;
            if (rest == 0 && lines.Length > 0) rest = maxEBufferLines;

            if (rest > 0)
            {
                byte[] ln = Helper.ushortToBytesLE((ushort)rest);
                WriteCommand(0xC3, new byte[] { 1, 0, ln[0], ln[1] }, false, false, true, true); // печать графики из буфера :: (0xC3)
            }
        }

        /// <summary>
        /// Sends one text line as flags, font and a fixed-width field of maxChars bytes in the
        /// printer encoding.
        /// </summary>
        public override void PrintLine(int fontSize, string line)
        {
            List<byte> data = new List<byte>();
            byte[] recoded = encoding.GetBytes(line);
            byte[] paddedLine = new byte[maxChars];
            // Shorter lines are zero-padded to maxChars. A line whose encoded bytes exceed
            // maxChars makes BlockCopy throw before anything is sent.
            Buffer.BlockCopy(recoded, 0, paddedLine, 0, recoded.Length); // line of maxChars k1 chars, or n * maxesChars k1.5-2 chars
            byte flags = 2; // byte[0] = pt flag :: Печать без начала заполненной строки - новую строку начинать не надо
            data.Add((byte)flags);
            data.Add((byte)fontSize); // шрифт - скопировать PL или CL
            data.AddRange(paddedLine);
            // With maxChars 48 the data is 50 bytes, so the frame length byte becomes 55.
            WriteCommand(0x2F, data.ToArray(), false, false, true, true);
            // The pause after each line is longer for font sizes above 1.
            if (fontSize > 1) Thread.Sleep(30); else Thread.Sleep(15);
        }

        /// <summary>
        /// Prints a QR code either as a 200-pixel bitmap through Print, or with the printer's own
        /// QR commands, depending on qrGraphicMode.
        /// </summary>
        public override void PrintQR(int align, string qr)
        {

            ClearText();

            if (qrGraphicMode)
            {

                using (BitmapWrapper qrImage = Helper.CreateQrCode(qr, 200, null, 0, null))
                {
                    Print(qrImage);
                }

            }
            else
            {
                List<byte> buffer = new List<byte>();
                byte[] bytes = encoding.GetBytes(qr);
                List<byte> data = bytes.ToList();
                byte index = 0x00;

                // Uploads the encoded text in chunks of up to 64 bytes, each with a 0x00 byte and
                // a chunk index; a 150-byte text goes as 64, 64 and 22 bytes with indexes 0, 1 and
                // 2.
                while (data.Count > 0)
                {
                    buffer.Clear();
                    byte[] part = data.Take(64).ToArray();
                    buffer.Add(0x00); buffer.Add(index); index++;
                    buffer.AddRange(part);
                    data.RemoveRange(0, part.Length);
                    WriteCommand(0xDD, buffer.ToArray(), false, false, true, true); // Запись буфера (0xDD)
                }

                // Only the last byte varies, carrying the caller's alignment; the other bytes are
                // fixed values.
                byte[] S = new byte[] { 0x00, 0x00, 0x08, 0x03, 0x00, 0x00, (byte)align }; // Align - выравнивание QR-кода

                buffer.Clear();
                buffer.Add(0x03);
                // The total byte length, not the chunk count, goes in little-endian order ahead of
                // the parameter block; an empty string sends no chunks and a length of 0.
                buffer.AddRange(Helper.ushortToBytesLE((ushort)bytes.Length));
                buffer.AddRange(S);
                WriteCommand(0xDE, buffer.ToArray(), false, false, true, true); // Печать штрихкода (0xDE)
            }
        }

        /// <summary>
        /// Draws the barcode as a 200-pixel bitmap when qrGraphicMode is set, and otherwise sends
        /// the text with a fixed header in one command.
        /// </summary>
        public override void PrintBarcode(int align, string data)
        {

            ClearText();

            if (qrGraphicMode)
            {

                using (BitmapWrapper qrImage = Helper.CreateBarCode(data, 200))
                {
                    Print(qrImage);
                }

            }
            else
            {
                List<byte> buffer = new List<byte>();
                buffer.Add(0x96); // тип штрихкода - 150 -> CODE128
                buffer.Add(0x02);
                buffer.Add(0x00); // 00 - идти до буфера
                buffer.Add(0x00); // 00 - 1 страница (не важно, работает или нет)
                buffer.Add(0x08); // высота штрихкода - 8 точек?/7.7 ячеек (не важно, работает или нет)
                // The text is encoded as-is in the printer encoding after the five header bytes,
                // so long data counts against the one-byte frame length.
                buffer.AddRange(encoding.GetBytes(data));
                WriteCommand(0xCB, buffer.ToArray(), false, false, true, true); // Печать штрихкода (0xCB)
            }
        }

        /// <summary>
        /// Stores a logo in the printer as plain rows with one-byte numbers. It opens and closes
        /// its own port, so it is meant to run outside BeginPrint/EndPrint. A null logo does
        /// nothing.
        /// </summary>
        public override void UploadLogo(BitmapWrapper logo)
        {
            if (logo != null)
            {
                // Rows beyond maxBufferLines wrap to number 1 again, so only that many rows are
                // kept.
                byte[][] lines = BitmapToLines(logo, false);

                try
                {
                    OpenPort(true);

                    for (int i = 0; i < lines.Length; ++i)
                    {
                        byte[] line = lines[i];
                        // загрузка в графический буфер принтера (FBh) - Запись логотипа (0xC0)
                        // не можем заполнить только одну строку, заполнить нужно сразу всё :(
                        WriteCommand(0xC0, line, false, false, true, true);
                    }
                }
                finally
                {
                    ClosePort();
                }
            }
        }

        /// <summary>
        /// Prints the stored logo and reports success instead of throwing. A null logo, or any
        /// exception from the command, gives false.
        /// </summary>
        public override bool PrintLogo(BitmapWrapper logo)
        {
            if (logo != null)
            {
                // The height is the logo height plus one, capped at maxBufferLines: a 150-row logo
                // gives 151, a 250-row logo gives 200, or 55 for the matched model prefix.
                byte height = (byte)Math.Min(logo.Height + 1, maxBufferLines);
                try
                {
                    // ignoreResponse is true, so a non-zero printer status does not throw here;
                    // only I/O failures lead to false.
                    WriteCommand(0xC1, new byte[] { 0x00, height }, true, false, true, true);
                    return true;
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Blocks for one byte until the read timeout. Only NAK gives false; ACK and any other byte
        /// give true.
        /// </summary>
        private bool ProcessAckByte() // Обработка квитанций
        {
            int ack = port.ReadByte();
            if (ack == CharsEx.NAK) return false;
            return true;
        }

        /// <summary>
        /// XORs every byte except the leading STX; for STX, 1, 0xFC the result is 1 ^ 0xFC = 0xFD.
        /// </summary>
        private byte CalcLRC(byte[] data)
        {
            byte lrc = 0;
            for (int i = 1; i < data.Length; i++)
            {
                lrc = (byte)(lrc ^ data[i]);
            }
            return lrc;
        }

        /// <summary>
        /// Sends one framed command and returns the reply from the status byte onward, or an empty
        /// array when the reply is too short, ignored or answered by a continue command. A port
        /// closed by an earlier error is reopened first without auto-detection. Errors that are not
        /// FiscalCoreException are logged and retried once after 50 ms; printer status errors are
        /// never retried.
        /// </summary>
        private byte[] WriteCommand(byte cmd, byte[] data, bool ignoreResponse = false, bool skipPassword = false, bool retryOnError = true, bool closePortOnError = true)
        {
            if (port == null)
            {
                OpenPort(false);
            }

            try
            {
                byte[] command;

                // Without the password the length byte counts only the command and the data; with
                // it, the four password bytes are counted too, so the whole body must fit the
                // one-byte length.
                if (skipPassword)
                {
                    command = new byte[] { CharsEx.STX, (byte)(1 + data.Length), cmd };
                }
                else
                {
                    // stx, data length without len and lrc bytes, cmd, sysPwd 4 bytes
                    command = new byte[] { CharsEx.STX, (byte)(5 + data.Length), cmd, 30, 0, 0, 0 }; // <STX><LEN><CMD><NN[<MM1>..<MMK>]>
                }

                List<byte> lbcommand = new List<byte>();
                lbcommand.AddRange(command);
                lbcommand.AddRange(data);
                // The checksum covers the length, command, password and data bytes, since CalcLRC
                // skips index 0.
                lbcommand.Add(CalcLRC(lbcommand.ToArray()));
                port.Write(lbcommand.ToArray(), 0, lbcommand.Count); // send command
                List<byte> resp = ReadCommandResponse();

                byte[] rData = new byte[0];

                // A reply of STX, length and command with no status byte is taken as success with
                // no data.
                if (resp.Count > 3)
                {
                    if (!ignoreResponse)
                    {
                        // Status 0x58, listed in the message table as waiting for a continue-print
                        // command, is answered by sending 0xB0 with its reply ignored. This call
                        // then returns an empty array.
                        if (resp[3] == 0x58)
                        {
                            WriteCommand(0xB0, new byte[0], true, false, true, true);
                        }
                        else
                        {
                            // rData[0] is the status byte and the payload follows, which is why
                            // the model and buffer parsing in OpenPort start their offsets from 1.
                            rData = new byte[resp.Count - 3];
                            Buffer.BlockCopy(resp.ToArray(), 3, rData, 0, rData.Length);

                            if (rData[0] != 0)
                            {
                                logger.Log(logTag, "Response " + Helper.byteArrayToHexString(resp.ToArray(), true) + " for command " + Helper.byteArrayToHexString(command, true));

                                // The extra argument is 1 only for status 0x37, which the table
                                // lists as a command not supported by this device.
                                throw new FiscalCoreException(FiscalErrorEnum.PRINTER_ERROR, GetErrorMessage(rData, cmd), rData[0] == 0x37 ? 1 : 0, 0);
                            }
                        }
                    }
                }

                return rData;
            }
            catch (Exception ex)
            {
                // When the port is closed here, the retry below reopens it through the null check
                // at the top.
                if (closePortOnError)
                    ClosePort();
                if (retryOnError)
                {
                    // Printer status errors are rethrown without a retry, so a command the printer
                    // rejected is never sent twice.
                    if (ex is FiscalCoreException)
                    {
                        throw;
                    }

                    logger.Log(logTag, ex);
                    Thread.Sleep(50);
                    // Passes retryOnError false, so the second failure is rethrown; the port state
                    // from the first failure decides whether it reconnects.
                    return WriteCommand(cmd, data, ignoreResponse, skipPassword, false, closePortOnError); //once
                }
                else { throw; }
            }
        }

        /// <summary>
        /// Reads the acknowledgement byte, skips bytes until STX, then collects STX, the length
        /// byte and that many bytes. It acknowledges the reply with ACK and ENQ. A read timeout
        /// throws from ReadByte and skips the acknowledgement.
        /// </summary>
        private List<byte> ReadCommandResponse()
        {
            if (!ProcessAckByte())
            {
                //response error
            }

            int b;
            bool start = false;
            List<byte> resp = new List<byte>();

            while (true)
            {
                // The completion check comes after this read, so the byte read once the frame is
                // complete is the checksum, and it is consumed but not stored.
                b = port.ReadByte();

                if (b < 0) break;

                // resp[1] is the length byte, so a frame is complete when the list holds it plus
                // the two leading bytes: length 3 means five stored bytes.
                if (resp.Count >= 2 && resp.Count == resp[1] + 2)
                {
                    break;
                }

                // Once started, a later STX byte inside the data is stored like any other byte.
                if (b == CharsEx.STX) start = true;

                if (start) resp.Add((byte)b);
            }

            // The next command is sent only after this acknowledgement, which keeps request and
            // reply in step.
            port.Write(new byte[] { CharsEx.ACK, CharsEx.ENQ }, 0, 2);

            return resp;
        }

        /// <summary>
        /// Maps the status byte in rData[0] to a Russian message.
        /// </summary>
        private string GetErrorMessage(byte[] rData, byte cmd)
        {
            switch (rData[0])
            {
                case 0x01: return "Неизвестная команда, неверный формат посылки или неизвестные параметры";
                case 0x02: return "Неверное состояние ФН";
                case 0x03: return "Ошибка 0x03";
                case 0x04: return "Ошибка 0x04";
                case 0x05: return "Закончен срок эксплуатации ФН";
                case 0x06: return "Архив ФН переполнен";
                case 0x07: return "Неверные дата и/или время";
                case 0x08: return "Нет запрошенных данных ";
                case 0x09: return "Некорректное значение параметров команды";
                case 0x10: return "Превышение размеров TLV данных";
                case 0x11: return "Нет транспортного соединения";
                case 0x12: return "Исчерпан ресурс КС (криптографического сопроцессора)";
                case 0x14: return "Исчерпан ресурс хранения";
                case 0x15: return "Исчерпан ресурс ожидания передачи";
                case 0x16: return "Продолжительность смены более 24 часов";
                case 0x17: return "Неверная разница во времени между 2 операциями";
                case 0x20: return "Сообщение от ОФД не может быть принято";
                case 0x26: return "Вносимая клиентом сумма меньше суммы чека";
                case 0x2B: return "Невозможно отменить предыдущую команду";
                case 0x2C: return "Обнулённая касса (повторное гашение невозможно)";
                case 0x2D: return "Сумма чека по секции меньше суммы сторно";
                case 0x2E: return "В ККМ нет денег для выплаты";
                case 0x30: return "ККМ заблокирован, ждет ввода пароля налогового инспектора";
                case 0x32: return "Требуется выполнение общего гашения";
                case 0x33: return "Некорректные параметры в команде";
                case 0x34: return "Нет данных";
                case 0x35: return "Некорректный параметр при данных настройках";
                case 0x36: return "Некорректные параметры в команде для данной реализации ККМ";
                case 0x37: return "Команда не поддерживается в данной реализации ККМ";
                case 0x38: return "Ошибка в ПЗУ";
                case 0x39: return "Внутренняя ошибка ПО ККМ";
                case 0x3A: return "Переполнение накопления по надбавкам в смене";
                case 0x3B: return "Переполнение накопления в смене";
                case 0x3C: return "Смена открыта – операция невозможна";
                case 0x3D: return "Смена не открыта – операция невозможна";
                case 0x3E: return "Переполнение накопления по секциям в смене";
                case 0x3F: return "Переполнение накопления по скидкам в смене";
                case 0x40: return "Переполнение диапазона скидок";
                case 0x41: return "Переполнение диапазона оплаты наличными";
                case 0x42: return "Переполнение диапазона оплаты типом 2";
                case 0x43: return "Переполнение диапазона оплаты типом 3";
                case 0x44: return "Переполнение диапазона оплаты типом 4";
                case 0x45: return "Cумма всех типов оплаты меньше итога чека";
                case 0x46: return "Не хватает наличности в кассе";
                case 0x47: return "Переполнение накопления по налогам в смене";
                case 0x48: return "Переполнение итога чека";
                case 0x49: return "Операция невозможна в открытом чеке данного типа";
                case 0x4A: return "Открыт чек – операция невозможна";
                case 0x4B: return "Буфер чека переполнен";
                case 0x4C: return "Переполнение накопления по обороту налогов в смене";
                case 0x4D: return "Вносимая безналичной оплатой сумма больше суммы чека";
                case 0x4E: return "Смена превысила 24 часа";
                case 0x4F: return "Неверный пароль";
                case 0x50: return "Идет печать результатов выполнения предыдущей команды";
                case 0x51: return "Переполнение накоплений наличными в смене";
                case 0x52: return "Переполнение накоплений по типу оплаты 2 в смене";
                case 0x53: return "Переполнение накоплений по типу оплаты 3 в смене";
                case 0x54: return "Переполнение накоплений по типу оплаты 4 в смене";
                case 0x55: return "Чек закрыт – операция невозможна";
                case 0x56: return "Нет документа для повтора";
                case 0x58: return "Ожидание команды продолжения печати";
                case 0x59: return "Документ открыт другим кассиром";
                case 0x5A: return "Скидка превышает накопления в чеке";
                case 0x5B: return "Переполнение диапазона надбавок";
                case 0x5C: return "Понижено напряжение 24В";
                case 0x5D: return "Таблица не определена";
                case 0x5E: return "Неверная операция";
                case 0x5F: return "Отрицательный итог чека";
                case 0x60: return "Переполнение при умножении";
                case 0x61: return "Переполнение диапазона цены";
                case 0x62: return "Переполнение диапазона количества";
                case 0x63: return "Переполнение диапазона отдела";
                case 0x65: return "Не хватает денег в секции";
                case 0x66: return "Переполнение денег в секции";
                case 0x68: return "Не хватает денег по обороту налогов";
                case 0x69: return "Переполнение денег по обороту налогов";
                case 0x6A: return "Ошибка питания в момент ответа по I2C";
                case 0x6B: return "Нет чековой ленты";
                case 0x6C: return "Нет операционного журнала";
                case 0x6D: return "Не хватает денег по налогу";
                case 0x6E: return "Переполнение денег по налогу";
                case 0x6F: return "Переполнение по выплате в смене";
                case 0x71: return "Ошибка отрезчика";
                case 0x72: return "Команда не поддерживается в данном подрежиме";
                case 0x73: return "Команда не поддерживается в данном режиме";
                case 0x74: return "Ошибка ОЗУ";
                case 0x75: return "Ошибка питания";
                case 0x76: return "Ошибка принтера: нет импульсов с тахогенератора";
                case 0x77: return "Ошибка принтера: нет сигнала с датчиков";
                case 0x78: return "Замена ПО";
                case 0x7A: return "Поле не редактируется";
                case 0x7B: return "Ошибка оборудования";
                case 0x7C: return "Не совпадает дата";
                case 0x7D: return "Неверный формат даты";
                case 0x7E: return "Неверное значение в поле длины";
                case 0x7F: return "Переполнение диапазона итога чека";
                case 0x84: return "Переполнение наличности";
                case 0x85: return "Переполнение по приходу в смене";
                case 0x86: return "Переполнение по расходу в смене";
                case 0x87: return "Переполнение по возвратам прихода в смене";
                case 0x88: return "Переполнение по возвратам расхода в смене";
                case 0x89: return "Переполнение по внесению в смене";
                case 0x8A: return "Переполнение по надбавкам в чеке";
                case 0x8B: return "Переполнение по скидкам в чеке";
                case 0x8C: return "Отрицательный итог надбавки в чеке";
                case 0x8D: return "Отрицательный итог скидки в чеке";
                case 0x8E: return "Нулевой итог чека";
                case 0x8F: return "Касса не зарегистрирована";
                case 0x90: return "Поле превышает размер, установленный в настройках";
                case 0x91: return "Выход за границу поля печати при данных настройках шрифта";
                case 0x92: return "Наложение полей";
                case 0x93: return "Восстановление ОЗУ прошло успешно";
                case 0x94: return "Исчерпан лимит операций в чеке";
                case 0x96: return "Выполните отчет о закрытии смены";
                case 0x9B: return "Некорректное действие";
                case 0x9C: return "Товар не найден по коду в базе товаров";
                case 0x9D: return "Неверные данные в записе о товаре в базе товаров";
                case 0x9E: return "Неверный размер файла базы или регистров товаров";
                case 0xC0: return "Контроль даты и времени (подтвердите дату и время)";
                case 0xC2: return "Превышение напряжения в блоке питания";
                case 0xC4: return "Несовпадение номеров смен";
                case 0xC5: return "Буфер подкладного документа пуст";
                case 0xC6: return "Подкладной документ отсутствует";
                case 0xC7: return "Поле не редактируется в данном режиме";
                case 0xC8: return "Нет связи с принтером или отсутствуют импульсы от таходатчика";
                case 0xC9: return "Перегрев печатающей головки";
                case 0xCA: return "Температура вне условий эксплуатации";
                case 0xCB: return "Неверный подытог чека";
                case 0xCE: return "Лимит минимального свободного объема ОЗУ или ПЗУ на ККМ исчерпан";
                case 0xCF: return "Неверная дата (Часы сброшены? Установите дату!)";
                case 0xD0: return "Отчет операционного журнала не распечатан!";
                case 0xD1: return "Нет данных в буфере";
                case 0xD5: return "Критическая ошибка при загрузке ERRxx";
                case 0xE0: return "Ошибка связи с купюроприемником";
                case 0xE1: return "Купюроприемник занят";
                case 0xE2: return "Итог чека не соответствует итогу купюроприемника";
                case 0xE3: return "Ошибка купюроприемника";
                case 0xE4: return "Итог купюроприемника не нулевой";
                // Unknown codes are reported with both the status byte and the command byte in
                // hex.
                default: return "Ошибка принтера " + Helper.byteToHexString(rData[0]) + " для команды " + Helper.byteArrayToHexString(new byte[] { cmd }, true);
            }
        }

        /// <summary>
        /// Finishes a print job: optional smooth feed, a cut chosen by cutMode, then closing the
        /// port. The port is also closed when a feed or cut command fails, because each passes
        /// closePortOnError.
        /// </summary>
        public override void EndPrint(bool error)
        {
            ClearText();
            // The feed count is cast to a byte, so it is meant to stay within 1–255 lines.
            if (paperFeedLn > 0)
                WriteCommand(0x29, new byte[] { 0x02, (byte)paperFeedLn }, false, false, true, true); // Протяжка бумаги, 0x02 - плавно
            // "half" sends 1 and "full" sends 0; any other mode leaves the paper uncut.
            switch (cutMode.ToLower())
            {
                case "half":
                    WriteCommand(0x25, new byte[] { 1 }, false, false, true, true); // Отрезка бумаги
                    break;

                case "full":
                    WriteCommand(0x25, new byte[] { 0 }, false, false, true, true); // Отрезка бумаги
                    break;
            }
            ClosePort();
        }

        /// <summary>
        /// Errors from Dispose are ignored so that closing always succeeds, and nulling the field
        /// makes the next WriteCommand reopen the port.
        /// </summary>
        private void ClosePort()
        {
            try
            {
                port?.Dispose();
            }
            catch { }
            port = null;
        }

        /// <summary>
        /// Lists every serial port name the system reports, whether or not a printer is attached.
        /// </summary>
        public override PrinterInfoDTO GetPrintersInfo()
        {
            JArray arr = new JArray();
            string[] names = DeviceHelper.GetPortNames();
            foreach (string name in names) // "COM5" or "/dev/ttyS0"
            {
                arr.Add(new JObject() { ["name"] = name });
            }
            return new PrinterInfoDTO(this, new JObject() { ["ports"] = arr });
        }

        /// <summary>
        /// Opens the port, sends the drawer command and closes it again; any failure is swallowed
        /// after closing, so callers get no signal that the drawer did not open.
        /// </summary>
        public void OpenCashDrawer()
        {
            try
            {
                OpenPort(true);
                WriteCommand(0x28, new byte[] { 0 }, false, false, true, true); // Открыть денежный ящик
                ClosePort();
            }
            catch (Exception)
            {
                ClosePort();
            }
        }

        /// <summary>
        /// Only the serial port is released here.
        /// </summary>
        public override void Dispose()
        {
            ClosePort();
        }
    }
}
