using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.Marshalling;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using WinForms = System.Windows.Forms;

namespace CalroTor.Windows;

internal sealed partial class MainWindow : Window
{
}
