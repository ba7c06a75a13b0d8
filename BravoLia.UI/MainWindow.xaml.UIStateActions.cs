using System.Windows;
using System.Windows.Controls;

namespace BravoLia.UI
{
    public partial class MainWindow
    {
    }
}
