/*
 * Drives a Vector XL CAN interface through the vxlapi_NET20 wrapper, with two application channels
 * sharing one static port. Init opens the driver and checks that both channels of the application
 * name are assigned. It then opens one port over both channel masks, sets the bit rates, activates
 * the channels and starts a background receive thread. That thread waits on the driver's
 * notification event, drains queued frames and routes each plain data frame to the handlers
 * registered for its channel and ID. SendMsgToECU transmits on the chosen channel's mask, and
 * Cleanup stops the thread before deactivating the channels and closing the driver.
 */
using System;
using System.Collections.Generic;

using System.Threading;

using System.Runtime.InteropServices;
using vxlapi_NET20;


namespace UDS_FLASHER
{

    public static class VectorDriver
    {
        /// <summary>
        /// Handlers get a copy of the decoded frame on the receive thread, with ID stripped of flag
        /// bits and chNum set to CAN_CHANNEL_01 or CAN_CHANNEL_02.
        /// </summary>
        public delegate void DelegateCANDrvRxCallback(CANMsg msg);

        /// <summary>
        /// These are application channel numbers, not hardware indexes: 0 pairs with accessMask0
        /// and 1 with accessMask1. The value is also shifted left by 29 to form dispatch keys.
        /// </summary>
        public const uint CAN_CHANNEL_01 = 0;
        public const uint CAN_CHANNEL_02 = 1;

        /// <summary>
        /// The key is (channel &lt;&lt; 29) + ID, so one map serves both channels, and 29-bit IDs
        /// fit below bit 29. Each value can be a multicast delegate. Every access locks the
        /// dictionary itself.
        /// </summary>
        public static Dictionary<uint, DelegateCANDrvRxCallback> DictCANDrvDelegates = new Dictionary<uint, DelegateCANDrvRxCallback>();

        // Driver instance
        static XLDriver CANDriver = new XLDriver();
        // Application name which is displayed in VHWconf
        static String appName = UserConfig.VectorAppName;

        // Driverconfiguration
        static XLClass.xl_driver_config driverConfig = new XLClass.xl_driver_config();

        // Variables required by XLDriver
        static uint hwType = 0;
        /// <summary>
        /// Each XL_GetApplConfig call overwrites these, so after a read they describe only the
        /// channel read last.
        /// </summary>
        static uint hwIndex = 0;
        static uint hwChannel = 0;
        static uint busType = (uint)XLDefine.XL_BusTypes.XL_BUS_TYPE_CAN;
        static uint flags = 0;
        /// <summary>
        /// Stays -1 until XL_OpenPort in Init fills it; eventHandle stays -1 until
        /// XL_SetNotification fills it.
        /// </summary>
        static int portHandle = -1;
        static int eventHandle = -1;
        static ulong accessMask = 0;
        /// <summary>
        /// The per-channel masks select one channel for bit rate and transmit. accessMask is their
        /// union and is used for port-wide calls.
        /// </summary>
        static ulong accessMask0 = 0;
        static ulong accessMask1 = 0;
        static ulong permissionMask = 0;
        static ulong txMask = 0;

        static int channelIndex = 0;

        // Rx thread
        static Thread rxThread;
        /// <summary>
        /// Volatile so the receive thread sees Cleanup clearing it rather than a stale cached
        /// value.
        /// </summary>
        static volatile bool rxThreadRun_b = false;

        // Baudrate for VN1630
        public static uint Baudrate_Ch0 = UserConfig.Baudrate_ch1;
        /// <summary>
        /// Applied only inside Init; a change made afterwards takes effect only through
        /// ConfigureBaudrate.
        /// </summary>
        public static uint Baudrate_Ch1 = UserConfig.Baudrate_ch2;

        /// <summary>
        /// Both start with all ID bits set and are narrowed by AND with each added ID, e.g. 0x7FF
        /// &amp; 0x7E8 = 0x7E8, then &amp; 0x7E0 = 0x7E0.
        /// </summary>
        static UInt32 FilterCodeExt = 0x1FFFFFFF;
        static UInt32 FilterCodeStd = 0x7FF;


