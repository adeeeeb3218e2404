using System.Collections.Generic;
using System.Xml.Serialization;

namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// The calibration history log: the document CalibrationHistoryLog.xml holds, one
    /// &lt;Calibration&gt; element per entry.
    /// </summary>
    [XmlRoot("CalibrationHistory")]
    public class CalibrationHistory : List<Calibration>
    {
    }
}
