using System;


namespace UDS_FLASHER
{
    /// <summary>
    /// Steps of the handshake after the USB device is found, taken in declaration order.
    /// </summary>
    public enum USBDevFound_State_En_t
    {
        /// <summary>
        /// DEVICE_FOUND_INIT_E is 0, so a field of this type that is never set starts at the first
        /// step.
        /// </summary>
        DEVICE_FOUND_INIT_E = 0,
        DEVICE_FOUND_WAIT_FOR_REC_E,
        DEVICE_FOUND_REC_E,
        DEVICE_FOUND_SEND_STAY_REQ_E,
        DEVICE_FOUND_REC_CONF_E

    };
    public enum Device_found_event_En_t
    {
        DEVICE_ARRIVED_E = 0,
        DEVICE_REMOVED_E
    }
    public enum UDS_Resp_En_t
    {
        /// <summary>
        /// After UDS.FlashHexFile this ends at UDS_OPERATION_COMP_E on success and at
        /// UDS_OPERATION_FAIL after a negative response, as the tests check.
        /// </summary>
        UDS_IDLE_E = 0,
        UDS_PROCEED_E,
        UDS_RESPONSE_PENDING_E,
        UDS_RESPONSE_WAIT_PENDING_E,
        UDS_OPERATION_COMP_E,
        UDS_OPERATION_FAIL
    }

    public enum ProtocolSel_En_t
    {
        PROTOCOL_NONE_E = 0,	
	    PROTOCOL_MQTT_E,		
	    PROTOCOL_HTTP_E,		
	    PROTOCOL_HTTPS_E,		
	};

    /// <summary>
    /// Values differ from UserConfig.CAN_Driver_En_t: here SBUS is 1 and Vector XL is 2.
    /// </summary>
    public enum CAN_Driver_En_t
    {
        /// <summary>
        /// MainWindow parses the interface combo box's Tag by member name, so renaming a member
        /// breaks any Tag that names it.
        /// </summary>
        CAN_DRV_NONE_E = 0,
        CAN_DRV_SBUS_E = 1,
        CAN_DRV_VECTOR_XL_E = 2
    }
    public enum USB_Driver_En_t
    {
        USB_DRV_NONE_E = 0,
        USB_DRV_SBUS_E = 1,
        USB_DRV_RAW_E = 2,
        SERIAL_DRV_E = 3
    }
    /// <summary>
    /// Frame used by VectorDriver. Data holds up to 8 payload bytes packed with BitConverter; DLC
    /// gives how many are valid. chNum is the XL channel index and forms part of the callback key.
    /// </summary>
    public struct CANMsg
    {
       
        public UInt64 TimeStamp;       //Time stamp 
        public UInt64 Data;
        public UInt32 ID;
        public UInt32 DLC;
        public UInt32 chNum;
    };


    /// <summary>
    /// Separate frame layout with an explicit ide flag, unlike CANMsg, which carries the extended
    /// flag in the ID bits.
    /// </summary>
    public struct CanMsg
    {
        public UInt64 timestamp;
        public UInt64 data;
        public UInt32 ide;
        public UInt32 id;
        public int dlc;
        public UInt32 flags;
        public UInt32 chNum;
    };

    public struct CanChipState
    {
        public UInt32 busStatus_u8;
        public UInt32 txErrorCounter_u8;
        public UInt32 rxErrorCounter_u8;
    };

    public struct CANFrame
    {
        public CanMsg msg;
        public CanChipState chipState;
    };

    /// <summary>
    /// ISO 15765 frame kinds: single, first, consecutive and flow control.
    /// </summary>
    public enum I15765_TP_Frame_En_t
    {
        I15765_IDLE_E = 0,
        I15765_SF_E,
        I15765_FF_E,
        I15765_CF_E,
        I15765_FC_E
    }
    public enum I15765_TP_State_En_t
    {
        I15765_ST_IDLE_E = 0,
        I15765_ST_SEND_MSG_E,
        I15765_ST_WAIT_FC_E,
        I15765_ST_FC_RECV_E,
        I15765_ST_ERROR_E
    }
    public static class SERVICE_ID
    {
        /// <summary>
        /// A positive response carries the SID plus 0x40. For example, 0x31 is answered by 0x71 and
        /// 0x34 by 0x74.
        /// </summary>
        public const byte DIAG_SESSION_ID = 0x10;
        public const byte ECU_RESET = 0x11;
        public const byte READ_DATA_BY_ID = 0x22;
        public const byte SECURITY_ACCESS = 0x27;
        public const byte ROUTINE_CNTRL = 0x31;
        public const byte REQUEST_DOWNLOAD = 0x34;
        public const byte REQUEST_UPLOAD = 0x35;
        public const byte TRANSFER_DATA = 0x36;
        public const byte REQUEST_TRANSFER_EXIT = 0x37;
    };

