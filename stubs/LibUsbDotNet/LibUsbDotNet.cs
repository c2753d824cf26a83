// Stand-in for the LibUsbDotNet library and the USB device behind it: one simulated device that
// Plug / Unplug connect and disconnect. Bytes written to its OUT endpoint 01 come back on its IN
// endpoint 01 (a loopback). Only the members that SIOCONN_USB calls are here, plus Plug and Unplug,
// which stand for plugging the cable. On Windows the real LibUsbDotNet.dll replaces this library.
using System;
using System.Collections.Generic;
using LibUsbDotNet.DeviceNotify;
using LibUsbDotNet.DeviceNotify.Info;
using LibUsbDotNet.DeviceNotify.Linux;
using LibUsbDotNet.Main;

namespace LibUsbDotNet
{
    public class UsbDevice
    {
        private static UsbDeviceFinder pluggedDevice;
        private static int plugCount = 0;
        private readonly int openedAtPlug = plugCount;
        private readonly UsbEndpointReader reader = new UsbEndpointReader();
        private bool closed = false;

        /// <summary>
        /// Connects the simulated device and tells every open notifier of its arrival.
        /// </summary>
        public static void Plug(int vid, int pid)
        {
            pluggedDevice = new UsbDeviceFinder(vid, pid);
            plugCount++;
            LinuxDeviceNotifier.Raise(vid, pid, EventType.DeviceArrival);
        }

        /// <summary>
        /// Disconnects the simulated device; what was opened before can no longer be written to.
        /// </summary>
        public static void Unplug()
        {
            UsbDeviceFinder removed = pluggedDevice;
            pluggedDevice = null;
            if (removed != null)
            {
                LinuxDeviceNotifier.Raise(removed.Vid, removed.Pid, EventType.DeviceRemoveComplete);
            }
        }

        public static UsbDevice OpenUsbDevice(UsbDeviceFinder finder)
        {
            if (pluggedDevice == null || pluggedDevice.Vid != finder.Vid || pluggedDevice.Pid != finder.Pid)
            {
                return null;
            }
            return new UsbDevice();
        }

        /// <summary>
        /// The endpoint argument is ignored and one shared reader is returned, where LibUsbDotNet
        /// opens the endpoint it is given.
        /// </summary>
        public UsbEndpointReader OpenEndpointReader(ReadEndpointID endpoint)
        {
            return reader;
        }

        public UsbEndpointWriter OpenEndpointWriter(WriteEndpointID endpoint)
        {
            return new UsbEndpointWriter(this);
        }

        public bool Close()
        {
            closed = true;
            return true;
        }

        internal ErrorCode Transfer(byte[] buffer)
        {
            if (closed || pluggedDevice == null || openedAtPlug != plugCount)
            {
                return ErrorCode.DeviceNotFound;
            }
            reader.Deliver(buffer);
            return ErrorCode.None;
        }
    }

    public class UsbEndpointReader
    {
        public bool DataReceivedEnabled { get; set; }

        public event EventHandler<EndpointDataEventArgs> DataReceived;

        internal void Deliver(byte[] buffer)
        {
            // Raised at once on the writing thread here; LibUsbDotNet raises DataReceived from its
            // own read thread once DataReceivedEnabled is set.
            if (DataReceivedEnabled && DataReceived != null)
            {
                DataReceived(this, new EndpointDataEventArgs((byte[])buffer.Clone(), buffer.Length));
            }
        }
    }

    public class UsbEndpointWriter
    {
        private readonly UsbDevice device;

        internal UsbEndpointWriter(UsbDevice device)
        {
            this.device = device;
        }

        public ErrorCode Write(byte[] buffer, int timeout, out int transferLength)
        {
            // The timeout is ignored and the bytes go straight to this device's reader, while with
            // LibUsbDotNet the reader only gets what the device itself sends.
            ErrorCode result = device.Transfer(buffer);
            transferLength = (result == ErrorCode.None) ? buffer.Length : 0;
            return result;
        }
    }
}

namespace LibUsbDotNet.Main
{
    public enum ErrorCode
    {
        None = 0,
        DeviceNotFound = -5
    }

    public enum ReadEndpointID : byte
    {
        Ep01 = 0x81
    }

    public enum WriteEndpointID : byte
    {
        Ep01 = 0x01
    }

    public class UsbDeviceFinder
    {
        public int Vid { get; private set; }
        public int Pid { get; private set; }

        public UsbDeviceFinder(int vid, int pid)
        {
            Vid = vid;
            Pid = pid;
        }
    }

    public class EndpointDataEventArgs : EventArgs
    {
        public byte[] Buffer { get; private set; }
        public int Count { get; private set; }

        public EndpointDataEventArgs(byte[] buffer, int count)
        {
            Buffer = buffer;
            Count = count;
        }
    }
}

namespace LibUsbDotNet.DeviceNotify
{
    public enum EventType
    {
        DeviceArrival = 0x8000,
        DeviceRemoveComplete = 0x8004
    }

    public interface IDeviceNotifier
    {
        event EventHandler<DeviceNotifyEventArgs> OnDeviceNotify;
    }

    public class DeviceNotifyEventArgs : EventArgs
    {
        public UsbDeviceNotifyInfo Device { get; private set; }
        public EventType EventType { get; private set; }

        public DeviceNotifyEventArgs(UsbDeviceNotifyInfo device, EventType eventType)
        {
            Device = device;
            EventType = eventType;
        }
    }

    public static class DeviceNotifier
    {
        public static IDeviceNotifier OpenDeviceNotifier()
        {
            // Always a LinuxDeviceNotifier here, whereas LibUsbDotNet picks the notifier for the
            // running platform.
            return new LinuxDeviceNotifier();
        }
    }
}

namespace LibUsbDotNet.DeviceNotify.Info
{
    public class UsbDeviceNotifyInfo
    {
        public int IdVendor { get; private set; }
        public int IdProduct { get; private set; }

        public UsbDeviceNotifyInfo(int idVendor, int idProduct)
        {
            IdVendor = idVendor;
            IdProduct = idProduct;
        }
    }
}

namespace LibUsbDotNet.DeviceNotify.Linux
{
    public class LinuxDeviceNotifier : IDeviceNotifier
    {
        private static readonly List<LinuxDeviceNotifier> openNotifiers = new List<LinuxDeviceNotifier>();

        public event EventHandler<DeviceNotifyEventArgs> OnDeviceNotify;

        public LinuxDeviceNotifier()
        {
            openNotifiers.Add(this);
        }

        internal static void Raise(int vid, int pid, EventType eventType)
        {
            foreach (LinuxDeviceNotifier notifier in openNotifiers)
            {
                if (notifier.OnDeviceNotify != null)
                {
                    notifier.OnDeviceNotify(notifier, new DeviceNotifyEventArgs(new UsbDeviceNotifyInfo(vid, pid), eventType));
                }
            }
        }
    }
}
