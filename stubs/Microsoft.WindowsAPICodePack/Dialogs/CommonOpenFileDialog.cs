// Stand-in for Microsoft.WindowsAPICodePack's CommonOpenFileDialog. The parts only name the namespace
// in `using` lines and use nothing in it, so this type is here to keep the namespace.
namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public class CommonOpenFileDialog
    {
    }
}