        /// <summary>
        /// Win32 wait on the notification handle, which ties the receive loop to Windows.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern int WaitForSingleObject(int handle, int timeOut);
        /// <summary>
        /// Only WAIT_TIMEOUT is tested; every other result, failure included, leads to a drain
        /// pass.
        /// </summary>
        enum WaitResults: int
        {
            WAIT_OBJECT_0 = 0,
            WAIT_ABANDONED = 0x0080,
            WAIT_TIMEOUT = 0x0102,
            INFINITE = 0xFFFF,
            WAIT_FAILED = 0x0FFFFFFF,
        }

        /*******************************************************************************
        * INITIALIZATION
        ******************************************************************************/
        [STAThread]
        public static void Init()
        {
            // The status of GetDriverConfig is not checked.
            XLClass.XLstatus xlStatus = CANDriver.XL_OpenDriver();

            // Nothing else can run without an open driver, so the status name is thrown to the
            // caller.
            if (XLClass.XLstatus.XL_SUCCESS != xlStatus)
            {
                throw new Exception(xlStatus.ToString());
            }

            xlStatus = CANDriver.XL_GetDriverConfig(ref driverConfig);
            CANDriver.VersionToString(driverConfig.dllVersion);

            for (int i = 0; i < driverConfig.channelCount; i++)
            {
                Console.WriteLine("\n                   [{0}] " + driverConfig.channel[i].name, i);
                Console.WriteLine("                    - Channel Mask    : " + driverConfig.channel[i].channelMask);
                Console.WriteLine("                    - Transceiver Name: " + driverConfig.channel[i].transceiverName);
                Console.WriteLine("                    - Serial Number   : " + driverConfig.channel[i].serialNumber);
            }

            // Both application channels must be assigned. Channel 1 is queried only when channel 0
            // succeeded, and the first failing status decides.
            XLClass.XLstatus r1 = CANDriver.XL_GetApplConfig(appName, 0, ref hwType, ref hwIndex, ref hwChannel, busType);
            XLClass.XLstatus r2 = (r1 != XLClass.XLstatus.XL_SUCCESS) ? r1 : CANDriver.XL_GetApplConfig(appName, 1, ref hwType, ref hwIndex, ref hwChannel, busType);
            if (r1 != XLClass.XLstatus.XL_SUCCESS || r2 != XLClass.XLstatus.XL_SUCCESS)
            {
                // Writes empty entries for both channels, then shows the configuration dialog.
                // Init then returns without a port, so portHandle stays -1 and no receive thread
                // runs.
                CANDriver.XL_SetApplConfig(appName, 0, 0, 0, 0, 0);
                CANDriver.XL_SetApplConfig(appName, 1, 0, 0, 0, 0);

                xlPrintAssignError();
                return;
            }

            // CHANNEL 0
            try
            {
                // Read again because the check above left channel 1's values in hwType, hwIndex
                // and hwChannel.
                xlStatus = CANDriver.XL_GetApplConfig(appName, 0, ref hwType, ref hwIndex, ref hwChannel, busType);
                accessMask = (ulong)CANDriver.XL_GetChannelMask((int)hwType, (int)hwIndex, (int)hwChannel);
                txMask = accessMask;
                accessMask0 = accessMask;

                xlPrintConfig();

                xlStatus = CANDriver.XL_GetApplConfig(appName, 1, ref hwType, ref hwIndex, ref hwChannel, busType);
                accessMask1 = (ulong)CANDriver.XL_GetChannelMask((int)hwType, (int)hwIndex, (int)hwChannel);
                // Union of both masks, e.g. 0x1 | 0x2 = 0x3, so one port and one activation cover
                // both channels.
                accessMask |= accessMask1;

                xlPrintConfig();

                permissionMask = accessMask;
                // Opens one port over both channels with a receive queue size of 1024;
                // permissionMask goes in and comes back by reference.
                CANDriver.XL_OpenPort(ref portHandle, appName, accessMask, ref permissionMask, 1024, XLDefine.XL_InterfaceVersion.XL_INTERFACE_VERSION, busType);

                // Bit rates are set only after the port exists, because ConfigureBaudrate needs
                // portHandle and the per-channel masks.
                ConfigureBaudrate(CAN_CHANNEL_01, Baudrate_Ch0);
                ConfigureBaudrate(CAN_CHANNEL_02, Baudrate_Ch1);
                CANDriver.XL_CanResetAcceptance(portHandle, accessMask, 0x00000002); //XL_CAN_STDID
                CANDriver.XL_CanResetAcceptance(portHandle, accessMask, 0x00000001); //XL_CAN_EXTID
                // Queues are flushed before activation so no earlier frames or pending transmits
                // carry over.
                CANDriver.XL_CanFlushTransmitQueue(portHandle, accessMask);
                CANDriver.XL_FlushReceiveQueue(portHandle);
                CANDriver.XL_ActivateChannel(portHandle, accessMask, busType, flags);
                // Links eventHandle to the receive queue with a level of 1, so the event is
                // signalled once an event is queued; RXThread waits on it.
                CANDriver.XL_SetNotification(portHandle, ref eventHandle, 1);
                // The receive thread runs in the background until Cleanup ends it.
                rxThreadRun_b = true;
                rxThread = new Thread(RXThread);
                rxThread.IsBackground = true;
                rxThread.Start();

            }
            catch
            {
                throw;
            }

        }

