using System.Windows;
using System.Windows.Controls;

namespace UDS_FLASHER
{
    public partial class App : Application
    {
    }
}
