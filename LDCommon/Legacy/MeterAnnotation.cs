using System;

namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// A note placed on a record at a point in time. Text and Brand notes are drawn as an icon
    /// whose tooltip shows the text; VLine notes as a vertical line.
    /// </summary>
    public class MeterAnnotation
    {
        public MeterAnnotation(DateTime timeStamp, AnnotationTypes type)
        {
            this.timeStamp = timeStamp;
            this.type = type;
            noteText = string.Empty;
        }

        public DateTime timeStamp { get; set; }

        public AnnotationTypes type { get; set; }

        public string noteText { get; set; }

        /// <summary>
        /// Adds text to the note; a note that already has text gets the new text on a new line.
        /// </summary>
        public void Append(string text)
        {
            if (string.IsNullOrEmpty(text))
                return;
            noteText = string.IsNullOrEmpty(noteText) ? text : noteText + Environment.NewLine + text;
        }
    }
}
