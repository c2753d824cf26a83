/*
 * Holds fixed settings for the flasher: the Vector application name, per-channel bit rates, UDS
 * CAN IDs and the expected response service IDs. It also holds one mutable current interface
 * record, which keeps its default values until something assigns it.
 */
namespace UDS_FLASHER
{
    public static class UserConfig
    {
        public struct CurrentIface_St_t
        {
            public CAN_Driver_En_t IfaceName;
            public string IfacePortName;
            public uint IfaceBaudrate;
            public uint IfaceCanId;

            /// <summary>
            /// IfaceName is typed with the nested UserConfig.CAN_Driver_En_t, not the
            /// namespace-level enum. In the nested one VECTOR_XL is 1 and SBUS is 2, the reverse of
            /// the namespace-level numbering.
            /// </summary>
            public CurrentIface_St_t(CAN_Driver_En_t _IfaceName, string _IfacePortName, uint _IfaceBaudrate, uint _IfaceCanId)
            {
                IfaceName = _IfaceName;
                IfacePortName = _IfacePortName;
                IfaceBaudrate = _IfaceBaudrate;
                IfaceCanId = _IfaceCanId;
            }
        };


        public const string VectorAppName = "UDS BootLoader";
        public const uint Baudrate_ch1 = 500000;
        public const uint Baudrate_ch2 = 250000;

        // UDS Signals
        public const uint CANID_UDS_REQ = 0x7E8;
        public const uint CANID_UDS_REQ_2 = 0x18DB33F1;
        public const uint CANID_UDS_FLOW_CONTROL = 0x7E0;

        /// <summary>
        /// Each positive response ID is the request service ID plus 0x40, e.g. 0x31 becomes 0x71;
        /// 0x7F marks a negative response.
        /// </summary>
        public const uint RESP_FOR_SID_31 = 0x71;
        public const uint RESP_FOR_SID_34 = 0x74;
        public const uint RESP_FOR_SID_36 = 0x76;
        public const uint RESP_FOR_SID_37 = 0x77;
        public const uint RESP_FOR_NEG = 0x7F;

        public const uint CANID_UDS_RESP = 0x7E0;
        public static CurrentIface_St_t CurrentIface_St;


        public enum CAN_Driver_En_t
        {
            CAN_DRV_NONE_E = 0,
            CAN_DRV_VECTOR_XL_E = 1,
            CAN_DRV_SBUS_E = 2
        }
    }
}
