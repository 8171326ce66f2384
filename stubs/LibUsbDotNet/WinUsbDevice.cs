// Stand-in for LibUsbDotNet (the package is not served): WinUsbDevice, the device class that
// 001_Commons/src/Utils/UsbAndroidDevice.cs casts an opened device to. There is no WinUSB driver
// here, so a device of this class is never opened: it is closed, has no configurations, and every
// transfer fails with DeviceNotOpen.
using System.Collections.ObjectModel;
using LibUsbDotNet.Info;
using LibUsbDotNet.Main;

namespace LibUsbDotNet.WinUsb
{
    public class WinUsbDevice : UsbDevice
    {
        private const string NotOpen = "WinUSB device is not open: no WinUSB driver on this machine";

        internal WinUsbDevice()
        {
        }

        public override bool IsOpen => false;

        public override ReadOnlyCollection<UsbConfigInfo> Configs =>
            new ReadOnlyCollection<UsbConfigInfo>(new UsbConfigInfo[0]);

        public override bool ControlTransfer(ref UsbSetupPacket setupPacket, byte[] buffer, int bufferLength, out int lengthTransferred)
        {
            lengthTransferred = 0;
            SetLastError(NotOpen);
            return false;
        }

        public override bool Close()
        {
            return true;
        }

        protected internal override ErrorCode Transfer(byte endpoint, byte[] buffer, int offset, int length, int timeout, out int transferLength)
        {
            transferLength = 0;
            SetLastError(NotOpen);
            return ErrorCode.DeviceNotOpen;
        }

        protected internal override bool ClearHalt(byte endpoint)
        {
            SetLastError(NotOpen);
            return false;
        }
    }
}
