namespace BrireTo.SelmeVex.LDCommon.Utilities
{
    public static class ApplicationRegistry
    {
        /// <summary>
        /// The registry key (under HKEY_CURRENT_USER) of one of the maker's programs, ending with a
        /// backslash; for "G4" it is RegistryAccess's own key.
        /// </summary>
        public static string Path(string application)
        {
            return @"Software\PCB Lornetro\" + application + @"\";
        }
    }
}
