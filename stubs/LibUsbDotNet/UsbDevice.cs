// Stand-in for LibUsbDotNet (the package is not served): UsbDevice and its endpoints, as
// 001_Commons/src/Utils/UsbAndroidDevice.cs uses them. No USB backend is present, so the device
// list is empty and every transfer on a device reports that it is not there.
using System;
using System.Collections.ObjectModel;
using LibUsbDotNet.Info;
using LibUsbDotNet.Main;

namespace LibUsbDotNet
{
    public abstract class UsbDevice
    {
        private static string lastErrorString = string.Empty;

        /// <summary>
        /// The attached USB devices. Listing them needs a libusb/WinUSB backend, which this
        /// stand-in lacks, so the list is empty.
        /// </summary>
        public static UsbRegistryDeviceList AllDevices => new UsbRegistryDeviceList();

        public static string LastErrorString => lastErrorString;

        /// <summary>Releases the backend; there is none to release.</summary>
        public static void Exit()
        {
        }

        protected static void SetLastError(string message)
        {
            lastErrorString = message ?? string.Empty;
        }

        public abstract bool IsOpen { get; }

        public abstract ReadOnlyCollection<UsbConfigInfo> Configs { get; }

        public abstract bool ControlTransfer(ref UsbSetupPacket setupPacket, byte[] buffer, int bufferLength, out int lengthTransferred);

        public abstract bool Close();

        public UsbEndpointReader OpenEndpointReader(ReadEndpointID readEndpointID)
        {
            return new UsbEndpointReader(this, (byte)readEndpointID);
        }

        public UsbEndpointWriter OpenEndpointWriter(WriteEndpointID writeEndpointID)
        {
            return new UsbEndpointWriter(this, (byte)writeEndpointID);
        }

        internal protected abstract ErrorCode Transfer(byte endpoint, byte[] buffer, int offset, int length, int timeout, out int transferLength);

        internal protected abstract bool ClearHalt(byte endpoint);
    }

    public abstract class UsbEndpointBase : IDisposable
    {
        private UsbDevice device;

        internal UsbEndpointBase(UsbDevice device, byte epNum)
        {
            this.device = device;
            EpNum = epNum;
        }

        public byte EpNum { get; }

        protected UsbDevice Device => device ?? throw new ObjectDisposedException(GetType().Name);

        /// <summary>Clears a halt/stall on the endpoint.</summary>
        public bool Reset()
        {
            return Device.ClearHalt(EpNum);
        }

        public void Dispose()
        {
            device = null;
        }
    }

    public class UsbEndpointReader : UsbEndpointBase
    {
        internal UsbEndpointReader(UsbDevice device, byte epNum) : base(device, epNum)
        {
        }

        public ErrorCode Read(byte[] buffer, int timeout, out int transferLength)
        {
            return Device.Transfer(EpNum, buffer, 0, buffer.Length, timeout, out transferLength);
        }

        /// <summary>Reads and drops whatever is waiting on the endpoint.</summary>
        public void ReadFlush()
        {
            var buffer = new byte[512];
            while (Device.Transfer(EpNum, buffer, 0, buffer.Length, 10, out var count) == ErrorCode.Success && count > 0)
            {
            }
        }
    }

    public class UsbEndpointWriter : UsbEndpointBase
    {
        internal UsbEndpointWriter(UsbDevice device, byte epNum) : base(device, epNum)
        {
        }

        public ErrorCode Write(byte[] buffer, int timeout, out int transferLength)
        {
            return Device.Transfer(EpNum, buffer, 0, buffer.Length, timeout, out transferLength);
        }
    }
}
