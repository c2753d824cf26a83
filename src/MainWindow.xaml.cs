/*
 * Runs the main window: at load it checks the licence and opens the License Manager when the
 * licence is blocked or neither a trial nor a full licence is active. Connect parses the chosen
 * interface into the shared CAN_Driver_En before UDS.Init reads it, and IsConnected_b then decides
 * whether closing calls UDS.Deinit. Flashing runs UDS.FlashHexFile on a worker thread, and an
 * access-denied result reopens the License Manager.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;


namespace UDS_FLASHER
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private bool IsConnected_b = false;

        public MainWindow()
        {
            InitializeComponent();
            SIOCONN_USB.RegisterUSBDeviceFoundCallback(OnUSBDeviceFound);
        }

        /// <summary>
        /// Checks the licence at start and opens the License Manager when the tool may not flash.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            CommonUtils.CheckLicense();
            // The second test catches a licence type other than "0" or "1", for which CheckLicense
            // leaves both flags false and the block flag unset.
            if (IsLicense_Blocked || !(CommonUtils.IsTrailVersionActive || CommonUtils.IsFullVersionActive))
            {
                new LicenseManager().ShowDialog();
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            if (IsConnected_b)
            {
                UDS.Deinit();
            }
        }

        private void MenuItemLicenseManager_Click(object sender, RoutedEventArgs e)
        {
            new LicenseManager().ShowDialog();
        }

        /// <summary>
        /// The callback comes from the USB notifier's thread.
        /// </summary>
        private void OnUSBDeviceFound(Device_found_event_En_t dev_event)
        {
            Dispatcher.BeginInvoke(new Action(() => StatusLabel.Content =
                (Device_found_event_En_t.DEVICE_ARRIVED_E == dev_event) ? "SBUS device connected" : "SBUS device removed"));
        }

        private void Connect_Btn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A second Connect first releases the interface connected before.
                if (IsConnected_b)
                {
                    // Cleared before Deinit so that, if Deinit or the parse below throws, the old
                    // interface is not still counted as connected.
                    IsConnected_b = false;
                    UDS.Deinit();
                }
                // Each item's Tag must name a CAN_Driver_En_t member exactly; no selection or an
                // unknown name throws into the catch with IsConnected_b false.
                CAN_Driver_En = (CAN_Driver_En_t)Enum.Parse(typeof(CAN_Driver_En_t), (string)((ComboBoxItem)IfaceComboBox.SelectedItem).Tag);
                IsConnected_b = UDS.Init();
                StatusLabel.Content = IsConnected_b ? "Connected" : "Connection failed";
            }
            catch (Exception ex)
            {
                StatusLabel.Content = "Connection failed: " + ex.Message;
            }
        }

        private void Browse_Btn_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "Intel HEX files (*.hex)|*.hex";
            if (dialog.ShowDialog(this) == true)
            {
                HexFileBox.Text = dialog.FileName;
            }
        }

        private async void Flash_Btn_Click(object sender, RoutedEventArgs e)
        {
            // Read on the UI thread, because WPF controls may not be touched from the Task.Run
            // worker.
            string path = HexFileBox.Text;
            Flash_Btn.IsEnabled = false;
            StatusLabel.Content = "Flashing\u2026";
            int result = await Task.Run(() => UDS.FlashHexFile(path));
            Flash_Btn.IsEnabled = true;
            StatusLabel.Content = (TestServerReturn.SUCCESS == result) ? "Flashing successful" : "Flashing failed: " + result;
            if (TestServerReturn.FAIL_ACCESSDENIED == result)
            {
                new LicenseManager().ShowDialog();
            }
        }
    }
}
