/*
 * Shows the licence state in a status label when the window opens. From its menu, the user can
 * produce a licence request key from hardware details or open the key entry dialog. The
 * constructor only reads static flags from CommonUtils and MainWindow, so these must already be
 * set when the window is created.
 */
using System;
using System.Windows;
using System.Windows.Controls;


namespace UDS_FLASHER
{
    /// <summary>
    /// Interaction logic for LicenseManager.xaml
    /// </summary>
    public partial class LicenseManager
    {
        public LicenseManager()
        {
            InitializeComponent();
            // In trial mode the message is picked in order: active when the tool is not blocked
            // and License_type is "0", expired when the expiry flag is set, and the tampering
            // message otherwise.
            if (CommonUtils.IsTrailVersionActive)
            {
                if (!MainWindow.IsLicense_Blocked && MainWindow.License_type == "0")
                {
                    LicenseStatusLabel.Visibility = Visibility.Visible;
                    LicenseStatusLabel.Content = "UDS BootLoader Trail version is active";
                }
                else if (MainWindow.IsLicenseExp_b)
                {
                LicenseStatusLabel.Visibility = Visibility.Visible;
                LicenseStatusLabel.Content = " Trial License Expired!! Contact \n sales@toolvendor.example for full license key";
                }
                else
                {
                LicenseStatusLabel.Visibility = Visibility.Visible;
                LicenseStatusLabel.Content = @"Date Tampered! Tool blocked";
                }
            }
            else
            {
                if (CommonUtils.IsFullVersionActive &&MainWindow.License_type == "1")
                {
                    LicenseStatusLabel.Visibility = Visibility.Visible;
                    LicenseStatusLabel.Content = "UDS BootLoader Full version is active";
                }
                else
                {
                    // Any state other than an active full licence enables the request and activate
                    // menu items, so only this branch lets the user register.
                    LicenseStatusLabel.Visibility = Visibility.Visible;
                    if (MainWindow.IsLicenseExp_b)
                    {
                        LicenseStatusLabel.Content = " Trial License Expired!! Contact \n sales@toolvendor.example for full license key";
                    }
                    else
                    {
                    LicenseStatusLabel.Content = "UDS Bootloader is not registered";

                    }
                    ReqLic.IsEnabled = true;
                    ActLic.IsEnabled = true;
                    
                }
            }
        }
        /// <summary>
        /// Clipboard access can throw, so errors are shown in a message box instead of escaping the
        /// handler.
        /// </summary>
        private void Copy_Btn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetText(LicReqKeyBox.Text);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, ex.Source, MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// Hardware details are gathered before the BIOS serial, CPU ID and board product ID are
        /// read. These are joined with "SDU" and encrypted, and the result is prefixed with "2" and
        /// shown in place of the status label.
        /// </summary>
        private void MenuItemRequestLicense_Click(object sender, RoutedEventArgs e)
        {
            CommonUtils.GetHardwareDetails();
            LicReqKeyBox.Clear();
            CommonUtils.EncryptedData = CommonUtils.Encrypt(CommonUtils.BIOS_SERIAL_NUM + "SDU" + CommonUtils.CPU_ID + CommonUtils.BoardProductId);

            LicReqKeyBox.Text = "2" + CommonUtils.EncryptedData;
            LicenseStatusLabel.Visibility = Visibility.Hidden;
            UniqueLabel.Visibility = Visibility.Visible;
            LicReqKeyBox.Visibility = Visibility.Visible;
            Copy_Btn.Visibility = Visibility.Visible;
        }

        private void MenuItemExit_Click(object sender, RoutedEventArgs e)
        {
            LicenseManagerWindow.Close();
        }

        /// <summary>
        /// ShowDialog blocks until the registration window closes, so this window closes only after
        /// that.
        /// </summary>
        private void MenuItemActivateLicense_Click(object sender, RoutedEventArgs e)
        {
            RegistrationKey regKeyWinObj = new RegistrationKey();
            regKeyWinObj.ShowDialog();
            LicenseManagerWindow.Close();
        }
    }
}
