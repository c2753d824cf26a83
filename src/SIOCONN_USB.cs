using System;
using LibUsbDotNet;
using LibUsbDotNet.Main;
using LibUsbDotNet.DeviceNotify.Linux;
using LibUsbDotNet.DeviceNotify;
using LibUsbDotNet.DeviceNotify.Info;

namespace UDS_FLASHER
{
    /// <summary>
    /// Static wrapper around one LibUsbDotNet device matched by VID/PID; all state is shared, so
    /// only one USB interface can be open at a time.
    /// </summary>
    class SIOCONN_USB
    {
        public delegate void DelegateUSBCallback(byte[] msg);
        public delegate void DelegateUSBDeviceFoundCallback(Device_found_event_En_t dev_event);

        public const  UInt16 DEVICE_VID = 0x04D8;
        public const UInt16 DEVICE_PID = 0x0052;
        
        public static UsbDevice MyUsbDevice;
        public static UsbEndpointReader USB_reader;
        public static UsbEndpointWriter USB_writer;
        public static UsbDeviceFinder MyUsbFinder = new UsbDeviceFinder(DEVICE_VID, DEVICE_PID);
        public static int response_count = 0;
        /// <summary>
        /// Fixed 100-byte buffer reused for every packet; a packet longer than 100 bytes would
        /// overflow it, and the callback always gets the same array, so it must copy the data
        /// before the next packet arrives.
        /// </summary>
        public static byte[] response = new byte[100];
        public static bool callback_registered_b = false;
        public static bool callback_dev_found_registered_b = false;
        public static IDeviceNotifier UsbDeviceNotifier = DeviceNotifier.OpenDeviceNotifier();

        public static DelegateUSBCallback USB_callback;
        public static DelegateUSBDeviceFoundCallback usb_dev_found_callback;

        /// <summary>
        /// The callback is added only once, but the notifier handler is added on every call, so
        /// repeated calls raise arrival and removal more than once.
        /// </summary>
        public static void RegisterUSBDeviceFoundCallback(DelegateUSBDeviceFoundCallback dev_found_callback)
        {
            if (callback_dev_found_registered_b == false)
            {
                usb_dev_found_callback += dev_found_callback.Invoke;
                callback_dev_found_registered_b = true;
            }
            UsbDeviceNotifier.OnDeviceNotify += OnDeviceNotifyEvent;
        }

        /// <summary>
        /// Copies the endpoint data into the shared response buffer and passes it on;
        /// response_count holds the valid length, since the buffer may keep bytes from a longer
        /// earlier packet.
        /// </summary>
        public static void onRxEndPointData(object sender, EndpointDataEventArgs e)
        {
            for (int i = 0; i < e.Count; i++)
            {
                response[i] = e.Buffer[i];
            }
            response_count = e.Count;
            if (true == callback_registered_b)
            {
                USB_callback.Invoke(response);
            }
            return;
        }

        /// <summary>
        /// Reports arrival or removal only for the matching VID/PID. Any exception, including a
        /// null callback when nothing is registered, is swallowed.
        /// </summary>
        static void OnDeviceNotifyEvent(object sender, DeviceNotifyEventArgs e)
        {
            
            try
            {
                if (e.Device.IdVendor == DEVICE_VID && e.Device.IdProduct == DEVICE_PID)
                {
                    if (EventType.DeviceArrival == e.EventType)
                    {
                        usb_dev_found_callback.Invoke(Device_found_event_En_t.DEVICE_ARRIVED_E);
                    }
                    else if (EventType.DeviceRemoveComplete == e.EventType)
                    {
                        usb_dev_found_callback.Invoke(Device_found_event_En_t.DEVICE_REMOVED_E);
                    }

                }
            }
            catch { }
        }

        /// <summary>
        /// Also adds the notifier handler until USB_deinit, so using both this and
        /// RegisterUSBDeviceFoundCallback registers it twice. Returns false if the device is missing
        /// or an endpoint cannot be opened; the rx callback and the notifier handler stay
        /// registered only on success.
        /// </summary>
        public static bool USB_init(DelegateUSBCallback rxCallbackFptr)
        {
            UsbDeviceNotifier.OnDeviceNotify += OnDeviceNotifyEvent;
            try
            {
                // Find and open the usb device.
                MyUsbDevice = UsbDevice.OpenUsbDevice(MyUsbFinder);

                // open read endpoint 1.
                USB_reader = MyUsbDevice.OpenEndpointReader(ReadEndpointID.Ep01);
                USB_writer = MyUsbDevice.OpenEndpointWriter(WriteEndpointID.Ep01);

                // Setup for data received events
                USB_reader.DataReceivedEnabled = true;
                USB_reader.DataReceived += onRxEndPointData;
            }
            catch
            {
                UsbDeviceNotifier.OnDeviceNotify -= OnDeviceNotifyEvent;
                return false;
            }

            if (false == callback_registered_b)
            {
                USB_callback += rxCallbackFptr.Invoke;
                callback_registered_b = true;
            }
            return true;
        }

        /// <summary>
        /// Close failures are ignored. The reader's DataReceived handler stays attached; the
        /// notifier handler that USB_init added is removed.
        /// </summary>
        public static void USB_deinit(DelegateUSBCallback rxCallbackFptr)
        {
            UsbDeviceNotifier.OnDeviceNotify -= OnDeviceNotifyEvent;
            try
            {
                MyUsbDevice.Close();
            }
            catch { }

            if (true == callback_registered_b)
            {
                USB_callback -= rxCallbackFptr.Invoke;
                callback_registered_b = false;
            }
        }

        /// <summary>
        /// Blocks up to 200 ms; returns false when the write fails or sends fewer bytes than given.
        /// USB_init must have succeeded first, or USB_writer is null.
        /// </summary>
        public static bool USB_send_data(byte[] send_array)
        {
            int ByteTrans;

            ErrorCode errorCode = USB_writer.Write(send_array, 200, out ByteTrans);
            return (ErrorCode.None == errorCode) && (ByteTrans == send_array.Length);
        }
    }
}
