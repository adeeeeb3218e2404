/*
 * Extension helpers for three jobs: a recursive registry copy, an exception dump that walks the
 * InnerException chain, and string operations on values held as object. The text helpers all go
 * through AsText and return new strings. Because they extend object, a value typed as string still
 * uses string's own methods.
 */
using System;
using System.Text;
using Microsoft.Win32;

namespace BrireTo.SelmeVex.LDCommon.Core
{
    public static class Extensions
    {
        #region Registry

        /// <summary>
        /// Copies every value and, recursively, every subkey of <paramref name="source"/> into
        /// <paramref name="destination"/>, keeping the value kinds.
        /// </summary>
        public static void CopySubKey(this RegistryKey source, RegistryKey destination)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));
            if (destination == null)
                throw new ArgumentNullException(nameof(destination));

            foreach (string valueName in source.GetValueNames())
            {
                // DoNotExpandEnvironmentNames keeps %NAME% text as stored, and passing the
                // source's kind keeps ExpandString values expandable in the copy. Values already
                // in destination are overwritten; the others are left alone.
                object value = source.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                destination.SetValue(valueName, value, source.GetValueKind(valueName));
            }

            foreach (string subKeyName in source.GetSubKeyNames())
            {
                // Each subkey pair is disposed after its recursion returns, and CreateSubKey opens
                // the destination subkey if it already exists.
                using (RegistryKey sourceSubKey = source.OpenSubKey(subKeyName))
                using (RegistryKey destinationSubKey = destination.CreateSubKey(subKeyName))
                {
                    if (sourceSubKey != null && destinationSubKey != null)
                        sourceSubKey.CopySubKey(destinationSubKey);
                }
            }
        }

        #endregion

        #region Exceptions

        /// <summary>
        /// The exception's type, message and stack trace, followed by those of its inner
        /// exceptions, at most <paramref name="maxDepth"/> levels deep.
        /// </summary>
        public static string ToFullExceptionString(this Exception exception, int maxDepth)
        {
            var builder = new StringBuilder();
            int depth = 0;
            // Example: maxDepth 2 on A wrapping B wrapping C writes A, the separator and B, and
            // leaves out C. A null exception or a maxDepth of 0 gives an empty string.
            for (Exception e = exception; e != null && depth < maxDepth; e = e.InnerException, depth++)
            {
                if (depth > 0)
                    builder.AppendLine("---- Inner exception ----");
                builder.AppendLine(e.GetType().FullName + ": " + e.Message);
                // Exceptions that were never thrown have no stack trace, so only their header line
                // is written.
                if (!string.IsNullOrEmpty(e.StackTrace))
                    builder.AppendLine(e.StackTrace);
            }
            return builder.ToString();
        }

        #endregion

        #region Text held in an object

        // Status values are kept as object; these work on their text.

        public static int IndexOf(this object value, string text)
        {
            return AsText(value).IndexOf(text, StringComparison.Ordinal);
        }

        public static int LastIndexOf(this object value, string text)
        {
            return AsText(value).LastIndexOf(text, StringComparison.Ordinal);
        }

        public static object Remove(this object value, int startIndex)
        {
            return AsText(value).Remove(startIndex);
        }

        public static object Remove(this object value, int startIndex, int count)
        {
            return AsText(value).Remove(startIndex, count);
        }

        public static object Replace(this object value, string oldText, string newText)
        {
            return AsText(value).Replace(oldText, newText);
        }

        public static object TrimEnd(this object value, params char[] trimChars)
        {
            return AsText(value).TrimEnd(trimChars);
        }

        /// <summary>
        /// Null becomes an empty string through Convert.ToString. Other non-strings use their
        /// current-culture text, so 1.5 may read as 1,5.
        /// </summary>
        private static string AsText(object value)
        {
            return value as string ?? Convert.ToString(value) ?? string.Empty;
        }

        #endregion
    }
}
