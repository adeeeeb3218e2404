using System.Windows;

namespace BrireTo.Modules.VelbeLix
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
    }
}
