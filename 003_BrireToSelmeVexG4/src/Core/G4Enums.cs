/*
 * Declares an empty internal class with only a default constructor.
 */
namespace BrireTo.SelmeVex.G4.Core
{
    internal class G4Enums
    {
        public G4Enums()
        {
        }
    }
}
