// Stand-in for LibUsbDotNet (the package is not served): the configuration/interface/endpoint
// descriptors that 001_Commons/src/Utils/UsbAndroidDevice.cs walks to find bulk endpoints.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using LibUsbDotNet.Descriptors;

namespace LibUsbDotNet.Descriptors
{
    public class UsbEndpointDescriptor
    {
        public UsbEndpointDescriptor(byte endpointID, byte attributes)
        {
            EndpointID = endpointID;
            Attributes = attributes;
        }

        /// <summary>bEndpointAddress: bit 7 is the direction (1 = IN).</summary>
        public byte EndpointID { get; }

        /// <summary>bmAttributes: bits 0-1 are the transfer type (2 = bulk).</summary>
        public byte Attributes { get; }
    }
}

namespace LibUsbDotNet.Info
{
    public class UsbEndpointInfo
    {
        public UsbEndpointInfo(UsbEndpointDescriptor descriptor)
        {
            Descriptor = descriptor;
        }

        public UsbEndpointDescriptor Descriptor { get; }
    }

    public class UsbInterfaceInfo
    {
        public UsbInterfaceInfo(IList<UsbEndpointInfo> endpoints)
        {
            EndpointInfoList = new ReadOnlyCollection<UsbEndpointInfo>(endpoints);
        }

        public ReadOnlyCollection<UsbEndpointInfo> EndpointInfoList { get; }
    }

    public class UsbConfigInfo
    {
        public UsbConfigInfo(IList<UsbInterfaceInfo> interfaces)
        {
            InterfaceInfoList = new ReadOnlyCollection<UsbInterfaceInfo>(interfaces);
        }

        public ReadOnlyCollection<UsbInterfaceInfo> InterfaceInfoList { get; }
    }
}
