/*
 * Restarts Plug and Play devices of one fixed device class through WMI: RestartSmartCardDevice
 * disables the selected entity, waits two seconds, and enables it again. Each step runs its own
 * query in ExecuteOnSmartCard, which logs errors instead of throwing, so the enable step still
 * runs after a failed disable.
 */
using System;
using System.Management;
using System.Threading;

namespace Commons.Utils {
    public static class UsbHelper {
        public static void RestartSmartCardDevice(ILogger logger, int usbDeviceId) {
            logger.Log(nameof(UsbHelper), $"Restarting USB device {usbDeviceId}");

            ExecuteOnSmartCard(logger, usbDeviceId, t => { t.InvokeMethod("Disable", null, null); });
            Thread.Sleep(2000);
            ExecuteOnSmartCard(logger, usbDeviceId, t => { t.InvokeMethod("Enable", null, null); });
        }

        private static void ExecuteOnSmartCard(ILogger logger, int usbDeviceId, Action<ManagementObject> action) {
            try {
                var count = 0;
                using var searcher = new ManagementObjectSearcher(
                    @"root\CIMV2", "SELECT * FROM Win32_PnPEntity where ClassGuid = '{50DD5230-BA8A-11D1-BF5D-0000F805F530}'");

                foreach (var x in searcher.Get()) {
                    using var device = x as ManagementObject;
                    if (device == null)
                        continue;

                    // usbDeviceId is a zero-based position among the matches in query order: 1
                    // skips the first match, acts on the second, then stops. A negative id acts on
                    // every match.
                    if (usbDeviceId != count++ && usbDeviceId >= 0)
                        continue;

                    logger.Log("USB", $"Selected device {device.Path}");
                    action(device);

                    if (usbDeviceId >= 0)
                        break;
                }
            }
            catch (Exception ex) {
                logger.Log(nameof(UsbHelper), ex);
            }
        }
    }
}
