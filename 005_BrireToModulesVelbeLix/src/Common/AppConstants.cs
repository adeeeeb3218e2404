namespace BrireTo.Modules.VelbeLix.Common
{
    /// <summary>
    /// Value lists of the AudCal database columns.
    /// </summary>
    public class AppConstants
    {
        /// <summary>
        /// EquipmentUsedInTests.EquipmentType; the values are those of BrireTo.Modules.VelbeLix.EquipmentType.
        /// </summary>
        public enum EquipmentType
        {
            Meter = VelbeLix.EquipmentType.Meter,
            Preamp = VelbeLix.EquipmentType.Preamp,
            Microphone = VelbeLix.EquipmentType.Microphone,
            Calibrator = VelbeLix.EquipmentType.Calibrator
        }

        /// <summary>
        /// EquipmentUsedInTests.EquipmentSubType for equipment that has no sub type.
        /// </summary>
        public enum EquipmentSubType
        {
            None = 0
        }

        public class DomainList
        {
            /// <summary>
            /// The TransducerType column of the results beyond DataAccess.TransducerType: TDH
            /// earphones with foam inserts counted as inserts, and binaural sound field.
            /// </summary>
            public enum TransducerType
            {
                TDH_Inserts = DataAccess.TransducerType.Insert,
                Binaural = 5
            }

            /// <summary>
            /// The IncidenceAngle column of the results, in degrees.
            /// </summary>
            public enum IncidenceAngleType
            {
                Zero = VelbeLix.IncidenceAngle.Zero
            }
        }
    }
}
