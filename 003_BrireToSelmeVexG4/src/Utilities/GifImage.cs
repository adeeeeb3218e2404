using System.Windows.Controls;

namespace BrireTo.SelmeVex.G4.Utilities
{
    /// <summary>
    /// The busy image of the meter tab's file list; it shows nothing until a source is given.
    /// </summary>
    public class GifImage : Image
    {
    }
}
