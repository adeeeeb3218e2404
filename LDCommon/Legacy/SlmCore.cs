using System;
using System.IO;
using BrireTo.SelmeVex.LDCommon.Core;

namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    public static class SlmCore
    {
        /// <summary>Key ids of the meter keypad, as sdk?func=sendkeycommand takes them.</summary>
        public static class tagKeypadCommand
        {
            public const int TagCommand_Store = 55;
            public const int TagCommand_ExitSetup = 117;
        }

        /// <summary>True when a meter operation's result code says it worked.</summary>
        public static bool Succeeded(LDError error)
        {
            return error == LDError.LDERR_NoError;
        }

        /// <summary>
        /// The program's data folder, ending with a directory separator: the one shared by all
        /// users (common application data) or the user's own (documents).
        /// </summary>
        public static string GetDefaultPath(bool common)
        {
            string root = Environment.GetFolderPath(common ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.Personal);
            return Path.Combine(root, "PCB Lornetro", "G4") + Path.DirectorySeparatorChar;
        }
    }
}
