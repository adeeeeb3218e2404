using System.Text;

namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    public static class D4cUtilities
    {
        /// <summary>
        /// Text for the state of a file transfer as the meter helper names it, for the status
        /// line: its words apart ("ReceivingData" -> "Receiving data", "ZM_SENDING" ->
        /// "Zm sending").
        /// </summary>
        public static string TransferStateToString(string state)
        {
            if (string.IsNullOrEmpty(state))
                return string.Empty;

            var text = new StringBuilder(state.Length + 8);
            for (int i = 0; i < state.Length; i++)
            {
                char c = state[i];
                if (c == '_')
                {
                    text.Append(' ');
                    continue;
                }
                if (i > 0 && char.IsUpper(c) && char.IsLower(state[i - 1]))
                    text.Append(' ');
                text.Append(text.Length == 0 ? char.ToUpperInvariant(c) : char.ToLowerInvariant(c));
            }
            return text.ToString();
        }
    }
}
