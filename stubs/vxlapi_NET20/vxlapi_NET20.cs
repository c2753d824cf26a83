// Stand-in for the Vector XL Driver Library's .NET wrapper (vxlapi_NET20) and its hardware: two
// virtual CAN channels, each a bus of its own, channel i having mask 1 << i. Only the members that
// VectorDriver calls are here. On Windows the real vxlapi_NET20.dll replaces this library.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace vxlapi_NET20
{
    public static class XLDefine
    {
        public enum XL_BusTypes : uint
        {
            XL_BUS_TYPE_NONE = 0,
            XL_BUS_TYPE_CAN = 1
        }

        public enum XL_InterfaceVersion : uint
        {
            XL_INTERFACE_VERSION = 3
        }

        public enum XLevent_type : byte
        {
            XL_RECEIVE_MSG = 1,
            XL_TRANSMIT_MSG = 10
        }

        public enum XL_MessageFlags : ushort
        {
            XL_CAN_MSG_FLAG_ERROR_FRAME = 0x01,
            XL_CAN_MSG_FLAG_OVERRUN = 0x02,
            XL_CAN_MSG_FLAG_NERR = 0x04,
            XL_CAN_MSG_FLAG_REMOTE_FRAME = 0x10,
            XL_CAN_MSG_FLAG_TX_COMPLETED = 0x40,
            XL_CAN_MSG_FLAG_TX_REQUEST = 0x80
        }
    }

    public static class XLClass
    {
        public enum XLstatus
        {
            XL_SUCCESS = 0,
            XL_ERR_QUEUE_IS_EMPTY = 10,
            XL_ERROR = 255
        }

        public class xl_channel_config
        {
            public string name;
            public ulong channelMask;
            public string transceiverName;
            public uint serialNumber;
            public uint driverVersion;
        }

        public class xl_driver_config
        {
            public uint dllVersion;
            public uint channelCount;
            public xl_channel_config[] channel = new xl_channel_config[0];
        }

        public class xl_can_msg
        {
            public uint id;
            public ushort flags;
            public ushort dlc;
            public byte[] data = new byte[8];
        }

        public class xl_tag_data
        {
            public xl_can_msg can_Msg = new xl_can_msg();
        }

        public class xl_event
        {
            public byte tag;
            public ushort chanIndex;
            public ulong timeStamp;
            public xl_tag_data tagData = new xl_tag_data();
        }

        public class xl_event_collection
        {
            public xl_event[] xlEvent;

            public xl_event_collection(uint count)
            {
                xlEvent = new xl_event[count];
                for (int i = 0; i < count; i++)
                {
                    xlEvent[i] = new xl_event();
                }
            }
        }
    }

    public class XLDriver
    {
        private const int CHANNEL_COUNT = 2;

        /// <summary>
        /// An open port of the virtual bus: its channel mask, whether it receives, its queue and
        /// the eventfd that is signalled for each event put in the queue.
        /// </summary>
        private class Port
        {
            public XLDriver owner;
            public ulong mask;
            public bool active;
            public int eventFd = -1;
            public Queue<XLClass.xl_event> queue = new Queue<XLClass.xl_event>();
        }

        private static readonly object busLock = new object();
        private static readonly Dictionary<int, Port> ports = new Dictionary<int, Port>();
        private static int nextPortHandle = 1;
        private static readonly Dictionary<string, uint> assignedChannels = new Dictionary<string, uint>();

        [DllImport("libc", SetLastError = true)]
        private static extern int eventfd(uint initval, int flags);

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr write(int fd, byte[] buf, IntPtr count);

        public XLClass.XLstatus XL_OpenDriver()
        {
            // Opens nothing and always succeeds here; the Vector library returns an error status
            // when the driver cannot be opened.
            return XLClass.XLstatus.XL_SUCCESS;
        }

        public XLClass.XLstatus XL_CloseDriver()
        {
            lock (busLock)
            {
                foreach (int handle in new List<int>(ports.Keys))
                {
                    if (ports[handle].owner == this)
                    {
                        ports.Remove(handle);
                    }
                }
            }
            return XLClass.XLstatus.XL_SUCCESS;
        }

        public XLClass.XLstatus XL_GetDriverConfig(ref XLClass.xl_driver_config driverConfig)
        {
            // Always two virtual channels with serial number 0, whatever is plugged in; the Vector
            // library reports the channels of the connected hardware.
            driverConfig.channelCount = CHANNEL_COUNT;
            driverConfig.channel = new XLClass.xl_channel_config[CHANNEL_COUNT];
            for (int i = 0; i < CHANNEL_COUNT; i++)
            {
                driverConfig.channel[i] = new XLClass.xl_channel_config
                {
                    name = "Virtual CAN " + (i + 1),
                    channelMask = 1UL << i,
                    transceiverName = "Virtual CAN",
                    serialNumber = 0
                };
            }
            return XLClass.XLstatus.XL_SUCCESS;
        }

        public string VersionToString(uint version)
        {
            return (version >> 24) + "." + ((version >> 16) & 0xFF) + "." + (version & 0xFFFF);
        }

        /// <summary>
        /// An application channel is assigned to the virtual channel that XL_SetApplConfig gave it,
        /// else to the virtual channel of the same number.
        /// </summary>
        public XLClass.XLstatus XL_GetApplConfig(string appName, uint appChannel, ref uint hwType, ref uint hwIndex, ref uint hwChannel, uint busType)
        {
            if (appChannel >= CHANNEL_COUNT)
            {
                return XLClass.XLstatus.XL_ERROR;
            }
            hwType = 1;
            hwIndex = 0;
            if (!assignedChannels.TryGetValue(appName + "/" + appChannel, out hwChannel))
            {
                hwChannel = appChannel;
            }
            return XLClass.XLstatus.XL_SUCCESS;
        }

        public XLClass.XLstatus XL_SetApplConfig(string appName, uint appChannel, uint hwType, uint hwIndex, uint hwChannel, uint busType)
        {
            assignedChannels[appName + "/" + appChannel] = hwChannel;
            return XLClass.XLstatus.XL_SUCCESS;
        }

        public XLClass.XLstatus XL_PopupHwConfig()
        {
            // Shows nothing here; in the Vector library this call opens the hardware configuration
            // tool.
            return XLClass.XLstatus.XL_SUCCESS;
        }

        public ulong XL_GetChannelMask(int hwType, int hwIndex, int hwChannel)
        {
            return 1UL << hwChannel;
        }

        public int XL_GetChannelIndex(int hwType, int hwIndex, int hwChannel)
        {
            return hwChannel;
        }

        public XLClass.XLstatus XL_OpenPort(ref int portHandle, string appName, ulong accessMask, ref ulong permissionMask, uint rxQueueSize, XLDefine.XL_InterfaceVersion interfaceVersion, uint busType)
        {
            lock (busLock)
            {
                portHandle = nextPortHandle++;
                ports[portHandle] = new Port { owner = this, mask = accessMask };
            }
            // Every requested channel is granted here, while the Vector library grants init access
            // only to a port when no other port already holds it.
            permissionMask = accessMask;
            return XLClass.XLstatus.XL_SUCCESS;
        }

        public XLClass.XLstatus XL_ActivateChannel(int portHandle, ulong accessMask, uint busType, uint flags)
        {
            return SetActive(portHandle, true);
        }

        public XLClass.XLstatus XL_DeactivateChannel(int portHandle, ulong accessMask)
        {
            return SetActive(portHandle, false);
        }

        private static XLClass.XLstatus SetActive(int portHandle, bool active)
        {
            lock (busLock)
            {
                if (!ports.ContainsKey(portHandle))
                {
                    return XLClass.XLstatus.XL_ERROR;
                }
                ports[portHandle].active = active;
            }
            return XLClass.XLstatus.XL_SUCCESS;
        }

        /// <summary>
        /// The event handle is a Linux eventfd; each event put in the port's queue adds 1 to it.
        /// </summary>
        public XLClass.XLstatus XL_SetNotification(int portHandle, ref int eventHandle, int queueLevel)
        {
            lock (busLock)
            {
                if (!ports.ContainsKey(portHandle))
                {
                    return XLClass.XLstatus.XL_ERROR;
                }
                ports[portHandle].eventFd = eventHandle = eventfd(0, 0);
            }
            return XLClass.XLstatus.XL_SUCCESS;
        }

        public XLClass.XLstatus XL_CanSetChannelBitrate(int portHandle, ulong accessMask, uint bitrate)
        {
            // The bitrate is ignored, so ports on one virtual channel exchange frames whatever
            // bitrates they set, unlike the Vector library, which sets the channel's bitrate.
            return XLClass.XLstatus.XL_SUCCESS;
        }

        public XLClass.XLstatus XL_CanResetAcceptance(int portHandle, ulong accessMask, uint idRange)
        {
            // Acceptance filters are not kept here, so every ID reaches every active port, unlike
            // the Vector library, which filters received IDs by the ranges set.
            return XLClass.XLstatus.XL_SUCCESS;
        }

        public XLClass.XLstatus XL_CanAddAcceptanceRange(int portHandle, ulong accessMask, uint firstId, uint lastId)
        {
            return XLClass.XLstatus.XL_SUCCESS;
        }

        public XLClass.XLstatus XL_CanFlushTransmitQueue(int portHandle, ulong accessMask)
        {
            // Does nothing, since XL_CanTransmit delivers each frame at once and no transmit queue
            // exists here.
            return XLClass.XLstatus.XL_SUCCESS;
        }

        public XLClass.XLstatus XL_FlushReceiveQueue(int portHandle)
        {
            lock (busLock)
            {
                if (ports.ContainsKey(portHandle))
                {
                    ports[portHandle].queue.Clear();
                }
            }
            return XLClass.XLstatus.XL_SUCCESS;
        }

        /// <summary>
        /// Puts each event on the channels of accessMask: every other active port receives it once
        /// for each of those channels in its mask.
        /// </summary>
        public XLClass.XLstatus XL_CanTransmit(int portHandle, ulong accessMask, XLClass.xl_event_collection eventCollection)
        {
            lock (busLock)
            {
                if (!ports.ContainsKey(portHandle) || !ports[portHandle].active)
                {
                    return XLClass.XLstatus.XL_ERROR;
                }
                foreach (XLClass.xl_event sent in eventCollection.xlEvent)
                {
                    foreach (KeyValuePair<int, Port> entry in ports)
                    {
                        for (int channel = 0; channel < CHANNEL_COUNT; channel++)
                        {
                            if (entry.Key == portHandle || !entry.Value.active || (entry.Value.mask & accessMask & (1UL << channel)) == 0)
                            {
                                continue;
                            }
                            XLClass.xl_event received = new XLClass.xl_event();
                            received.tag = (byte)XLDefine.XLevent_type.XL_RECEIVE_MSG;
                            received.chanIndex = (ushort)channel;
                            received.timeStamp = (ulong)Stopwatch.GetTimestamp();
                            received.tagData.can_Msg.id = sent.tagData.can_Msg.id;
                            received.tagData.can_Msg.dlc = sent.tagData.can_Msg.dlc;
                            received.tagData.can_Msg.data = (byte[])sent.tagData.can_Msg.data.Clone();
                            entry.Value.queue.Enqueue(received);
                            if (entry.Value.eventFd >= 0)
                            {
                                write(entry.Value.eventFd, BitConverter.GetBytes(1UL), (IntPtr)8);
                            }
                        }
                    }
                }
            }
            return XLClass.XLstatus.XL_SUCCESS;
        }

        public XLClass.XLstatus XL_Receive(int portHandle, ref XLClass.xl_event xlEvent)
        {
            lock (busLock)
            {
                if (!ports.ContainsKey(portHandle) || ports[portHandle].queue.Count == 0)
                {
                    return XLClass.XLstatus.XL_ERR_QUEUE_IS_EMPTY;
                }
                xlEvent = ports[portHandle].queue.Dequeue();
            }
            return XLClass.XLstatus.XL_SUCCESS;
        }
    }
}
