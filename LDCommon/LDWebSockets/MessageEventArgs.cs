using System;
using System.Text;

namespace BrireTo.SelmeVex.LDWebSockets
{
    /// <summary>
    /// One whole message received from the server. Data is the text of a text message (UTF-8),
    /// and for a binary message the bytes read as UTF-8.
    /// </summary>
    public class MessageEventArgs : EventArgs
    {
        private string _data;

        public MessageEventArgs(Opcode opcode, byte[] rawData)
        {
            Opcode = opcode;
            RawData = rawData ?? new byte[0];
        }

        private Opcode Opcode { get; }

        private byte[] RawData { get; }

        public bool IsText
        {
            get { return Opcode == Opcode.Text; }
        }

        public string Data
        {
            get
            {
                if (_data == null)
                {
                    _data = Encoding.UTF8.GetString(RawData);
                }
                return _data;
            }
        }
    }
}
