// Stand-in for LibUsbDotNet (the package is not served): the LibUsbDotNet.Main types that
// 001_Commons/src/Utils/UsbAndroidDevice.cs uses. This machine has no USB backend and no devices.
using System.Collections.Generic;

namespace LibUsbDotNet.Main
{
    /// <summary>Result of a transfer.</summary>
    public enum ErrorCode
    {
        Success = 0,
        IoTimedOut = -7,
        DeviceNotOpen = -5,
    }

    /// <summary>Bulk IN endpoint addresses (bit 7 set).</summary>
    public enum ReadEndpointID : byte
    {
        Ep01 = 0x81, Ep02 = 0x82, Ep03 = 0x83, Ep04 = 0x84, Ep05 = 0x85, Ep06 = 0x86, Ep07 = 0x87, Ep08 = 0x88,
    }

    /// <summary>Bulk OUT endpoint addresses.</summary>
    public enum WriteEndpointID : byte
    {
        Ep01 = 0x01, Ep02 = 0x02, Ep03 = 0x03, Ep04 = 0x04, Ep05 = 0x05, Ep06 = 0x06, Ep07 = 0x07, Ep08 = 0x08,
    }

    /// <summary>The 8-byte setup stage of a control transfer.</summary>
    public struct UsbSetupPacket
    {
        public byte RequestType;
        public byte Request;
        public short Value;
        public short Index;
        public short Length;

        public UsbSetupPacket(byte requestType, byte request, short value, short index, short length)
        {
            RequestType = requestType;
            Request = request;
            Value = value;
            Index = index;
            Length = length;
        }
    }

    /// <summary>One attached device as the operating system lists it.</summary>
    public abstract class UsbRegistry
    {
        public abstract int Vid { get; }
        public abstract int Pid { get; }
        public abstract string FullName { get; }
        public abstract string Name { get; }

        /// <summary>Opens the device; false (with UsbDevice.LastErrorString set) when it cannot.</summary>
        public abstract bool Open(out UsbDevice usbDevice);
    }

    /// <summary>The attached devices.</summary>
    public class UsbRegistryDeviceList : List<UsbRegistry>
    {
    }
}
