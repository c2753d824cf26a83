using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using vxlapi_NET20;

namespace UDS_FLASHER.Tests
{
    /// <summary>
    /// The ECU in the tests: its own port on a channel of the XL stand-in (channel 0 unless given),
    /// with the tool connected to it through UDS.Init. It reads the tool's frames on 0x7E0 and
    /// answers on 0x7E8.
    /// </summary>
    public sealed class VirtualEcu : IDisposable
    {
        private readonly XLDriver driver = new XLDriver();
        private readonly ulong channelMask;
        private int port = -1;

        public VirtualEcu(ulong channelMask = 1)
        {
            this.channelMask = channelMask;
            MainWindow.CAN_Driver_En = CAN_Driver_En_t.CAN_DRV_VECTOR_XL_E;
            if (!UDS.Init())
            {
                throw new InvalidOperationException("UDS.Init failed");
            }
            ulong permissionMask = channelMask;
            driver.XL_OpenPort(ref port, "ECU", channelMask, ref permissionMask, 1024, XLDefine.XL_InterfaceVersion.XL_INTERFACE_VERSION, (uint)XLDefine.XL_BusTypes.XL_BUS_TYPE_CAN);
            driver.XL_ActivateChannel(port, channelMask, (uint)XLDefine.XL_BusTypes.XL_BUS_TYPE_CAN, 0);
        }

        /// <summary>
        /// The next frame the tool sent on 0x7E0, or null when none comes within the timeout.
        /// </summary>
        public byte[] Receive(int timeoutMs = 2000)
        {
            XLClass.xl_event xlEvent = new XLClass.xl_event();
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < timeoutMs)
            {
                if (driver.XL_Receive(port, ref xlEvent) == XLClass.XLstatus.XL_SUCCESS)
                {
                    if (xlEvent.tagData.can_Msg.id == UserConfig.CANID_UDS_RESP)
                    {
                        return xlEvent.tagData.can_Msg.data;
                    }
                }
                else
                {
                    Thread.Sleep(1);
                }
            }
            return null;
        }

        public void Send(uint id, params byte[] data)
        {
            XLClass.xl_event_collection events = new XLClass.xl_event_collection(1);
            events.xlEvent[0].tag = (byte)XLDefine.XLevent_type.XL_TRANSMIT_MSG;
            events.xlEvent[0].tagData.can_Msg.id = id;
            events.xlEvent[0].tagData.can_Msg.dlc = 8;
            Array.Copy(data, events.xlEvent[0].tagData.can_Msg.data, data.Length);
            driver.XL_CanTransmit(port, channelMask, events);
        }

        /// <summary>
        /// A single-frame answer on 0x7E8.
        /// </summary>
        public void Respond(params byte[] payload)
        {
            Send(UserConfig.CANID_UDS_REQ, new[] { (byte)payload.Length }.Concat(payload).ToArray());
        }

        /// <summary>
        /// One whole request: a single frame, or a first frame, the ECU's flow control and the
        /// consecutive frames. Null when nothing comes within the timeout.
        /// </summary>
        public List<byte> ReceiveRequest(int timeoutMs = 2000)
        {
            byte[] frame = Receive(timeoutMs);
            if (frame == null)
            {
                return null;
            }
            if ((frame[0] & 0xF0) == 0x00)
            {
                return frame.Skip(1).Take(frame[0]).ToList();
            }
            int length = ((frame[0] & 0x0F) << 8) | frame[1];
            List<byte> request = frame.Skip(2).ToList();
            Send(UserConfig.CANID_UDS_REQ, 0x30, 0x00, 0x00);
            while (request.Count < length)
            {
                request.AddRange(Receive().Skip(1));
            }
            return request.Take(length).ToList();
        }

        public static bool WaitFor(Func<bool> condition, int timeoutMs = 2000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs)
                {
                    return false;
                }
                Thread.Sleep(1);
            }
            return true;
        }

        public void Dispose()
        {
            UDS.Deinit();
            driver.XL_CloseDriver();
        }
    }
}
