using System;
using System.Text;

namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    public static class D4cUtilities
    {
        /// <summary>
        /// Text for the state of a file transfer, for the status line: an enum state's name with its
        /// words apart ("ReceivingData" -> "Receiving data", "ZM_SENDING" -> "Zm sending"), any
        /// other state as its own text.
        /// </summary>
        public static string TransferStateToString(object state)
        {
            if (state == null)
                return string.Empty;
            if (!(state is Enum))
                return state.ToString();

            string name = state.ToString();
            var text = new StringBuilder(name.Length + 8);
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (c == '_')
                {
                    text.Append(' ');
                    continue;
                }
                if (i > 0 && char.IsUpper(c) && char.IsLower(name[i - 1]))
                    text.Append(' ');
                text.Append(text.Length == 0 ? char.ToUpperInvariant(c) : char.ToLowerInvariant(c));
            }
            return text.ToString();
        }
    }
}
