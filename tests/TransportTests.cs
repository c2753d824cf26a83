/*
 * Exercises I15765_TP and the VectorDriver receive path on the XL virtual bus, with a VirtualEcu
 * per test that also runs UDS.Init. Outgoing requests are checked frame by frame as the ECU reads
 * them. Incoming answers are injected by the ECU or by calling VectorDriver.ReceiveCallBack
 * directly, and UDS.UDS_Resp_En shows whether an answer reached UDS, so it is reset to idle before
 * each check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using vxlapi_NET20;
using Xunit;

namespace UDS_FLASHER.Tests
{
    /// <summary>
    /// I15765_TP over the Vector XL interface, joined by UDS.Init, with the ECU on the virtual bus.
    /// </summary>
    public class TransportTests : IDisposable
    {
        private readonly VirtualEcu ecu = new VirtualEcu();

        public void Dispose()
        {
            ecu.Dispose();
        }

        private static List<byte> Bytes(int count)
        {
            // Counting bytes make payloads easy to match: Bytes(20) gives 1 to 20.
            return Enumerable.Range(1, count).Select(i => (byte)i).ToList();
        }

        [Fact]
        public void ShortRequestGoesOutAsSingleFrame()
        {
            I15765_TP.SendData(new List<byte> { 0x31, 0x01, 0xFF });

            // PCI 0x03 marks a single frame of three bytes; the rest of the 8-byte frame is zero.
            Assert.Equal(new byte[] { 0x03, 0x31, 0x01, 0xFF, 0, 0, 0, 0 }, ecu.Receive());
        }

        [Fact]
        public void LongRequestWaitsForFlowControlAndStopsOnOverflow()
        {
            List<byte> request = Bytes(20);
            I15765_TP.SendData(request);
            // For 20 bytes, the first frame 0x10 0x14 carries six data bytes, then nothing follows
            // until flow control arrives.
            Assert.Equal(new byte[] { 0x10, 0x14, 1, 2, 3, 4, 5, 6 }, ecu.Receive());
            Assert.Null(ecu.Receive(300));
            // Flow control 0x30 with block size 0 and separation 0 allows all frames; 0x21 and
            // 0x22 carry seven bytes each, so 6 + 7 + 7 = 20.
            ecu.Send(UserConfig.CANID_UDS_REQ, 0x30, 0x00, 0x00);
            Assert.Equal(new byte[] { 0x21, 7, 8, 9, 10, 11, 12, 13 }, ecu.Receive());
            Assert.Equal(new byte[] { 0x22, 14, 15, 16, 17, 18, 19, 20 }, ecu.Receive());

            I15765_TP.SendData(request);
            Assert.Equal(0x10, ecu.Receive()[0]);
            // 0x32 is overflow, so the sender stops after the first frame; the next SendData still
            // works normally.
            ecu.Send(UserConfig.CANID_UDS_REQ, 0x32, 0x00, 0x00);
            Assert.Null(ecu.Receive(300));

            I15765_TP.SendData(request);
            Assert.Equal(new byte[] { 0x10, 0x14, 1, 2, 3, 4, 5, 6 }, ecu.Receive());
            ecu.Send(UserConfig.CANID_UDS_REQ, 0x30, 0x00, 0x00);
            Assert.Equal(new byte[] { 0x21, 7, 8, 9, 10, 11, 12, 13 }, ecu.Receive());
            Assert.Equal(new byte[] { 0x22, 14, 15, 16, 17, 18, 19, 20 }, ecu.Receive());
        }

        [Fact]
        public void OnlyResponsesOnTheUdsIdAndChannelReachUds()
        {
            UDS.UDS_Resp_En = UDS_Resp_En_t.UDS_IDLE_E;
            ecu.Send(UserConfig.CANID_UDS_REQ + 1, 0x02, 0x71, 0x01);
            // Data 0x017102 lays out little-endian as 02 71 01, a valid single frame, yet on
            // channel 02 it is not passed to UDS, just like the frame on the wrong ID before it.
            VectorDriver.ReceiveCallBack(new CANMsg { ID = UserConfig.CANID_UDS_REQ, chNum = VectorDriver.CAN_CHANNEL_02, DLC = 8, Data = 0x017102 });
            Thread.Sleep(200);
            Assert.Equal(UDS_Resp_En_t.UDS_IDLE_E, UDS.UDS_Resp_En);

            ecu.Respond(0x71, 0x01);
            Assert.True(VirtualEcu.WaitFor(() => UDS.UDS_Resp_En == UDS_Resp_En_t.UDS_PROCEED_E));
        }

        [Fact]
        public void ResponsesReachUdsWhenItsChannelIsAssignedAnotherHardwareChannel()
        {
            // The default ECU is disposed first because the new ECU runs UDS.Init again.
            ecu.Dispose();
            XLDriver config = new XLDriver();
            // Swaps the hardware channels behind application channels 0 and 1 so the tool's
            // channel lines up with the ECU opened on mask 2; the finally block restores the
            // mapping.
            config.XL_SetApplConfig(UserConfig.VectorAppName, 0, 1, 0, 1, 1);
            config.XL_SetApplConfig(UserConfig.VectorAppName, 1, 1, 0, 0, 1);
            try
            {
                using (VirtualEcu ecuOnSecondChannel = new VirtualEcu(2))
                {
                    UDS.UDS_Resp_En = UDS_Resp_En_t.UDS_IDLE_E;
                    ecuOnSecondChannel.Respond(0x71, 0x01);
                    Assert.True(VirtualEcu.WaitFor(() => UDS.UDS_Resp_En == UDS_Resp_En_t.UDS_PROCEED_E));
                }
            }
            finally
            {
                config.XL_SetApplConfig(UserConfig.VectorAppName, 0, 1, 0, 0, 1);
                config.XL_SetApplConfig(UserConfig.VectorAppName, 1, 1, 0, 1, 1);
            }
        }

        [Fact]
        public void MultiFrameResponseIsReassembledOnce()
        {
            UDS.UDS_Resp_En = UDS_Resp_En_t.UDS_IDLE_E;
            // 0x71 followed by 1 to 19 makes 20 bytes.
            byte[] response = new byte[] { 0x71 }.Concat(Bytes(19)).ToArray();
            ecu.Send(UserConfig.CANID_UDS_REQ, new byte[] { 0x10, 0x14 }.Concat(response.Take(6)).ToArray());
            byte[] flowControl = ecu.Receive();
            Assert.Equal(0x30, flowControl[0]);
            for (int offset = 6; offset < response.Length; offset += 7)
            {
                // Offsets 6 and 13 give sequence bytes 0x21 and 0x22, each with seven bytes; the
                // sleep honours the separation time from the tool's flow control.
                ecu.Send(UserConfig.CANID_UDS_REQ, new[] { (byte)(0x21 + (offset / 7)) }.Concat(response.Skip(offset).Take(7)).ToArray());
                Thread.Sleep(flowControl[2]);
            }

            Assert.True(VirtualEcu.WaitFor(() => UDS.UDS_Resp_En == UDS_Resp_En_t.UDS_PROCEED_E));
            Assert.Equal(response, UDS.ResponseBuff);
            UDS.UDS_Resp_En = UDS_Resp_En_t.UDS_IDLE_E;
            // A stray consecutive frame after completion must not deliver the response again.
            ecu.Send(UserConfig.CANID_UDS_REQ, 0x24, 0, 0, 0, 0, 0, 0, 0);
            Thread.Sleep(200);
            Assert.Equal(UDS_Resp_En_t.UDS_IDLE_E, UDS.UDS_Resp_En);
        }

        [Fact]
        public void VectorCallbacksAreKeyedByChannelAndId()
        {
            int calls = 0;
            // Both handlers for the same ID and channel run, giving 1 + 10 = 11; the same ID on
            // channel 01 calls neither, and unregistering removes both.
            VectorDriver.RegisterRxCallBack(0x123, msg => calls++, VectorDriver.CAN_CHANNEL_02);
            VectorDriver.RegisterRxCallBack(0x123, msg => calls += 10, VectorDriver.CAN_CHANNEL_02);

            VectorDriver.ReceiveCallBack(new CANMsg { ID = 0x123, chNum = VectorDriver.CAN_CHANNEL_02 });
            VectorDriver.ReceiveCallBack(new CANMsg { ID = 0x123, chNum = VectorDriver.CAN_CHANNEL_01 });
            Assert.Equal(11, calls);

            VectorDriver.UnRegisterRxCallBack(0x123, VectorDriver.CAN_CHANNEL_02);
            VectorDriver.ReceiveCallBack(new CANMsg { ID = 0x123, chNum = VectorDriver.CAN_CHANNEL_02 });
            Assert.Equal(11, calls);
        }
    }
}