    public static class TestServerReturn
    {
        /// <summary>
        /// Every failure is negative, so any value other than SUCCESS counts as a failure.
        /// MainWindow shows the number itself.
        /// </summary>
        public const int SUCCESS                            =    0;             //Test Case Success !!
        public const int FAILURE                            =   -1;             //Test Case Failure !!
        public const int FAIL_TIMEOUT                       =   -2;             //Test Case Failure due to CAN timeout error !!
        public const int FAIL_INVALIDSEQNUM                 =   -3;             //Test Case Failure due to invalid sequence number value in CAN message !!
        public const int FAIL_INVALIDRESPONSE               =   -4;             //Test Case Failure due to invalid service response in CAN message !!
        public const int FAIL_FILENOTFOUND                  =   -5;             //Test Case Failure due to file not found !! 
        public const int FAIL_INVALIDINPUT                  =   -6;             //Test Case Failure due to input values !! 
        public const int FAIL_INVALIDCONFIG                 =   -7;             //Test Case Failure due to config values !!
        public const int FAIL_INPUTOUTOFRANGE               =   -8;             //Test Case Failure due to input out of range !!
        public const int FAIL_INVALIDCMD                    =   -9;             //Test Case Failure due to cmd exceeding range !!
        public const int FAIL_INVALIDVAL                    =  -10;             //Test Case Failure due to invalid value received in rxCallback !!
        /// <summary>
        /// UDS.FlashHexFile also returns this when the licence does not allow flashing, as for an
        /// expired trial. MainWindow then opens the License Manager.
        /// </summary>
        public const int FAIL_ACCESSDENIED                  =  -11;             //Test Case Failure due to access denied in ChannelFeature access lock !!
        public const int FAIL_COMMUNICATIONERR              =  -12;             //Test Case Failure due to no activity on communication bus !!
        public const int FAIL_DUPLICATECANMSG               =  -13;             //Test Case Failure due to multiple CANMsg with same id !!
        public const int FAIL_DUPLICATECANSIG               =  -14;             //Test Case Failure due to multiple CANSig with same id in requested CANMsg !!
        public const int FAIL_TIMEOUT_BAM                   =  -15;             //Test Case Failure due to CAN timeout error during BAM transfer !!
        public const int FAIL_TIMEOUT_DT                    =  -16;             //Test Case Failure due to CAN timeout error during Data transfer !!

    };

    /// <summary>
    /// UDS negative response codes; each comes in the byte after 0x7F and the echoed SID.
    /// </summary>
    public static class NRC
    {
        public const byte SUB_FUNC_NOT_SUPPORTED    =   0x12;
        public const byte INVALID_MESSAGE_LENGTH    =   0x13;
        public const byte REQUEST_SEQUENCE_ERR      =   0x24;
        public const byte REQUEST_OUT_OF_RANGE      =   0x31;
        public const byte TRANSFER_DATA_SUSPENDED   =   0x71;
        public const byte GEN_PROG_FAILURE          =   0x72;
        public const byte WRONG_BLOCK_SEQUENCE_CNTR =   0x73;
        /// <summary>
        /// Unlike the other codes this is no failure: the ECU sends its final answer later. The
        /// tests expect 0x7F 0x31 0x78 to be waited through until 0x71 arrives.
        /// </summary>
        public const byte RESPONSE_PENDING          =   0x78;
        public const byte VOLTAGE_TOO_HIGH          =   0x92;
        public const byte VOLTAGE_TOO_LOW           =   0x93;
    };

    public enum Status
    {
        /// <summary>
        /// None is 2, so a default Status is Unsuccessful, not None.
        /// </summary>
        Unsuccessful = 0,
        Successful = 1,
        None = 2
    };
}
