using System.Windows;


namespace UDS_FLASHER
{
    /// <summary>
    /// Interaction logic for RegistrationKey.xaml
    /// </summary>
    public partial class RegistrationKey
    {
        public RegistrationKey()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A valid key is stored by CommonUtils.ActivateLicense and closes the window; any other
        /// text, an empty box included, is an invalid key.
        /// </summary>
        private void Activate_Btn_Click(object sender, RoutedEventArgs e)
        {
            if (CommonUtils.ActivateLicense(LicKeyBox.Text))
            {
                MessageBox.Show(this, "License activated", Title, MessageBoxButton.OK);
                RegistrationKeyWindow.Close();
            }
            else
            {
                KeyStatusLabel.Content = "Invalid license key";
            }
        }
    }
}
