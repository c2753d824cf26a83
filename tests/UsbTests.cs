/*
 * Runs the USB link, the sBus layer on top of it and the sBus path into UDS against the
 * LibUsbDotNet device that UsbDevice.Plug and Unplug add and remove. A plugged device sends back
 * whatever is sent to it. Each test plugs before initialising and unplugs when done, capturing
 * results first so the device and driver are released before any assert can throw.
 */
using System.Collections.Generic;
using System.Threading;
using LibUsbDotNet;
using sBusDriver;
using Xunit;

namespace UDS_FLASHER.Tests
{
    /// <summary>
    /// SIOCONN_USB, sBus and the SBUS path of UDS on the LibUsbDotNet stand-in's device.
    /// </summary>
    public class UsbTests
    {
        [Fact]
        public void UsbLinkOpensOnlyAPluggedDeviceAndLoopsPacketsBack()
        {
            List<Device_found_event_En_t> events = new List<Device_found_event_En_t>();
            SIOCONN_USB.RegisterUSBDeviceFoundCallback(events.Add);
            List<byte> received = new List<byte>();
            SIOCONN_USB.DelegateUSBCallback callback = packet => received.AddRange(packet);

            UsbDevice.Unplug();
            // No matching device is plugged, so initialising fails.
            Assert.False(SIOCONN_USB.USB_init(callback));

            UsbDevice.Plug(SIOCONN_USB.DEVICE_VID, SIOCONN_USB.DEVICE_PID);
            Assert.True(SIOCONN_USB.USB_init(callback));
            SIOCONN_USB.USB_send_data(new byte[] { 1, 2, 3 });
            SIOCONN_USB.USB_deinit(callback);
            UsbDevice.Unplug();

            // Only the first response_count received bytes are compared.
            Assert.Equal(new byte[] { 1, 2, 3 }, received.GetRange(0, SIOCONN_USB.response_count));
            Assert.Contains(Device_found_event_En_t.DEVICE_ARRIVED_E, events);
            Assert.Contains(Device_found_event_En_t.DEVICE_REMOVED_E, events);
        }

        [Fact]
        public void SBusFrameComesBackAsCanFrame()
        {
            List<CANFrame> frames = new List<CANFrame>();
            UsbDevice.Plug(SIOCONN_USB.DEVICE_VID, SIOCONN_USB.DEVICE_PID);
            Assert.True(sBus.Init(frames.Add));

            // The 64-bit data must come back unchanged in exactly one CANFrame.
            Assert.Equal(sBus.ErrorStatus_En_t.SBUS_SUCCESS, sBus.SendMsgToUSB(new CanMsg { id = 0x123, dlc = 8, data = 0x0807060504030201 }));
            sBus.Deinit();
            UsbDevice.Unplug();

            Assert.Single(frames);
            Assert.Equal(0x123u, frames[0].msg.id);
            Assert.Equal(0x0807060504030201ul, frames[0].msg.data);
        }

        [Fact]
        public void SBusResponsesOnTheUdsIdReachUds()
        {
            UsbDevice.Plug(SIOCONN_USB.DEVICE_VID, SIOCONN_USB.DEVICE_PID);
            MainWindow.CAN_Driver_En = CAN_Driver_En_t.CAN_DRV_SBUS_E;
            Assert.True(UDS.Init());
            UDS.UDS_Resp_En = UDS_Resp_En_t.UDS_IDLE_E;

            // A frame on CANID_UDS_RESP, the ID the tool itself sends on, is looped back but must
            // not reach UDS; the one on CANID_UDS_REQ must.
            sBus.SendMsgToUSB(new CanMsg { id = UserConfig.CANID_UDS_RESP, dlc = 8, data = 0x017102 });
            Thread.Sleep(200);
            UDS_Resp_En_t afterOwnFrame = UDS.UDS_Resp_En;
            sBus.SendMsgToUSB(new CanMsg { id = UserConfig.CANID_UDS_REQ, dlc = 8, data = 0x017102 });
            bool proceeded = VirtualEcu.WaitFor(() => UDS.UDS_Resp_En == UDS_Resp_En_t.UDS_PROCEED_E);
            UDS.Deinit();
            UsbDevice.Unplug();

            Assert.Equal(UDS_Resp_En_t.UDS_IDLE_E, afterOwnFrame);
            Assert.True(proceeded);
        }
    }
}