        public static int AddToAcceptanceFilterByID(UInt32 ID)
        {
            XLClass.XLstatus xlStatus = (XLClass.XLstatus)0xFF;

            // IDs that CommonUtils.IsExtendedCANID accepts only narrow FilterCodeExt and make no
            // driver call.
            if ((true == CommonUtils.IsExtendedCANID(ID)))
            {
                FilterCodeExt &= ID;
            }
            else
            {
                FilterCodeStd &= ID;
                // Opens the single-ID range ID..ID on both channels through accessMask.
                xlStatus = CANDriver.XL_CanAddAcceptanceRange(portHandle, accessMask, ID, ID);
            }

            // Returns 0 only when XL_CanAddAcceptanceRange ran and succeeded, otherwise -1.
            if (XLClass.XLstatus.XL_SUCCESS == xlStatus)
            {
                return 0;
            }
            else
            {
                return -1;
            }
        }

        /*******************************************************************************
        * POST-PROCESSING
        ******************************************************************************/
        public static void Cleanup()
        {
            // Exceptions are swallowed so shutdown goes on even if the driver was never opened.
            // The receive thread ends first, within its 1 s wait, before its port closes.
            try
            {
                rxThreadRun_b = false;
                rxThread?.Join();
                if (CANDriver != null)
                {
                    // Channels are deactivated on the port before the driver is closed.
                    CANDriver.XL_DeactivateChannel(portHandle, accessMask);
                    CANDriver.XL_CloseDriver();
                }
            }
            catch (Exception) { /* Nothing to do here... */ }
        }

        /*******************************************************************************
        * CONFIGURATION
        ******************************************************************************/
        public static int ConfigureBaudrate(uint ChannelNum, uint baudrate)
        {
            XLClass.XLstatus xlStatus = (XLClass.XLstatus)0xFF;

            // Any ChannelNum other than CAN_CHANNEL_01 selects the second channel's mask, e.g. 5
            // uses accessMask1.
            if (ChannelNum == CAN_CHANNEL_01)
            {
                xlStatus = CANDriver.XL_CanSetChannelBitrate(portHandle, accessMask0, baudrate);
            }
            else
            {
                xlStatus = CANDriver.XL_CanSetChannelBitrate(portHandle, accessMask1, baudrate);
            }

            if (XLClass.XLstatus.XL_SUCCESS == xlStatus)
            {
                return 0;
            }
            else
            {
                return -1;
            }
        }


        /// <summary>
        /// Looks up the global channel index for the hwType, hwIndex and hwChannel read last and
        /// stores it in channelIndex, which then indexes driverConfig.channel.
        /// </summary>
        private static void xlPrintConfig()
        {
            channelIndex = CANDriver.XL_GetChannelIndex((int)hwType, (int)hwIndex, (int)hwChannel);
            CANDriver.VersionToString(driverConfig.channel[channelIndex].driverVersion);
        }


        /// <summary>
        /// Prints the assignment hint, opens the driver's hardware configuration dialog, then
        /// blocks on Console.ReadLine until a line is read.
        /// </summary>
        private static void xlPrintAssignError()
        {
            Console.WriteLine(
                "\nPlease check application settings of \"" + appName +
                " CAN1/CAN2\" \nand assign it to an available hardware channel and restart application.");
            CANDriver.XL_PopupHwConfig();
            Console.ReadLine();
        }
        #region Send Message

