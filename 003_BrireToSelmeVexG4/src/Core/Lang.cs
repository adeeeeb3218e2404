using System;
using System.Linq;
using BrireTo.SelmeVex.LDCommon;
using BrireTo.SelmeVex.G4.Utilities;

namespace BrireTo.SelmeVex.G4.Core
{
    public class Lang
    {
        private static string _language;
        
        /// <summary>
        /// Get or Set the current language EN-US
        /// </summary>
        public static string Language
        {
            get
            {
                // Null or any value of two characters or fewer is treated as a short code and
                // expanded. Longer values such as "de-DE" are kept exactly as set.
                if (_language == null || _language.Length <= 2)
                {
                    LookUp();
                }
                // Underscore forms are returned with hyphens, so "fr_FR" reads as "fr-FR". The
                // stored field keeps the underscore.
                return _language.Replace('_', '-');
            }
            set => _language = value;
        }

        /// <summary>
        /// Expand a two letter language code to the full culture name.
        /// A missing or unknown value falls back to en-US.
        /// </summary>
        public static void LookUp()
        {
            // Any code not listed, including null and unlisted two-letter codes, becomes en-US, so
            // the getter never returns null.
            switch (_language)
            {
                case "fr":
                    _language = "fr-FR";
                    break;
                case "it":
                    _language = "it-IT";
                    break;
                case "de":
                    _language = "de-DE";
                    break;
                case "es":
                    _language = "es-ES";
                    break;
                case "ru":
                    _language = "ru-RU";
                    break;
                case "en":
                default:
                    _language = "en-US";
                    break;
            }
        }

        /// <summary>
        /// Return a string from the resource file 
        /// </summary>
        /// <param name="token">The resource string name</param>
        /// <returns></returns>

        public static string Get(string token)
        {
            string result = string.Empty;
            // A token missing from the resources gives null here, and the Replace below then
            // throws NullReferenceException.
            result = BrireTo.SelmeVex.LDCommon.Properties.Resources.ResourceManager.GetString(token); 
            // Resource text stores line breaks as the two literal characters backslash and n. They
            // become real newlines here.
            result = result.Replace(@"\n", Environment.NewLine); 
            return result; 
        }

        /// <summary>
        /// Return a string and subsition args
        /// </summary>
        /// <param name="token">the resource name</param>
        /// <param name="args">the sub string replacement</param>
        /// <returns></returns>
        public static string Get(string token, params object[] args)
        {
            // Placeholders are filled after newline expansion. If the text has more placeholders
            // than args, string.Format throws FormatException.
            return string.Format(Lang.Get(token), args);
        }

    }
}
