/*
 * Exchanges JSON requests and replies over USB bulk endpoints with an Android device switched into
 * accessory mode. ExecuteUsbRequest opens the connection lazily through Open, which picks the
 * configured device and switches it with SetupAccessory. Open then waits for a device with an
 * accessory product ID and binds its first bulk in and out endpoints. Each request is framed with
 * a header, length and CRC, written in chunks, and read back until a full frame parses. initLock
 * guards the activity flag and timestamp shared with a timer that calls ReleaseAccessory after
 * five idle minutes. Errors close the endpoints, so the next call reopens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LibUsbDotNet;
using LibUsbDotNet.Main;
using LibUsbDotNet.WinUsb;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Commons.Utils {
    public class UsbAndroidDevice : IDisposable {
        /// <summary>
        /// Together with ACCESSORY_PIDS, this tells a device already in accessory mode apart from
        /// one that still needs SetupAccessory.
        /// </summary>
        private const int ACCESSORY_VID = 0x18d1;
        private static readonly int[] ACCESSORY_PIDS = {0x2d00, 0x2d01, 0x2d04, 0x2d05};
        private readonly ILogger logger;

        private readonly string usbDeviceId;
        private readonly string name;
        private readonly string fiscalCore;
        /// <summary>
        /// Created by the first Open and never replaced; it fires into OnReleaseCheck every 60
        /// seconds.
        /// </summary>
        private Timer checkTimer;

        private UsbEndpointReader usbReader;
        private UsbEndpointWriter usbWriter;
        private WinUsbDevice usbDevice;

        /// <summary>
        /// Set under initLock at open and at the start and end of every request; OnReleaseCheck
        /// compares it against a five-minute window.
        /// </summary>
        private DateTime lastActivityTime;
        /// <summary>
        /// Last failure text, read by ExecuteUsbRequestAsync to build its exception.
        /// </summary>
        private string errorMessage;
        /// <summary>
        /// True while a request runs, so the idle check never releases the device mid-transfer.
        /// </summary>
        private bool isActive;
        /// <summary>
        /// Set by Dispose so that a later Open gives up before touching the hardware.
        /// </summary>
        private bool isDisposed;

        /// <summary>
        /// Lists USB devices keyed by full name, skipping devices already in accessory mode unless
        /// filter is false. A repeated name gets a suffix: two devices named "X" yield the keys "X"
        /// and "X:1", the form GetUsbItem parses back.
        /// </summary>
        public static IDictionary<string, string> GetUsbDevices(bool filter = true) {
            var devices = !filter
                ? (IEnumerable<UsbRegistry>)UsbDevice.AllDevices
                : UsbDevice.AllDevices.Where(t => t.Vid != ACCESSORY_VID || !ACCESSORY_PIDS.Contains(t.Pid));

            var result = new Dictionary<string, string>();
            foreach (var item in devices) {
                var id = item.FullName;
                if (result.ContainsKey(id))
                    id = id + ":" + result.Count(t => t.Key.Equals(id));

                result[id] = item.Name;
            }

            return result;
        }

        public UsbAndroidDevice(ILogger logger, string usbDeviceId, string name, string fiscalCore) {
            this.logger = logger;
            this.usbDeviceId = usbDeviceId;
            this.name = name;
            this.fiscalCore = fiscalCore;
        }

        public string Name => name;

        public string ErrorMessage => errorMessage;

        private readonly object initLock = new();

        /// <summary>
        /// Resolves usbDeviceId, a key from GetUsbDevices. "X:1" picks the second device whose full
        /// name is "X", and a bare "X" picks the first. An empty id, no match, or an index past the
        /// matches falls back to the first device of all.
        /// </summary>
        private UsbRegistry GetUsbItem() {
            UsbRegistry usbItem = null;

            if (!string.IsNullOrEmpty(usbDeviceId)) {
                var count = 0;

                var deviceName = usbDeviceId;
                if (usbDeviceId.Contains(":")) {
                    var parts = usbDeviceId.Split(":");
                    deviceName = parts[0];
                    count = int.Parse(parts[1]);
                }

                var items = UsbDevice.AllDevices.Where(t => t.FullName.Equals(deviceName)).ToArray();
                usbItem = count < items.Length ? items[count] : null;
            }


            return usbItem ?? UsbDevice.AllDevices.FirstOrDefault();
        }

        /// <summary>
        /// Errors during device selection are logged and stored in errorMessage before returning
        /// false. Endpoint lookup errors throw instead, and ExecuteUsbRequest catches them.
        /// </summary>
        private bool Open() {
            lock (initLock) {
                lastActivityTime = DateTime.Now;

                // The idle timer starts on the first open only: first tick after 60 s, then every
                // 60 s.
                checkTimer ??= new Timer(OnReleaseCheck, null, 60 * 1000, 60 * 1000);
            }

            logger?.Log("ANDROID-USB", $"Trying device \'{usbDeviceId}\'...");

            UsbRegistry usbItem;
            try {
                if (isDisposed)
                    return false;

                usbItem = GetUsbItem();
                if (usbItem != null) {
                    // A device already in accessory mode passes straight through. Any other device
                    // is switched and must come back with an accessory product ID.
                    if (!SetupAccessory(usbItem))
                        throw new Exception("Не удалось настроить USB устройство, переподключите устройство");

                    // Polls up to five times at 500 ms, about 2.5 s in all, for any accessory-mode
                    // device. If none shows up, the lookup below still runs once and throws when
                    // it finds nothing.
                    for (var i = 0; i < 5; i++) {
                        if (UsbDevice.AllDevices.FirstOrDefault(x =>
                                ACCESSORY_PIDS.Contains(x.Pid) && x.Vid == ACCESSORY_VID) != null)
                            break;

                        Thread.Sleep(500);
                    }
                }

                // Prefers an accessory whose full name mentions Android or Accessory, ignoring
                // case, then falls back to any device with the accessory IDs.
                usbItem = UsbDevice.AllDevices.FirstOrDefault(x =>
                              ACCESSORY_PIDS.Contains(x.Pid) && x.Vid == ACCESSORY_VID &&
                              (x.FullName.Contains("Android", StringComparison.InvariantCultureIgnoreCase) ||
                               x.FullName.Contains("Accessory", StringComparison.InvariantCultureIgnoreCase))) ??
                          UsbDevice.AllDevices.FirstOrDefault(x =>
                              ACCESSORY_PIDS.Contains(x.Pid) && x.Vid == ACCESSORY_VID);

                if (usbItem == null)
                    throw new Exception("USB устройство не найдено, переподключите устройство");
            }
            catch (Exception e) {
                errorMessage = e.Message;
                logger?.Log("ANDROID-USB", e.Message);
                return false;
            }

            // A failed open returns false here with no log entry and no new errorMessage.
            if (!usbItem.Open(out var device))
                return false;

            usbDevice = device as WinUsbDevice;

            int readEndpoint = -1, writeEndpoint = -1;
            // Only the first interface of the first configuration is searched. Attribute low bits
            // equal to 2 mark a bulk endpoint and address bit 0x80 marks device-to-host, so the
            // first bulk IN becomes the reader and the first bulk OUT the writer.
            foreach (var ep in usbDevice.Configs[0].InterfaceInfoList[0].EndpointInfoList) {
                if ((3 & ep.Descriptor.Attributes) == 0x02) {
                    var ep_num = ep.Descriptor.EndpointID;
                    if ((ep_num & 0x80) == 0x80) {
                        if (readEndpoint == -1)
                            readEndpoint = ep_num;
                    }
                    else {
                        if (writeEndpoint == -1)
                            writeEndpoint = ep_num;
                    }
                }
            }

            if (readEndpoint < 0)
                throw new Exception("Точка чтения не найдена");

            if (writeEndpoint < 0)
                throw new Exception("Точка записи не найдена");

            usbReader = usbDevice.OpenEndpointReader((ReadEndpointID)(byte)readEndpoint);
            usbWriter = usbDevice.OpenEndpointWriter((WriteEndpointID)(byte)writeEndpoint);

            // Leftover input would otherwise be placed ahead of the next reply and fail its header
            // check.
            usbReader.ReadFlush();
            usbWriter.Reset();

            return true;
        }

        /// <summary>
        /// Timer callback. Under initLock it skips while a request runs or while the last activity
        /// is within five minutes; otherwise it calls ReleaseAccessory for the configured device.
        /// For activity at time T, the first tick at or after T plus five minutes gets through.
        /// </summary>
        private void OnReleaseCheck(object state) {
            lock (initLock) {
                if (isActive)
                    return;

                if (lastActivityTime >= DateTime.Now.AddMinutes(-5))
                    return;

                ReleaseAccessory(GetUsbItem());
            }
        }

        /// <summary>
        /// Runs the blocking ExecuteUsbRequest on the thread pool and turns a false result into an
        /// Exception carrying ErrorMessage.
        /// </summary>
        public async Task<JObject> ExecuteUsbRequestAsync(string request, JObject data, int timeout) {
            var callResult = false;
            JObject callResponse = null;
            await Task.Run(() => { callResult = ExecuteUsbRequest(request, data, timeout, out callResponse); });
            if (!callResult)
                throw new Exception(ErrorMessage);

            return callResponse;
        }

        /// <summary>
        /// Sends one request and blocks until a full reply frame arrives; any caught failure
        /// returns false with errorMessage set. initLock guards only isActive and lastActivityTime,
        /// not the transfer itself.
        /// </summary>
        public bool ExecuteUsbRequest(string request, JObject data, int timeout, out JObject response) {
            response = null;

            lock (initLock) {
                // Marks the device busy first, so the idle timer cannot release it during Open or
                // the transfer.
                isActive = true;
                lastActivityTime = DateTime.Now;
            }

            try {
                logger?.Log("ANDROID-USB", $"{request}: {data.ToString(Formatting.None)}");

                // Opens on the first call, and again after Close has nulled the device following
                // an earlier error.
                if (usbDevice == null || !usbDevice.IsOpen) {
                    if (!Open())
                        return false;
                }

                // The envelope wraps the caller's data with fiscalCore and the path with slashes
                // trimmed, so "/status/" is sent as "status"; null data becomes an empty object.
                var j = new JObject {
                    ["type"] = "request",
                    ["core"] = fiscalCore,
                    ["path"] = request.Trim('/'),
                    ["data"] = data ?? new JObject()
                };

                var bytes = new List<byte>();
                //
                // собираем запрос
                //
                var jsonBytes = Encoding.UTF8.GetBytes(j.ToString(Formatting.None));
                // Frame layout: header bytes 01 02 03, the JSON length from Helper.uintToBytes,
                // the UTF-8 JSON, then a CRC16 of the JSON bytes only, from Helper.ushortToBytes.
                var crc = CRC16CCITT.Calc(jsonBytes);
                bytes.AddRange(new byte[] {0x01, 0x2, 0x3});
                bytes.AddRange(Helper.uintToBytes((uint)jsonBytes.Length));
                bytes.AddRange(jsonBytes);
                bytes.AddRange(Helper.ushortToBytes(crc));

                var actual = 0;
                var buf = new byte[4096];

                //
                // отпавляем чанками
                //
                for (var offs = 0; offs < bytes.Count; offs += buf.Length) {
                    var sendBytes = new byte[Math.Min(buf.Length, bytes.Count - offs)];
                    bytes.CopyTo(offs, sendBytes, 0, sendBytes.Length);

                    var result = usbWriter.Write(sendBytes, 1000, out actual);
                    if (result != ErrorCode.Success) {
                        if (result == ErrorCode.IoTimedOut)
                            throw new Exception("Ошибка доступа к терминалу оплаты, переподсоедините устройство");

                        if (string.IsNullOrEmpty(UsbDevice.LastErrorString))
                            throw new Exception($"Ошибка записи: {result}");

                        throw new Exception(
                            $"Ошибка записи: {result}, {UsbDevice.LastErrorString}");
                    }
                }

                using var ms = new MemoryStream();
                // Each Read may wait up to timeout ms, so a silent device fails after one timeout,
                // while data that keeps arriving keeps the loop going.
                for (;;) {
                    var result = usbReader.Read(buf, timeout, out actual);
                    if (result != ErrorCode.Success) {
                        if (result == ErrorCode.IoTimedOut)
                            throw new Exception("Не удалось вовремя получить ответ от терминала");

                        if (string.IsNullOrEmpty(UsbDevice.LastErrorString))
                            throw new Exception($"Ошибка чтения: {result}");

                        throw new Exception(
                            $"Ошибка чтения: {result}, {UsbDevice.LastErrorString}");
                    }

                    if (actual > 0) {
                        ms.Write(buf, 0, actual);

                        // Nine bytes is the smallest whole frame: three header bytes, four length
                        // bytes and two CRC bytes around an empty payload. The whole buffer is
                        // parsed again after every read.
                        if (ms.Length >= 9) {
                            response = ReadResponse(ms.ToArray());
                            if (response != null)
                                break;
                        }
                    }
                }

                logger?.Log("USB", response.ToString(Formatting.None));

                return true;
            }
            catch (Exception ex) {
                ex = Helper.WalkError(ex);
                logger?.Log("ANDROID-USB", ex.Message);
                errorMessage = ex.Message;
                // Closing drops the endpoints, so the next request reopens and resets them.
                Close();

                return false;
            }
            finally {
                // Runs on success and failure alike, clearing the busy flag and restarting the
                // five-minute idle window.
                lock (initLock) {
                    isActive = false;
                    lastActivityTime = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Returns null while the buffer holds less than a full frame, so the read loop keeps
        /// collecting, and throws on a wrong header or CRC. The length sits at offset 3, the
        /// payload at 7 and the CRC right after it: a length of 20 needs 29 bytes, with the CRC at
        /// offsets 27 and 28.
        /// </summary>
        private JObject ReadResponse(byte[] data) {
            if (data[0] != 0x03 || data[1] != 0x02 || data[2] != 0x01)
                throw new Exception("Неверный заголовок ответа");

            var dataLength = (int)Helper.bytesToUInt(data, 3);
            if (data.Length >= dataLength + 9) {
                var bytes = Helper.subArray(data, 7, dataLength);
                var crc = CRC16CCITT.Calc(bytes);
                if (crc != Helper.bytesToUShort(data, dataLength + 7))
                    throw new Exception($"Неверный CRC ответа");

                return Helper.parseJson(Encoding.UTF8.GetString(bytes));
            }

            return null;
        }


        /// <summary>
        /// Returns true at once for a device already in accessory mode. Otherwise, vendor IN
        /// request 51 reads a two-byte protocol version, and only versions 1 or 2 continue. Request
        /// 52 then sends six ASCII strings at indices 0 to 5, and request 53 with no data starts
        /// accessory mode. Any failed open or transfer gives false.
        /// </summary>
        private static bool SetupAccessory(UsbRegistry usbItem) {
            if (ACCESSORY_PIDS.Contains(usbItem.Pid) && usbItem.Vid == ACCESSORY_VID)
                return true;

            if (usbItem.Open(out var device)) {
                try {
                    //
                    // получаем протокол устройства
                    //
                    var protocol = new byte[255];
                    var p = new UsbSetupPacket(0xC0, 51, 0, 0, 2);
                    if (device.ControlTransfer(ref p, protocol, 2, out var count)) {
                        // protocol[0] is the low byte, so the bytes 02 00 give version 2.
                        var value = protocol[1] << 8 | protocol[0];
                        if (value == 0x1 || value == 0x2) {
                            //
                            // записываем настройки устройства
                            //
                            p = new UsbSetupPacket(0x40, 52, 0, 0, 2);
                            protocol = Encoding.ASCII.GetBytes("RenvoNex");
                            p.Length = (short)protocol.Length;
                            if (device.ControlTransfer(ref p, protocol, protocol.Length, out count)) {
                                p.Index = 1;
                                protocol = Encoding.ASCII.GetBytes("RenvoNex-F");
                                p.Length = (short)protocol.Length;
                                if (device.ControlTransfer(ref p, protocol, protocol.Length, out count)) {
                                    p.Index = 2;
                                    protocol = Encoding.ASCII.GetBytes("RenvoNex-F");
                                    p.Length = (short)protocol.Length;
                                    if (device.ControlTransfer(ref p, protocol, protocol.Length, out count)) {
                                        p.Index = 3;
                                        protocol = Encoding.ASCII.GetBytes("1.0");
                                        p.Length = (short)protocol.Length;
                                        if (device.ControlTransfer(ref p, protocol, protocol.Length, out count)) {
                                            p.Index = 4;
                                            protocol = Encoding.ASCII.GetBytes("https://renvonex.kg/");
                                            p.Length = (short)protocol.Length;
                                            if (device.ControlTransfer(ref p, protocol, protocol.Length, out count)) {
                                                p.Index = 5;
                                                protocol = Encoding.ASCII.GetBytes("01234");
                                                p.Length = (short)protocol.Length;
                                                if (device.ControlTransfer(ref p, protocol, protocol.Length,
                                                        out count)) {
                                                    //
                                                    // запускаем в режиме акссесуара
                                                    //
                                                    p = new UsbSetupPacket(0x40, 53, 0, 0, 0);
                                                    if (device.ControlTransfer(ref p, protocol, 0, out count))
                                                        return true;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                finally {
                    // This handle is closed on every path, success included; Open afterwards looks
                    // up the switched device afresh.
                    device.Close();
                }
            }

            return false;
        }

        private void ReleaseAccessory(UsbRegistry usbItem) {
        }

        /// <summary>
        /// Disposes the reader, writer and device, each in its own try so one failure cannot stop
        /// the rest, then nulls them so ExecuteUsbRequest reopens.
        /// </summary>
        public void Close() {
            try {
                usbReader?.Dispose();
            }
            catch {
            }

            try {
                usbWriter?.Dispose();
            }
            catch {
            }

            try {
                usbDevice?.Close();
            }
            catch {
            }

            usbReader = null;
            usbWriter = null;
            usbDevice = null;
        }

        /// <summary>
        /// isDisposed is set before closing, so an Open that starts afterwards gives up. The
        /// release runs under initLock so it cannot interleave with the timer's release.
        /// </summary>
        public void Dispose() {
            isDisposed = true;
            Close();
            lock (initLock) {
                ReleaseAccessory(GetUsbItem());
            }
        }

        /// <summary>
        /// Shuts down the USB library for the whole process, apart from any single instance; errors
        /// are ignored.
        /// </summary>
        public static void TerminateGlobal() {
            try {
                UsbDevice.Exit();
            }
            catch {
            }
        }
    }
}
