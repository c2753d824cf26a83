using System;
using System.Runtime.InteropServices;
using UDS_FLASHER;


namespace sBusDriver
{
    /// <summary>
    /// Driver of the SBUS USB-CAN adapter, the USB device that SIOCONN_USB opens. A frame goes to
    /// the adapter as the bytes of a CanMsg and every packet from it is read as a CANFrame.
    /// </summary>
    public static class sBus
    {
        public delegate void DelegateSBusRxCallback(CANFrame frame);

        public enum ErrorStatus_En_t
        {
            SBUS_SUCCESS = 0,
            SBUS_FAILURE
        }

        /// <summary>
        /// Kept so that Deinit hands SIOCONN_USB the same instance that Init registered.
        /// </summary>
        private static SIOCONN_USB.DelegateUSBCallback usbRxCallback;

        public static bool Init(DelegateSBusRxCallback rxCallback)
        {
            usbRxCallback = packet => rxCallback(ToCANFrame(packet));
            return SIOCONN_USB.USB_init(usbRxCallback);
        }

        public static void Deinit()
        {
            SIOCONN_USB.USB_deinit(usbRxCallback);
        }

        public static ErrorStatus_En_t SendMsgToUSB(CanMsg msg)
        {
            byte[] packet = new byte[Marshal.SizeOf(typeof(CanMsg))];
            GCHandle handle = GCHandle.Alloc(packet, GCHandleType.Pinned);
            try
            {
                Marshal.StructureToPtr(msg, handle.AddrOfPinnedObject(), false);
                if (!SIOCONN_USB.USB_send_data(packet))
                {
                    return ErrorStatus_En_t.SBUS_FAILURE;
                }
            }
            catch (Exception)
            {
                return ErrorStatus_En_t.SBUS_FAILURE;
            }
            finally
            {
                handle.Free();
            }
            return ErrorStatus_En_t.SBUS_SUCCESS;
        }

        private static CANFrame ToCANFrame(byte[] packet)
        {
            GCHandle handle = GCHandle.Alloc(packet, GCHandleType.Pinned);
            try
            {
                return (CANFrame)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(CANFrame));
            }
            finally
            {
                handle.Free();
            }
        }
    }
}