        /// <summary>
        /// CAN_message is a struct copy, so setting the extended flag on its ID leaves the caller's
        /// value unchanged.
        /// </summary>
        public static int SendMsgToECU(CANMsg CAN_message)
        {
            XLClass.xl_event_collection xlEventCollection = new XLClass.xl_event_collection(1);
            XLClass.XLstatus xlStatus = XLClass.XLstatus.XL_ERROR;

            // IDs above 0x7FF get bit 31 set, which the XL API reads as an extended 29-bit ID. For
            // example, 0x18DB33F1 is sent as 0x98DB33F1, while 0x7E8 is sent unchanged.
            if (CAN_message.ID > 0x7FF)
            {
                CAN_message.ID = CAN_message.ID | 0x80000000;
            }

            xlEventCollection.xlEvent[0].tagData.can_Msg.id = CAN_message.ID;
            xlEventCollection.xlEvent[0].tagData.can_Msg.dlc = (ushort)CAN_message.DLC;
            // Data becomes 8 bytes in host byte order; on little-endian machines payload byte 0 is
            // the low byte of Data.
            xlEventCollection.xlEvent[0].tagData.can_Msg.data = BitConverter.GetBytes(CAN_message.Data);
            xlEventCollection.xlEvent[0].tag = (byte)XLDefine.XLevent_type.XL_TRANSMIT_MSG;

            // Only CAN_CHANNEL_02 selects accessMask1; any other chNum transmits on the first
            // channel.
            if (CAN_message.chNum == CAN_CHANNEL_02)
            {
                xlStatus = CANDriver.XL_CanTransmit(portHandle, accessMask1, xlEventCollection);
            }
            else
            {
                xlStatus = CANDriver.XL_CanTransmit(portHandle, accessMask0, xlEventCollection);
            }

            if (XLClass.XLstatus.XL_SUCCESS == xlStatus)
            {
                return 0;
            }
            else
            {
                return -1;
            }
        }

        #endregion

        #region Callbacks


        /// <summary>
        /// Looks up the handler by the same (chNum &lt;&lt; 29) + ID key used for registration. It
        /// runs on the receive thread, so handlers must marshal work to the UI themselves; the
        /// dictionary is locked, as other threads register and unregister.
        /// </summary>
        public static void ReceiveCallBack(CANMsg rxMsg)
        {
            uint chNum_Id = (rxMsg.chNum << 29) + rxMsg.ID;

            lock (DictCANDrvDelegates)
            {
                if ((DictCANDrvDelegates.ContainsKey(chNum_Id)) && (DictCANDrvDelegates[chNum_Id] != null))
                {
                    DictCANDrvDelegates[chNum_Id].Invoke(rxMsg);
                }
            }
        }

        /// <summary>
        /// Rx call back APIs to Register / UnRegister RX Callback
        /// </summary>
        /// <param name="ID"></param>
        /// <param name="RxCallbackFptr"></param>
        /// <returns></returns>
        public static void RegisterRxCallBack(uint ID, DelegateCANDrvRxCallback RxCallbackFptr, uint can_channel = CAN_CHANNEL_02)
        {
            // For example, ID 0x7E8 on CAN_CHANNEL_02 gives (1 << 29) + 0x7E8 = 0x200007E8, while
            // on channel 0 the key stays 0x7E8.
            uint chNum_Id = (can_channel << 29) + ID;

            lock (DictCANDrvDelegates)
            {
                // The first handler creates the entry and later ones are chained onto it, so a
                // method registered twice runs twice per frame.
                if (DictCANDrvDelegates.ContainsKey(chNum_Id) == false)
                {
                    DictCANDrvDelegates.Add(chNum_Id, RxCallbackFptr.Invoke);

                }
                else
                {
                    DictCANDrvDelegates[chNum_Id] += RxCallbackFptr.Invoke;
                }
            }

            
            return;
        }
        /// <summary>
        /// Removes the whole entry, dropping every handler chained on that channel and ID. It
        /// returns 0 even when no entry existed.
        /// </summary>
        public static int UnRegisterRxCallBack(uint ID, uint chNum)
        {
            uint chNum_Id = (chNum << 29) + ID;

            lock (DictCANDrvDelegates)
            {
                if ((DictCANDrvDelegates.ContainsKey(chNum_Id)))
                {
                    DictCANDrvDelegates.Remove(chNum_Id);
                }
            }
            return 0;
        }
        #endregion

