/*
 * Drives a generic ESC/POS receipt printer over TCP, over a serial port, or through a USB device
 * path opened as a file. The constructor reads the connection settings and works out the line
 * width and pixel width from the paper width. Initialize picks the transport. Each BeginPrint
 * connects and checks the printer's offline status. Output is built with the EPSON command emitter
 * and written to whichever of the stream or the serial port is in use. EndPrint feeds or cuts the
 * paper and disconnects, so the connection exists only for the length of a job. The cash drawer
 * reuses the same connect and disconnect steps.
 */
using System;
using System.IO;
using System.Text;
using Commons.Utils;
using Commons.Utils.Graphics;
using ESCPOS_NET;
using ESCPOS_NET.Emitters;
using ESCPOS_NET.Utilities;
using FiscalCore.Core.Commons;
using FiscalCore.Core.DTO;
using Newtonsoft.Json.Linq;
using System.IO.Ports;
using System.Net.Sockets;

namespace FiscalCore.Core.Printer.Hardware.EscPos
{
    public class EscPosPrinter : BaseTextPrinter, ICashDrawerPrinter
    {
        private const int BITMAP_HEIGHT = 1000;
        private readonly ILogger logger;
        private readonly string portName;
        private readonly int baudRate;
        private readonly string tcpHost;
        private readonly int tcpPort;
        private readonly double paperWidthMm;
        private readonly int printWidth;
        private readonly string mode;
        private readonly int paperFeedLn;
        private readonly string cutMode;
        private readonly string connectionMode;
        private readonly string charset;
        private readonly int maxChars;
        /// <summary>
        /// stream serves both the TCP and the USB-file transports. When it is null, the serial port
        /// is used instead.
        /// </summary>
        private Encoding encoding;
        private SerialPort port;
        private TcpClient tcpClient;
        private Stream stream;
        private EPSON escPos;
        private string logTag;
        /// <summary>
        /// Set by Initialize when a TCP host is configured. It makes BeginPrint create a new
        /// TcpClient for every job.
        /// </summary>
        private bool hasTcpClient;
        private readonly string title = "ESC/POS принтер";

        public EscPosPrinter()
        {
        }

        public EscPosPrinter(ILogger logger, ILogoService logoService, JObject config) : base(logger, logoService, config)
        {
            this.logger = logger;
            logger.Log(Class, "Initializing esc/pos printer");
            connectionMode = Helper.getString(config, "connectionMode");
            // Only "serial" and "tcp" are recognised. Any other value leaves both port name and
            // host empty, so Initialize later throws.
            switch (connectionMode)
            {
                case "serial":
                    portName = Helper.getString(config, "serialPortName");
                    baudRate = Helper.getInt(config, "serialBaudRate");
                    title = $"ESC/POS принтер на {portName}";
                    break;
                case "tcp":
                    tcpHost = Helper.getString(config, "tcpHost");
                    tcpPort = Helper.getInt(config, "tcpPort");
                    title = $"ESC/POS принтер на {tcpHost}:{tcpPort}";
                    break;
            }
            paperWidthMm = Helper.getInt(config,"paperWidthMm");
            mode = Helper.getString(config, "mode");
            charset = Helper.getString(config, "charset");
            paperFeedLn = Helper.getInt(config, "paperFeedLn");
            cutMode = Helper.getString(config, "cutMode");

            // The line width scales 48 characters per 78 mm. For 80 mm paper that is 48*80/78 =
            // 49.2, which becomes 49; 58 mm gives 35.
            maxChars = (int)(48 * paperWidthMm / 78);
            // 3 mm is taken off the paper width, the rest is converted to 203 dpi dots with 200 as
            // the divisor, and the result is floored and multiplied by 7.5. For 80 mm: 203*77/200
            // = 78.155, floored to 78, then 585 pixels. For 58 mm: 55 × 7.5 = 412.5, which becomes
            // 412.
            printWidth = (int)(7.5 * Math.Floor(203 * (paperWidthMm - 3) / 200));
        }

        public override string Class => "esc_pos";
        public override string Title => title;
        public override int PrintWidth => printWidth;
        public override int PrintHeight => BITMAP_HEIGHT;
        public override int DpiX => 203;
        public override int DpiY => 203;
        public override int MaxChars => maxChars;
        public override bool SupportsQROverlay => false;
        public override bool IsReady => true;
        public override bool CanPrintDefaultLogo => false;

        public override BasePrinter Create(ILogger logger, ILogoService logoService, JObject config)
        {
            return new EscPosPrinter(logger, logoService, config);
        }

