namespace UDS_FLASHER
{
    /// <summary>
    /// The main window's state that the other classes read; MainWindow.xaml(.cs) holds the window
    /// itself.
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// The interface in use: the namespace-level CAN_Driver_En_t, not UserConfig's.
        /// </summary>
        public static CAN_Driver_En_t CAN_Driver_En = CAN_Driver_En_t.CAN_DRV_NONE_E;
        public static bool IsLicense_Blocked = false;
        public static string License_type = "";
        public static bool IsLicenseExp_b = false;
    }
}
