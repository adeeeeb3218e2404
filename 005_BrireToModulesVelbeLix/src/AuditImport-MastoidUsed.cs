/*
 * Finds the mastoid recorded as used in a given test result and attached to a given coupler.
 */
using System;
using System.Linq;
using System.Data.SQLite;
using System.Windows;
using System.Windows.Controls;

namespace BrireTo.Modules.VelbeLix
{
    public partial class AuditImport : IDisposable
    {
        private BrireTo.Modules.VelbeLix.DataAccess.Mastoid GetMastoidUsedInTest(BrireTo.Modules.VelbeLix.DataAccess.AudCalContext db, BrireTo.Modules.VelbeLix.DataAccess.TestSuiteResult tsr, BrireTo.Modules.VelbeLix.DataAccess.Coupler coup)
        {
            // Joins equipment rows to mastoids by id, searching only the context's already-loaded
            // Local collections.
            var mastoids =
            from e in db.EquipmentUsedInTests.Local
            join m in db.Mastoids.Local on e.EquipmentId equals m.Id
            where e.TestResultId == tsr.Id && e.EquipmentType == (int)EquipmentType.Mastoid && m.CouplerId == coup.Id
            select m;
            if (mastoids == null)
                return null;
            // Returns null when no loaded mastoid matches; if several match, the first in
            // enumeration order wins.
            return mastoids.FirstOrDefault();
        }
    }
}
