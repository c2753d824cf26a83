/*
 * Flashes an Intel HEX image to an ECU over UDS. Init routes the ECU's frames from the Vector or
 * SBUS interface into I15765_TP and starts a background thread that keeps the transport running.
 * processresponse records each answer in the shared static fields UDS_Resp_En, ResponseBuff and
 * NRC_u8, and SendRequest polls them. FlashHexFile checks the licence flags, turns the file into
 * one image with ReadHexFile, then lets DownloadImage run erase, request download, TransferData
 * blocks and transfer exit through SendRequest. Init must have succeeded before any request is
 * sent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using sBusDriver;


namespace UDS_FLASHER
{
    /// <summary>
    /// UDS layer: connects the chosen CAN interface to the I15765_TP transport, handles the ECU's
    /// responses and flashes an Intel HEX file with the download services.
    /// </summary>
    public static class UDS
    {
        /// <summary>
        /// Each "response pending" restarts this wait, so a slow ECU can take longer than 5 seconds
        /// in total.
        /// </summary>
        public const int RESPONSE_TIMEOUT_MS = 5000;
        /// <summary>
        /// The transport's first frame holds a 12-bit length, so a TransferData request (SID and
        /// block counter included) stays within 4095 bytes.
        /// </summary>
        public const int MAX_TRANSFER_DATA_LEN = 4093;

        /// <summary>
        /// Volatile because SendRequest's loop polls it while processresponse writes it, so each
        /// write is seen by the poll.
        /// </summary>
        public static volatile UDS_Resp_En_t UDS_Resp_En = UDS_Resp_En_t.UDS_IDLE_E;
        /// <summary>
        /// Replaced by a new array on every positive response, never filled in place. It starts
        /// empty, so the length checks in DownloadImage fail before any answer has arrived.
        /// </summary>
        public static byte[] ResponseBuff = new byte[0];
        public static byte NRC_u8 = 0;

        /// <summary>
        /// Null until the first successful Init. Deinit does not clear it, so later Init calls
        /// reuse the one running thread.
        /// </summary>
        private static Thread transportThread;

        /// <summary>
        /// Connects the interface in MainWindow.CAN_Driver_En so that the ECU's frames on
        /// CANID_UDS_REQ reach the transport, and starts the transport thread once. Returns false
        /// when the SBUS adapter can't be opened.
        /// </summary>
        public static bool Init()
        {
            // Every other value, CAN_DRV_NONE_E included, takes the SBUS branch.
            if (CAN_Driver_En_t.CAN_DRV_VECTOR_XL_E == MainWindow.CAN_Driver_En)
            {
                VectorDriver.Init();
                VectorDriver.AddToAcceptanceFilterByID(UserConfig.CANID_UDS_REQ);
                // On this path the acceptance filter selects the ID, so frames go straight to the
                // transport. The SBUS path has to filter in SBusRxCallback instead.
                VectorDriver.RegisterRxCallBack(UserConfig.CANID_UDS_REQ, I15765_TP.DecomposeResponse, VectorDriver.CAN_CHANNEL_01);
            }
            else if (!sBus.Init(SBusRxCallback))
            {
                // Returning here means no transport thread is started.
                return false;
            }

            if (transportThread == null)
            {
                // The loop never ends. Marking the thread as background keeps it from holding the
                // process open.
                transportThread = new Thread(TransportThreadFunc);
                transportThread.IsBackground = true;
                transportThread.Start();
            }
            return true;
        }

        public static void Deinit()
        {
            if (CAN_Driver_En_t.CAN_DRV_VECTOR_XL_E == MainWindow.CAN_Driver_En)
            {
                VectorDriver.UnRegisterRxCallBack(UserConfig.CANID_UDS_REQ, VectorDriver.CAN_CHANNEL_01);
                VectorDriver.Cleanup();
            }
            else
            {
                sBus.Deinit();
            }
        }

        /// <summary>
        /// The adapter passes on every frame on the bus, the tool's own ones too.
        /// </summary>
        private static void SBusRxCallback(CANFrame frame)
        {
            // Frames with any other ID are dropped, including the tool's own requests.
            if (frame.msg.id == UserConfig.CANID_UDS_REQ)
            {
                I15765_TP.DecomposeResponse(frame);
            }
        }

        private static void TransportThreadFunc()
        {
            while (true)
            {
                // Each pass runs one network-layer step, then prepares outgoing frames, then
                // sleeps about 1 ms.
                I15765_TP.I15765_NLThreadFunc();
                I15765_TP.PrepareFrame();
                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// Keeps a positive response; a negative one keeps its NRC and means either "response
        /// pending" or failure.
        /// </summary>
        public static void processresponse(byte[] dataBuff, UInt16 dataLen)
        {
            // Byte 0 is the response SID. Only these four positive responses and the negative one
            // change state. Any other SID leaves UDS_Resp_En as it was, so SendRequest keeps
            // waiting.
            switch (dataBuff[0])
            {
                case (byte)UserConfig.RESP_FOR_SID_31:
                case (byte)UserConfig.RESP_FOR_SID_34:
                case (byte)UserConfig.RESP_FOR_SID_36:
                case (byte)UserConfig.RESP_FOR_SID_37:
                    // Only dataLen bytes are copied, so ResponseBuff.Length equals the response
                    // length that DownloadImage checks.
                    byte[] response = new byte[dataLen];
                    Buffer.BlockCopy(dataBuff, 0, response, 0, dataLen);
                    // The buffer is set before the state. A poller that sees PROCEED therefore
                    // already sees this response.
                    ResponseBuff = response;
                    UDS_Resp_En = UDS_Resp_En_t.UDS_PROCEED_E;
                    break;
                case (byte)UserConfig.RESP_FOR_NEG:
                    // A negative response is 0x7F, the rejected SID, then the NRC, so the NRC is
                    // byte 2.
                    NRC_u8 = dataBuff[2];
                    UDS_Resp_En = (NRC.RESPONSE_PENDING == NRC_u8) ? UDS_Resp_En_t.UDS_RESPONSE_PENDING_E : UDS_Resp_En_t.UDS_OPERATION_FAIL;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Sends one request and waits for its response; a "response pending" restarts the wait.
        /// </summary>
        public static int SendRequest(List<byte> request)
        {
            // Set before sending, so a PROCEED left over from an earlier request is not taken as
            // this request's answer.
            UDS_Resp_En = UDS_Resp_En_t.UDS_RESPONSE_WAIT_PENDING_E;
            I15765_TP.SendData(request);
            DateTime deadline = DateTime.Now.AddMilliseconds(RESPONSE_TIMEOUT_MS);
            while (DateTime.Now < deadline)
            {
                switch (UDS_Resp_En)
                {
                    case UDS_Resp_En_t.UDS_PROCEED_E:
                        return TestServerReturn.SUCCESS;
                    case UDS_Resp_En_t.UDS_OPERATION_FAIL:
                        return TestServerReturn.FAIL_INVALIDRESPONSE;
                    case UDS_Resp_En_t.UDS_RESPONSE_PENDING_E:
                        // Returns to waiting with a fresh deadline. For example, a pending reply
                        // at 4.9 s allows another full 5 s.
                        UDS_Resp_En = UDS_Resp_En_t.UDS_RESPONSE_WAIT_PENDING_E;
                        deadline = DateTime.Now.AddMilliseconds(RESPONSE_TIMEOUT_MS);
                        break;
                }
                Thread.Sleep(1);
            }
            return TestServerReturn.FAIL_TIMEOUT;
        }

        /// <summary>
        /// Reads an Intel HEX file into one image from its lowest to its highest data address,
        /// gaps filled with 0xFF.
        /// </summary>
        public static int ReadHexFile(string path, out uint startAddress, out byte[] image)
        {
            startAddress = 0;
            image = null;
            if (!File.Exists(path))
            {
                return TestServerReturn.FAIL_FILENOTFOUND;
            }

            T_HEX_RECORD record = new T_HEX_RECORD();
            // Starting at the maximum lets the first data record's address become the minimum.
            record.MinAddress = uint.MaxValue;
            // Each data record's address and its bytes as read (length, address, type, data, checksum).
            List<KeyValuePair<uint, byte[]>> dataRecords = new List<KeyValuePair<uint, byte[]>>();
            foreach (string line in File.ReadAllLines(path))
            {
                byte[] bytes;
                try
                {
                    // A valid line is ':' plus an even count of hex digits, so its total length is
                    // odd. The shortest is 11 characters: length, two address bytes, type and
                    // checksum.
                    if (!line.StartsWith(":") || (line.Length < 11) || (line.Length % 2 == 0))
                    {
                        return TestServerReturn.FAIL_INVALIDINPUT;
                    }
                    // For example, a 19-character line gives 9 bytes. That is 4 header bytes, 4
                    // data bytes and a checksum, which matches RecDataLen 4 + 5.
                    bytes = new byte[(line.Length - 1) / 2];
                    for (int i = 0; i < bytes.Length; i++)
                    {
                        bytes[i] = Convert.ToByte(line.Substring(1 + (2 * i), 2), 16);
                    }
                }
                catch (FormatException)
                {
                    return TestServerReturn.FAIL_INVALIDINPUT;
                }

                // Every byte including the checksum is summed, and the low byte of the total must
                // be zero.
                int sum_u8 = 0;
                foreach (byte b in bytes)
                {
                    sum_u8 += b;
                }
                record.RecDataLen = bytes[0];
                record.Address = (uint)((bytes[1] << 8) | bytes[2]);
                record.RecType = bytes[3];
                record.CheckSum = bytes[bytes.Length - 1];
                if ((bytes.Length != record.RecDataLen + 5) || ((sum_u8 & 0xFF) != 0))
                {
                    return TestServerReturn.FAIL_INVALIDINPUT;
                }

                if ((record.RecType == 0x00) && (record.RecDataLen > 0))
                {
                    // The extended addresses persist across records because record is reused. For
                    // example, ExtLinAddress 0x0800 with Address 0x1000 gives 0x08001000.
                    uint address = (record.ExtLinAddress << 16) + (record.ExtSegAddress << 4) + record.Address;
                    dataRecords.Add(new KeyValuePair<uint, byte[]>(address, bytes));
                    record.MinAddress = Math.Min(record.MinAddress, address);
                    // MaxAddress is inclusive: the last byte of this record.
                    record.MaxAddress = Math.Max(record.MaxAddress, address + record.RecDataLen - 1);
                }
                else if (record.RecType == 0x01)
                {
                    // The end-of-file record stops reading, so any later lines are ignored.
                    break;
                }
                else if (record.RecType == 0x02)
                {
                    record.ExtSegAddress = (uint)((bytes[4] << 8) | bytes[5]);
                }
                else if (record.RecType == 0x04)
                {
                    record.ExtLinAddress = (uint)((bytes[4] << 8) | bytes[5]);
                }
            }

            if (dataRecords.Count == 0)
            {
                return TestServerReturn.FAIL_INVALIDINPUT;
            }
            // The image spans MinAddress to MaxAddress inclusive. Bytes no record covers stay
            // 0xFF.
            image = new byte[record.MaxAddress - record.MinAddress + 1];
            for (int i = 0; i < image.Length; i++)
            {
                image[i] = 0xFF;
            }
            foreach (KeyValuePair<uint, byte[]> entry in dataRecords)
            {
                // Offset 4 skips the header, and Length - 5 drops the header and the checksum.
                // Records are copied in file order, so where two overlap the later one wins.
                Buffer.BlockCopy(entry.Value, 4, image, (int)(entry.Key - record.MinAddress), entry.Value.Length - 5);
            }
            startAddress = record.MinAddress;
            return TestServerReturn.SUCCESS;
        }

        /// <summary>
        /// Flashes the file behind the licence check: erase, request download, the image in
        /// TransferData blocks, transfer exit. The first failure ends it with its code.
        /// </summary>
        public static int FlashHexFile(string path)
        {
            // Stays ACCESSDENIED when the licence is blocked or neither a trial nor a full licence
            // is active.
            int result = TestServerReturn.FAIL_ACCESSDENIED;
            if (!MainWindow.IsLicense_Blocked && (CommonUtils.IsTrailVersionActive || CommonUtils.IsFullVersionActive))
            {
                uint startAddress;
                byte[] image;
                result = ReadHexFile(path, out startAddress, out image);
                if (TestServerReturn.SUCCESS == result)
                {
                    result = DownloadImage(startAddress, image);
                }
            }
            // Leaves a final completed or failed state in UDS_Resp_En whatever step ended the
            // flash.
            UDS_Resp_En = (TestServerReturn.SUCCESS == result) ? UDS_Resp_En_t.UDS_OPERATION_COMP_E : UDS_Resp_En_t.UDS_OPERATION_FAIL;
            return result;
        }

        private static int DownloadImage(uint startAddress, byte[] image)
        {
            // addressAndLengthFormatIdentifier 0x44: 4 address bytes and 4 size bytes, MSB first.
            List<byte> addressAndSize = new List<byte>();
            addressAndSize.AddRange(ToBigEndian(startAddress));
            addressAndSize.AddRange(ToBigEndian((uint)image.Length));

            // RoutineControl startRoutine (0x01) for routine 0xFF00, followed by the 0x44 format
            // and the same address and size sent in the download request.
            List<byte> request = new List<byte> { SERVICE_ID.ROUTINE_CNTRL, 0x01, 0xFF, 0x00, 0x44 };
            request.AddRange(addressAndSize);
            int result = SendRequest(request);
            if (TestServerReturn.SUCCESS != result)
            {
                return result;
            }

            // dataFormatIdentifier 0x00 means the image is sent as plain bytes.
            request = new List<byte> { SERVICE_ID.REQUEST_DOWNLOAD, 0x00, 0x44 };
            request.AddRange(addressAndSize);
            result = SendRequest(request);
            if (TestServerReturn.SUCCESS != result)
            {
                return result;
            }
            // The high nibble of the lengthFormatIdentifier gives the size of
            // maxNumberOfBlockLength, which counts the SID and the block counter too.
            int lengthSize = ResponseBuff.Length > 1 ? (ResponseBuff[1] >> 4) : 0;
            // For example, a response of 74 20 0F FF gives lengthSize 2 and maxBlockLen 0x0FFF =
            // 4095, so blockDataLen is min(4093, 4093) = 4093.
            int maxBlockLen = 0;
            for (int i = 0; (i < lengthSize) && (2 + i < ResponseBuff.Length); i++)
            {
                maxBlockLen = (maxBlockLen << 8) | ResponseBuff[2 + i];
            }
            // Below 3 there would be no room for data after the SID and the counter.
            if (maxBlockLen < 3)
            {
                return TestServerReturn.FAIL_INVALIDRESPONSE;
            }
            int blockDataLen = Math.Min(maxBlockLen - 2, MAX_TRANSFER_DATA_LEN);

            // The counter starts at 1. As a byte it wraps from 255 to 0 on the increment.
            byte blockCounter = 1;
            for (int offset = 0; offset < image.Length; offset += blockDataLen)
            {
                request = new List<byte> { SERVICE_ID.TRANSFER_DATA, blockCounter };
                request.AddRange(new ArraySegment<byte>(image, offset, Math.Min(blockDataLen, image.Length - offset)));
                result = SendRequest(request);
                if (TestServerReturn.SUCCESS != result)
                {
                    return result;
                }
                // The ECU must echo the block counter in byte 1 of its response.
                if ((ResponseBuff.Length < 2) || (ResponseBuff[1] != blockCounter))
                {
                    return TestServerReturn.FAIL_INVALIDSEQNUM;
                }
                blockCounter++;
            }

            return SendRequest(new List<byte> { SERVICE_ID.REQUEST_TRANSFER_EXIT });
        }

        private static byte[] ToBigEndian(uint value)
        {
            // Most significant byte first. For example, 0x08001000 becomes 08 00 10 00.
            return new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }
    }
}