        /// <summary>
        /// Waits on eventHandle with a 1 s timeout, then drains XL_Receive until the queue is
        /// empty or it fails. Only plain received data frames are dispatched; error, remote,
        /// overrun, NERR, TX-complete and TX-request frames are dropped.
        /// </summary>
        public static void RXThread()
        {

            XLClass.xl_event receivedEvent = new XLClass.xl_event();
            XLClass.XLstatus xlStatus = XLClass.XLstatus.XL_SUCCESS;

            WaitResults waitRes = WaitResults.WAIT_OBJECT_0;

            while (rxThreadRun_b)
            {
                // The 1 s timeout lets the loop recheck rxThreadRun_b, which bounds how long
                // Cleanup's Join waits.
                waitRes = (WaitResults)WaitForSingleObject(eventHandle, 1000);

                if (waitRes != WaitResults.WAIT_TIMEOUT)
                {
                    xlStatus = XLClass.XLstatus.XL_SUCCESS;

                    // An empty queue or any receive error ends the draining.
                    while (xlStatus == XLClass.XLstatus.XL_SUCCESS)
                    {
                        xlStatus = CANDriver.XL_Receive(portHandle, ref receivedEvent);
                        // if receiving succeed....
                        if ((xlStatus == XLClass.XLstatus.XL_SUCCESS) && (receivedEvent.tag == (byte)XLDefine.XLevent_type.XL_RECEIVE_MSG))
                        {
                            // it is not error frame  0x01
                            // it is not remote frame 0x10
                            // it has no overrun 0x02
                            // it has no NERR 0x04
                            // it is tx ack  msg 0x40
                            // it is tx req  msg 0x80

                            if (((receivedEvent.tagData.can_Msg.flags & (byte)XLDefine.XL_MessageFlags.XL_CAN_MSG_FLAG_ERROR_FRAME) != 0x01) &&
                                ((receivedEvent.tagData.can_Msg.flags & (byte)XLDefine.XL_MessageFlags.XL_CAN_MSG_FLAG_REMOTE_FRAME) != 0x10) &&
                                ((receivedEvent.tagData.can_Msg.flags & (byte)XLDefine.XL_MessageFlags.XL_CAN_MSG_FLAG_OVERRUN) == 0) &&
                                ((receivedEvent.tagData.can_Msg.flags & (byte)XLDefine.XL_MessageFlags.XL_CAN_MSG_FLAG_NERR) == 0) &&
                                ((receivedEvent.tagData.can_Msg.flags & (byte)XLDefine.XL_MessageFlags.XL_CAN_MSG_FLAG_TX_COMPLETED) == 0) &&
                                ((receivedEvent.tagData.can_Msg.flags & (byte)XLDefine.XL_MessageFlags.XL_CAN_MSG_FLAG_TX_REQUEST) == 0))
                            {
                                CANMsg can_message = new CANMsg();

                                // Masking clears the top two bits, extended flag included, so keys
                                // match the plain IDs used at registration; e.g. 0x98DB33F1
                                // becomes 0x18DB33F1.
                                can_message.ID = receivedEvent.tagData.can_Msg.id & 0x3FFFFFFF;
                                can_message.DLC = receivedEvent.tagData.can_Msg.dlc;
                                byte[] data = receivedEvent.tagData.can_Msg.data;

                                // Reads 8 bytes in host order, mirroring the BitConverter.GetBytes
                                // packing in SendMsgToECU.
                                can_message.Data = BitConverter.ToUInt64(data, 0);
                                can_message.TimeStamp = receivedEvent.timeStamp;
                                // chanIndex is the hardware's global channel index; its mask
                                // tells which application channel received the frame.
                                can_message.chNum = ((1UL << receivedEvent.chanIndex) == accessMask1) ? CAN_CHANNEL_02 : CAN_CHANNEL_01;


                                // Handlers run synchronously here, so a slow handler delays
                                // draining of the rest of the queue.
                                ReceiveCallBack(can_message);
                            }


                        }
                    }
                }
            }
        }
    }
}
