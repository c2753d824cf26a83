/*
 * Splits outgoing UDS messages into CAN frames and rebuilds incoming ones, using the ISO 15765-2
 * single, first, consecutive and flow-control frame types. DecomposeResponse unpacks each received
 * 8-byte payload into a shared request buffer and raises a flag. I15765_NLThreadFunc must be
 * polled to decode that frame: it delivers single frames, rebuilds multi-frame messages, answers a
 * first frame with flow control, and updates the send state from incoming flow control. Outgoing,
 * SendData only stages a message, and each later PrepareFrame call sends at most one frame through
 * the Vector XL or sBus sender picked by MainWindow.CAN_Driver_En. All buffers, counters and
 * states are static and shared by both directions.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Collections.Generic;
using System.Text;
using sBusDriver;
using System.Windows;
using MessageBox = System.Windows.MessageBox;


namespace UDS_FLASHER
{
    public static class I15765_TP
    {

        public const int MAX_LENGTH_BUFFER = 4096;
        /// <summary>
        /// Receives each raw 8-byte payload from DecomposeResponse; I15765_NLThreadFunc copies it
        /// out and clears it before decoding.
        /// </summary>
        public static byte[] i15765_tp_requestBuff = new byte[MAX_LENGTH_BUFFER];
        public static byte[] i15765_tp_responseBuff = new byte[MAX_LENGTH_BUFFER];
        public const byte RESP = 0x40;
        private const byte PADDING = 0x55;
        private const int BYTESPERFRAME = 8;
        /// <summary>
        /// Set by DecomposeResponse and cleared by I15765_NLThreadFunc, so each flagged frame is
        /// decoded once; a second frame arriving before the next poll overwrites the first in the
        /// request buffer.
        /// </summary>
        public static bool requestIndication_b = false;
        public static byte[] i15765_nlrequestBuff = new byte[MAX_LENGTH_BUFFER];
        /// <summary>
        /// Holds the outgoing message staged by SendData; PrepareFrame slices it into frames and
        /// clears it once the message has been sent.
        /// </summary>
        public static byte[] i15765_nlrespBuff = new byte[MAX_LENGTH_BUFFER];
        public const byte DCAN_PCI_SF = 0x00;
        public const byte DCAN_PCI_FF = 0x10;
        public const byte DCAN_PCI_CF = 0x20;
        public const byte DCAN_PCI_FC = 0x30;
        public const byte DCAN_FC_CTS = 0x00;
        public const byte DCAN_FC_WAIT = 0x01;
        public const byte DCAN_FC_OVERFLOW = 0x02;
        public const byte HIGHER_NIBBLE_MASK = 0xF0;
        public const byte LOWER_NIBBLE_MASK = 0x0F;
        /// <summary>
        /// Selects which frame kind PrepareFrame sends next: SF for up to 7 bytes, otherwise FF
        /// followed by CF frames.
        /// </summary>
        public static I15765_TP_Frame_En_t I15765_TP_Frame;
        private static int I15765_TP_BufferLen = 0;
        /// <summary>
        /// Rebuilds an incoming multi-frame message and is sized from the first frame's length. It
        /// is null when no message is in progress, so stray consecutive frames are ignored.
        /// </summary>
        private static byte[] buffer_u8;
        private static byte seqNum = 0;
        private static int resplen = 0;
        private static int responselistOffset = 0;
        private static int responselistRem = 0;
        private static int count = 0;
        private static int responselistLen = 0;
        /// <summary>
        /// Consecutive frames still to send after a first frame; reaching zero resets the send
        /// counters.
        /// </summary>
        private static int NumFrames = 0;
        public static int TotalFrames = 0;
        public static UInt16 bufferindex_u16 = 0;
        public static UInt16 bufferlength_u16 = 0;
        public static UInt16 datatoRxTx_u16 = 0;
        public static byte SNCtr_u8 = 0;
        public static byte NumofConFramesServer = 0;
        public static I15765_TP_State_En_t I15765_TP_State = I15765_TP_State_En_t.I15765_ST_IDLE_E;
        private static int total_bytes_u32 = 0;
        private static int buffer_index_u32 = 0;
        private static int bytes_recv_u32 = 0;
        private static int bytes_pend_u32 = 0;
        /// <summary>
        /// Unpacks the 64-bit data field into 8 bytes in machine byte order, which reverses the
        /// BitConverter.ToUInt64 packing in the senders, so byte 0 is the PCI byte.
        /// </summary>
        public static void DecomposeResponse(CANFrame ReqMsg)
        {
            byte[] dataArray = BitConverter.GetBytes(ReqMsg.msg.data);

            Buffer.BlockCopy(dataArray, 0, i15765_tp_requestBuff, 0, dataArray.Length);
            requestIndication_b = true;
        }
        /// <summary>
        /// Same unpacking for the Vector XL message type.
        /// </summary>
        public static void DecomposeResponse(CANMsg ReqMsg)
        {
            byte[] dataArray = BitConverter.GetBytes(ReqMsg.Data);
            Buffer.BlockCopy(dataArray, 0, i15765_tp_requestBuff, 0, dataArray.Length);
            requestIndication_b = true;
        }

        /// <summary>
        /// Does nothing unless a new frame was flagged. The whole buffer is copied and the source
        /// cleared, so the next DecomposeResponse writes into zeros.
        /// </summary>
        public static void I15765_NLThreadFunc()
        {
            if (requestIndication_b)
            {
                requestIndication_b = false;
                Buffer.BlockCopy(i15765_tp_requestBuff, 0, i15765_nlrequestBuff, 0, MAX_LENGTH_BUFFER * sizeof(byte));
                Array.Clear(i15765_tp_requestBuff, 0, MAX_LENGTH_BUFFER);
                // Decompose pci type and step to handle single/multiframe accordingly
                byte pciType_u8 = (byte)(i15765_nlrequestBuff[0] & HIGHER_NIBBLE_MASK);
                byte step_u8 = (byte)(i15765_nlrequestBuff[0] & LOWER_NIBBLE_MASK);
                byte MaxDataLength_u8 = 7;
                UInt16 dataLen_u16 = 0;
                switch (pciType_u8)
                {
                    case DCAN_PCI_SF:
                        // A single-frame length of 0 or above 7 cannot fit in one frame, so the
                        // frame is dropped.
                        if ((step_u8 == 0) || (step_u8 > MaxDataLength_u8))
                        {
                            return;
                        }
                        // The PCI high nibble is zero in this case, so the whole byte equals the
                        // length; for 0x03, three data bytes starting at offset 1 are handed on.
                        int size = i15765_nlrequestBuff[0];
                        byte[] SFData = new byte[size];
                        Buffer.BlockCopy(i15765_nlrequestBuff, 1, SFData, 0, size); // removing PCI byte from data
                        processFrame(SFData, step_u8);
                        break;
                    case DCAN_PCI_FF:
                        // The length has 12 bits: the low nibble of byte 0 is the high part and
                        // byte 1 is the low part, so 0x10 0x14 gives 20.
                        dataLen_u16 = (UInt16)(step_u8 << 8);
                        dataLen_u16 = (UInt16)(dataLen_u16 | i15765_nlrequestBuff[1]);

                        // A length of 7 or less belongs in a single frame, so such a first frame
                        // is dropped; this also keeps the 7-byte copy below inside buffer_u8.
                        if (dataLen_u16 <= MaxDataLength_u8)
                        {
                            return;
                        }
                        buffer_u8 = new byte[dataLen_u16];
                        total_bytes_u32 = dataLen_u16;
                        // Seven bytes are copied, but the index is set to 6, the number of data
                        // bytes a first frame carries after its two length bytes. The first
                        // consecutive frame therefore overwrites the seventh copied byte.
                        Buffer.BlockCopy(i15765_nlrequestBuff, 2, buffer_u8, 0, MaxDataLength_u8);
                        buffer_index_u32 = (MaxDataLength_u8 - 1);
                        SNCtr_u8 = 0x01;
                        // After a 50 ms pause, a clear-to-send flow control asks the sender to
                        // continue with consecutive frames.
                        Thread.Sleep(50);
                        SendFlowControl();
                        break;
                    case DCAN_PCI_CF:
                        if (buffer_u8 == null)
                        {
                            return;
                        }
                        SNCtr_u8++;

                        // Each consecutive frame adds at most 7 bytes; for a 20-byte message the
                        // index goes 6, 13, 20, and the second frame takes only the remaining 7.
                        bytes_pend_u32 = Math.Min(MaxDataLength_u8, total_bytes_u32 - buffer_index_u32);
                        // A negative or oversized copy range drops the frame instead of letting
                        // BlockCopy throw.
                        if ((bytes_pend_u32 < 0) ||
                            (buffer_index_u32 < 0) ||
                            (buffer_index_u32 + bytes_pend_u32 > buffer_u8.Length) ||
                            (1 + bytes_pend_u32 > i15765_nlrequestBuff.Length))
                        {
                            return;
                        }
                        Buffer.BlockCopy(i15765_nlrequestBuff, 1, buffer_u8, buffer_index_u32, bytes_pend_u32);
                        buffer_index_u32 = buffer_index_u32 + bytes_pend_u32;
                        bytes_recv_u32 = buffer_index_u32;
                        // A completed message is handed on once; later consecutive frames have
                        // nothing to append to.
                        if (total_bytes_u32 == bytes_recv_u32)
                        {
                            processFrame(buffer_u8, (UInt16)buffer_u8.Length);
                            buffer_u8 = null;
                        }
                        break;

                    case DCAN_PCI_FC:
                        switch (step_u8)
                        {
                            // Clear-to-send moves the state to FC_RECV, which lets PrepareFrame
                            // start sending consecutive frames; byte 1 is stored as the server's
                            // block size.
                            case DCAN_FC_CTS:
                                NumofConFramesServer = i15765_nlrequestBuff[1];// number of consecutive frames the server will expect from the client 
                                I15765_TP_State = I15765_TP_State_En_t.I15765_ST_FC_RECV_E;
                                break;
                            // Wait leaves the state unchanged, so PrepareFrame keeps holding in
                            // WAIT_FC.
                            case DCAN_FC_WAIT:
                                break;
                            // Overflow sets the error state, in which PrepareFrame sends nothing
                            // more.
                            case DCAN_FC_OVERFLOW:
                                I15765_TP_State = I15765_TP_State_En_t.I15765_ST_ERROR_E;
                                break;
                        }
                        break;
                    default:
                        break;

                }
            }
        }

        /// <summary>
        /// Passes a complete payload, with its PCI bytes removed, to the UDS layer.
        /// </summary>
        public static void processFrame(byte[] dataBuff, UInt16 dataLen)
        {
            UDS.processresponse(dataBuff, dataLen);
          
          
        }

        /// <summary>
        /// Stages a response but does not transmit it; PrepareFrame does the sending. More than 7
        /// bytes need several frames, so a first frame is selected; otherwise a single frame is.
        /// Resetting the offset and sequence number starts a fresh message.
        /// </summary>
        public static void SendData(List<byte> resplist)
        {
            
                Buffer.BlockCopy(resplist.ToArray(), 0, i15765_nlrespBuff, 0, resplist.Count);
                I15765_TP_BufferLen = resplist.Count;
                resplen = I15765_TP_BufferLen;
                responselistOffset = 0;
                seqNum = 0;
            if (resplen > 7)
            {
                responselistLen = I15765_TP_BufferLen;
                I15765_TP_Frame = I15765_TP_Frame_En_t.I15765_FF_E;
            }
            else
            {
                I15765_TP_Frame = I15765_TP_Frame_En_t.I15765_SF_E;
            }
            I15765_TP_State = I15765_TP_State_En_t.I15765_ST_SEND_MSG_E;
        }

        /// <summary>
        /// Sends at most one frame per call, and only in the SEND_MSG or FC_RECV state, so it must
        /// be called repeatedly. After a first frame it waits in WAIT_FC until a clear-to-send flow
        /// control arrives through I15765_NLThreadFunc.
        /// </summary>
        public static void PrepareFrame()
        {
            if (I15765_TP_State_En_t.I15765_ST_SEND_MSG_E == I15765_TP_State ||
                I15765_TP_State_En_t.I15765_ST_FC_RECV_E == I15765_TP_State)
            {
                switch (I15765_TP_Frame)
                {
                    case I15765_TP_Frame_En_t.I15765_SF_E: //reporting SF event
                        byte[] data = new byte[8];
                        // The single-frame PCI has a zero high nibble, so this byte is just the
                        // length.
                        data[0] = (byte)(I15765_TP_BufferLen);
                        Buffer.BlockCopy(i15765_nlrespBuff, 0, data, 1, 7);
                        if (CAN_Driver_En_t.CAN_DRV_VECTOR_XL_E == MainWindow.CAN_Driver_En)
                        {
                            SendVectorXLMsg(data);
                        }
                        else
                        {
                            SendSBusMsg(data);
                        }
                        I15765_TP_BufferLen = 0;
                        Array.Clear(i15765_nlrespBuff, 0, MAX_LENGTH_BUFFER);
                        I15765_TP_State = I15765_TP_State_En_t.I15765_ST_IDLE_E;
                        break;
                    case I15765_TP_Frame_En_t.I15765_FF_E:   //handling FF events
                        byte[] datarsp = new byte[8];
                        // The type 0x10 shares byte 0 with the top 4 bits of the 12-bit length,
                        // and byte 1 holds the low 8 bits; 300 bytes gives 0x11 0x2C.
                        datarsp[0] = (byte)(DCAN_PCI_FF | (resplen >> 8));
                        datarsp[1] = (byte)(resplen & 0xFF);
                        Buffer.BlockCopy(i15765_nlrespBuff, responselistOffset, datarsp, 2, 6);
                        responselistOffset += 6;
                        responselistRem = responselistLen - 6;
                        // The sequence number becomes 1, so the first consecutive frame is
                        // numbered 1.
                        seqNum++;
                        if (CAN_Driver_En_t.CAN_DRV_VECTOR_XL_E == MainWindow.CAN_Driver_En)
                        {
                            SendVectorXLMsg(datarsp);
                        }
                        else
                        {
                            SendSBusMsg(datarsp);
                        }
                        TotalFrames += 1;
                        I15765_TP_Frame = I15765_TP_Frame_En_t.I15765_CF_E;
                        I15765_TP_State = I15765_TP_State_En_t.I15765_ST_WAIT_FC_E;
                        // Divides the bytes left after the first frame's 6 by 7 per frame,
                        // rounding up: 20 bytes leave 14, which is two frames; 21 bytes leave 15,
                        // which is three frames.
                        NumFrames = ((responselistLen - 6) % 7 == 0)
                            ? (responselistLen - 6) / 7
                            : (responselistLen - 6) / 7 + 1;
                        Thread.Sleep(50);
                        
                        break;
                    case I15765_TP_Frame_En_t.I15765_CF_E:
                        if (NumFrames != 0)
                        {
                            byte[] datafc = new byte[8];
                            // The sequence number wraps within the low nibble, so the sixteenth
                            // frame after the first frame is numbered 0.
                            datafc[0] = (byte)(DCAN_PCI_CF | (seqNum % 16));

                            // The last frame copies only what remains; the offset still advances
                            // by 7 because every earlier frame is full.
                            count = responselistRem > 7 ? 7 : responselistRem;
                            Buffer.BlockCopy(i15765_nlrespBuff, responselistOffset, datafc, 1, count);
                            responselistOffset += 7;
                            responselistRem = responselistLen - responselistOffset;
                            seqNum++;
                            if (CAN_Driver_En_t.CAN_DRV_VECTOR_XL_E == MainWindow.CAN_Driver_En)
                            {
                                SendVectorXLMsg(datafc);
                            }
                            else
                            {
                                SendSBusMsg(datafc);
                            }

                            TotalFrames += 1;
                            NumFrames -= 0x01;
                            // After the last frame the counters are reset, but the state stays
                            // FC_RECV with CF selected, so the next call takes the branch below
                            // and returns to idle.
                            if (NumFrames == 0)
                            {
                                seqNum = 0;
                                resplen = 0;
                                responselistOffset = 0;
                                responselistRem = 0;
                                count = 0;
                                responselistLen = 0;
                                NumFrames = 0;
                                Array.Clear(i15765_nlrespBuff, 0, MAX_LENGTH_BUFFER);
                            }
                        }
                        else
                        {
                            seqNum = 0;
                            resplen = 0;
                            responselistOffset = 0;
                            responselistRem = 0;
                            count = 0;
                            responselistLen = 0;
                            NumFrames = 0;
                            Array.Clear(i15765_nlrespBuff, 0, MAX_LENGTH_BUFFER);
                            I15765_TP_State = I15765_TP_State_En_t.I15765_ST_IDLE_E;
                            I15765_TP_Frame = I15765_TP_Frame_En_t.I15765_IDLE_E;
                        }
                        break;
                }
            }
        }

        public static void SendFlowControl()
        {
            List<byte> datacont = new List<byte>();
            // Builds a clear-to-send flow control with byte 1 set to zero, then pads it to 8 bytes
            // with 0x55: the loop runs from 2 to 7 and adds six bytes.
            datacont.Add(DCAN_PCI_FC | DCAN_FC_CTS);
            datacont.Add(0x00);
            if ((datacont.Count % BYTESPERFRAME) != 0)
            {
                for (int i = datacont.Count % BYTESPERFRAME; i < BYTESPERFRAME; i++)
                {
                    datacont.Add(PADDING);
                }
            }

            if (CAN_Driver_En_t.CAN_DRV_VECTOR_XL_E == MainWindow.CAN_Driver_En)
            {
                SendVectorXLMsg(datacont.ToArray());
            }
            else
            {
                SendSBusMsg(datacont.ToArray());
            }
        }
        /// <summary>
        /// Packs the first 8 bytes into the message's 64-bit data field in machine byte order, so
        /// the array needs at least 8 bytes; each caller here passes exactly 8. Returns false if
        /// sBus reports anything other than success.
        /// </summary>
        public static bool SendSBusMsg(byte[] dataArray)
        {
            CanMsg respmsg = new CanMsg();
            respmsg.id = UserConfig.CANID_UDS_RESP;
            respmsg.dlc = BYTESPERFRAME;
            respmsg.chNum = 0x01;
            respmsg.data = BitConverter.ToUInt64(dataArray, 0);
            if (sBus.SendMsgToUSB(respmsg) != sBus.ErrorStatus_En_t.SBUS_SUCCESS)
            {

                return false;
            }

            return true;
        }

        /// <summary>
        /// Same packing for the Vector XL driver; a nonzero result from SendMsgToECU counts as
        /// failure.
        /// </summary>
        public static bool SendVectorXLMsg(byte[] dataArray)
        {
            CANMsg respmsg = new CANMsg(); //xl_event
            respmsg.ID = UserConfig.CANID_UDS_RESP;
            respmsg.DLC = BYTESPERFRAME;
            respmsg.chNum = VectorDriver.CAN_CHANNEL_01;
            respmsg.Data = BitConverter.ToUInt64(dataArray, 0);
            if (VectorDriver.SendMsgToECU(respmsg) != 0)
            {
                return false;
            }

            return true;
        }
    }

   
}
