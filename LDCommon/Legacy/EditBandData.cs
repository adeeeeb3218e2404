using System;

namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// A shaded edit band as the record stores it: its type (0 excludes data, 1 adjusts it), its
    /// start and width in OA-date units of the time axis, the level offset of an adjustment, and
    /// the text shown on the band.
    /// </summary>
    public class EditBandData : IEquatable<EditBandData>
    {
        public int EditBadType { get; set; }
        public double Start { get; set; }
        public double Width { get; set; }
        public double Offset { get; set; }
        public string Tooltip { get; set; }

        public bool Equals(EditBandData other)
        {
            return other != null
                   && EditBadType == other.EditBadType
                   && Start.Equals(other.Start)
                   && Width.Equals(other.Width)
                   && Offset.Equals(other.Offset)
                   && string.Equals(Tooltip ?? string.Empty, other.Tooltip ?? string.Empty);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as EditBandData);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = EditBadType;
                hash = hash * 31 + Start.GetHashCode();
                hash = hash * 31 + Width.GetHashCode();
                hash = hash * 31 + Offset.GetHashCode();
                return hash * 31 + (Tooltip ?? string.Empty).GetHashCode();
            }
        }
    }
}
