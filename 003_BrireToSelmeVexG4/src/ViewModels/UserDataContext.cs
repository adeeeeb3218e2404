/*
 * Holds the calibration settings model as a single settable property.
 */
using BrireTo.SelmeVex.G4.Models;

namespace BrireTo.SelmeVex.G4.ViewModels
{
    public class UserDataContext
    {
        #region Properties
        public CalSettingsModel CalSettings { get; set; }
        #endregion
    }
}
