namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    public static class Globals
    {
        /// <summary>Folder of the data files on a meter, as its REST interface names them.</summary>
        public const string REST_FILE_PATH = "/Data/";
    }
}