        /// <summary>
        /// Fails unless a serial port name or a TCP host was configured.
        /// </summary>
        public override void Initialize()
        {
            encoding = Helper.GetEncoding(charset);
            if (string.IsNullOrEmpty(portName) && string.IsNullOrEmpty(tcpHost))
            {
                throw new FiscalCoreException(FiscalErrorEnum.GENERAL_ERROR, "ESC/POS принтер не настроен");
            }
            logTag = Title;
            // A port name containing "USB" (any case) creates no SerialPort. BeginPrint then opens
            // that name as a file stream instead.
            if (!string.IsNullOrEmpty(portName) && portName.Contains("USB", StringComparison.InvariantCultureIgnoreCase))
            {
                logger.Log(logTag, $"Selected printer at {portName}");
            }
            else if (!string.IsNullOrEmpty(tcpHost))
            {
                logger.Log(logTag, $"Selected printer at {tcpHost}:{tcpPort}");
                hasTcpClient = true;
            }
            else
            {
                logger.Log(logTag, $"Selected printer at {portName}, baud {baudRate}");
                // A real serial port is 8N1 with a 200 ms read timeout, so a status read from a
                // silent printer fails quickly.
                port = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One)
                {
                    ReadTimeout = 200
                };
            }
            escPos = new EPSON()
            {
                Encoding = encoding,
            };
        }

        public override IPrinterRenderer CreateRenderer()
        {
            return mode.ToLower().Equals("graphic")
                ? new StandardGraphicRenderer(logger, config)
                : new StandardTextRenderer(logger);
        }

        /// <summary>
        /// Clears any bytes already waiting (discarding serial input, or reading what TCP has
        /// available) so that the next byte read is the reply to the offline-status request. No
        /// reply, a read error or end of stream leaves res at -1 and raises the "not responding"
        /// error. Bits 2, 5 and 6 each raise their own error.
        /// </summary>
        private void CheckErrorState()
        {
            port?.DiscardInBuffer();
            if (tcpClient != null && tcpClient.Available > 0)
            {
                stream?.Read(new byte[tcpClient.Available], 0, tcpClient.Available);
            }
            WritePrinter(escPos.RequestOfflineStatus());
            int res = -1;
            try
            {
                // The stream is read when there is one (TCP or USB file). Otherwise the serial
                // port is read.
                res = stream?.ReadByte() ?? port.ReadByte();
            }
            catch
            {
                //ignore
            }
            if (res >= 0)
            {
                var offlineFlags = (byte)res;
                if (offlineFlags.IsBitSet(2))
                {
                    throw new FiscalCoreException(FiscalErrorEnum.GENERAL_ERROR, "Открыта крышка принтера");
                }
                if (offlineFlags.IsBitSet(5))
                {
                    throw new FiscalCoreException(FiscalErrorEnum.GENERAL_ERROR, "Закончилась бумага");
                }
                if (offlineFlags.IsBitSet(6))
                {
                    throw new FiscalCoreException(FiscalErrorEnum.GENERAL_ERROR, "Ошибка принтера");
                }
            }
            else
            {
                throw new FiscalCoreException(FiscalErrorEnum.GENERAL_ERROR, "Принтер не отвечает");
            }
        }
        private void WritePrinter(byte[] data)
        {
            if (stream != null)
            {
                stream.Write(data, 0, data.Length);
            }
            else
            {
                port.Write(data, 0, data.Length);
            }
        }

        /// <summary>
        /// Connects for one job. A new TcpClient with 5 s timeouts is created for TCP, the device
        /// path is opened as a file for USB, or the serial port is opened. The printer is then
        /// reset and its status checked. On any failure everything opened is released and the
        /// fields are nulled, so a later write cannot reach a half-open connection.
        /// </summary>
        public override void BeginPrint()
        {
            try
            {
                if (hasTcpClient)
                {
                    tcpClient = new TcpClient
                    {
                        SendTimeout = 5000,
                        ReceiveTimeout = 5000
                    };
                    if (!tcpClient.Connected)
                    {
                        tcpClient.Connect(tcpHost, tcpPort);
                    }
                    stream = tcpClient.GetStream();
                }
                else
                {
                    if (port is null)
                    {
                        stream = File.Open(portName, FileMode.Open);
                    }
                    else
                    {
                        port.Open();
                    }
                }
                WritePrinter(escPos.Initialize());
                CheckErrorState();
            }
            catch
            {
                port?.Close();
                stream?.Dispose();
                tcpClient?.Dispose();
                tcpClient = null;
                stream = null;
                throw;
            }
        }

