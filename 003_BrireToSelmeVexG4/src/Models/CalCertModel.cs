/*
 * Holds a calibration certificate's interval, reminder and last date, and works out the next due
 * date once, in the constructor, as display text.
 */
using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.SelmeVex.LDCommon.Properties;
using System;
using System.Globalization;
using System.Linq;

namespace BrireTo.SelmeVex.G4.Models
{
    public class CalCertModel
    {
        private CertInterval _interval;
        private CertReminder _reminder;
        private string _lastCert;
        private string _nextCert;

        public CalCertModel(int interval, int reminder, string lastCert)
        {
            _interval = (CertInterval)interval;
            _reminder = (CertReminder)reminder;
            _lastCert = lastCert;
            try
            {
                // Convert.ToDateTime parses with the current culture, and text it can't parse
                // makes NextCert the Unknown text. The year count is the digits in the interval's
                // enum name: a name containing 2 adds two years and prints yyyy-MMM-dd with
                // invariant month names, while a name without digits gives the Never text.
                DateTime last = (Convert.ToDateTime(_lastCert));
                char[] digitChars = ((CertInterval)interval).ToString().Where(t => Char.IsDigit(t)).ToArray();
                if (digitChars.Length > 0)
                {
                    int certYears = int.Parse(new String(digitChars));
                    DateTime next = last.AddYears(certYears);
                    _nextCert = next.ToString("yyyy'-'MMM'-'dd", CultureInfo.InvariantCulture);
                }
                else
                    _nextCert = Resources.GIDS_NEVER;
            }
            catch
            {
                _nextCert = Resources.GIDS_UNKNOWN;
            }
        }

        public CertInterval Interval { get => _interval; set => _interval = value; }
        public CertReminder Reminder { get => _reminder; set => _reminder = value; }
        public string LastCert { get => _lastCert; set => _lastCert = value; }
        public string NextCert { get => _nextCert; set => _nextCert = value; }
    }
}