        public override void Print(BitmapWrapper image)
        {
            // Status is checked both before and after sending the image, so a cover or paper
            // problem that appears during a large bitmap is reported.
            CheckErrorState();
            using (MemoryStream ms = new MemoryStream())
            {
                // The bitmap is encoded as PNG into memory and rewound, because the emitter reads
                // the image from the stream's start.
                image.Save(ms, ImageFormat.PNG);
                ms.Seek(0, SeekOrigin.Begin);
                WritePrinter(escPos.PrintImage(ms, true, true));
            }
            CheckErrorState();
        }

        public override void PrintLine(int fontSize, string line)
        {
            // Every line is left-aligned. Any size of 2 or more prints double height and double
            // width, and smaller sizes print normally.
            WritePrinter(ByteSplicer.Combine(escPos.LeftAlign(), escPos.SetStyles(fontSize < 2 ? PrintStyle.None : PrintStyle.DoubleHeight | PrintStyle.DoubleWidth), escPos.PrintLine(line)));
        }

        public override void PrintQR(int align, string qr)
        {
            // Alignments outside 0–2 fall back to left.
            var alignData = align switch
            {
                0 => escPos.LeftAlign(),
                1 => escPos.CenterAlign(),
                2 => escPos.RightAlign(),
                _ => escPos.LeftAlign(),
            };
            // Prints a large model-2 QR with the 7% correction level. This printer never defers QR
            // codes, because SupportsQROverlay is false.
            WritePrinter(ByteSplicer.Combine(alignData, escPos.PrintQRCode(qr, TwoDimensionCodeType.QRCODE_MODEL2, Size2DCode.LARGE, CorrectionLevel2DCode.PERCENT_7)));
        }

        public override void PrintBarcode(int align, string data)
        {
            var alignData = align switch
            {
                0 => escPos.LeftAlign(),
                1 => escPos.CenterAlign(),
                2 => escPos.RightAlign(),
                _ => escPos.LeftAlign(),
            };
            // Barcodes are always CODE128 using code set B.
            WritePrinter(ByteSplicer.Combine(alignData, escPos.PrintBarcode(BarcodeType.CODE128, data, BarcodeCode.CODE_B)));
        }

        public override void EndPrint(bool error)
        {
            try
            {
                ClearText();
                CheckErrorState();
                // "none" only feeds paperFeedLn lines, while "half" and "full" cut after feeding.
                // Any other value, in any case, sends no feed or cut.
                switch (cutMode.ToLower())
                {
                    case "none":
                        WritePrinter(escPos.FeedLines(paperFeedLn));
                        break;
                    case "half":
                        WritePrinter(escPos.PartialCutAfterFeed(paperFeedLn));
                        break;
                    case "full":
                        WritePrinter(escPos.FullCutAfterFeed(paperFeedLn));
                        break;
                }
                System.Threading.Thread.Sleep(250);
            }
            finally
            {
                // Disconnect runs even when the status check throws, so a failed job does not keep
                // the port or socket open.
                Disconnect();
            }
        }

        /// <summary>
        /// Releases the stream, serial port and socket, and swallows any error. Only stream is
        /// nulled, which sends later writes to the serial port path.
        /// </summary>
        private void Disconnect()
        {
            try
            {
                stream?.Dispose();
                port?.Close();
                tcpClient?.Close();
                stream = null;
            }
            catch
            {
                //ignore
            }
        }

        public override PrinterInfoDTO GetPrintersInfo()
        {
            JArray serialPorts = new JArray();
            string[] ports = DeviceHelper.GetPortNames();
            foreach (string name in ports)
            {
                serialPorts.Add(new JObject
                {
                    ["name"] = name,
                });
            }
            // A fixed Linux USB line-printer device node is offered alongside the serial ports
            // when it exists.
            string usbDevice = "/dev/usb/lp0";
            if (File.Exists(usbDevice))
            {
                serialPorts.Add(new JObject
                {
                    ["name"] = usbDevice,
                });
            }
            return new PrinterInfoDTO(this, new JObject
            {
                ["serialPorts"] = serialPorts,
            });
        }

        /// <summary>
        /// Uses BeginPrint, so opening the drawer also connects, resets the printer and checks its
        /// status. The drawer pulse goes to pin 2, and the connection is always closed afterwards,
        /// including on error.
        /// </summary>
        public void OpenCashDrawer()
        {
            try
            {
                BeginPrint();
                WritePrinter(escPos.CashDrawerOpenPin2());
                Disconnect();
            }
            catch
            {
                Disconnect();
                throw;
            }
        }

        public override void Dispose()
        {
            port?.Dispose();
            stream?.Dispose();
            tcpClient?.Dispose();
            port = null;
            stream = null;
        }
    }
}
