// Stand-in for Infralution.Licensing.WPF (licence check). The check stays in force: this stand-in holds
// no key and never finds, installs or creates a licence, and its evaluation dialog always denies, so
// the licensed features stay off.
using System;

namespace Infralution.Licensing.WPF
{
    /// <summary>An installed licence. No instance is ever made here: no licence can be found or installed.</summary>
    public sealed class AuthenticatedLicense
    {
        private AuthenticatedLicense()
        {
        }

        /// <summary>The product information the licence was issued with.</summary>
        public string ProductInfo { get; private set; }
    }

    /// <summary>Raised when a licence cannot be authenticated.</summary>
    public class AuthenticatedLicenseException : Exception
    {
    }

    /// <summary>Reads the licence file. No licence is ever found: GetLicense returns null.</summary>
    public class AuthenticatedLicenseProvider
    {
        public AuthenticatedLicenseProvider(string licenseParameters, string licenseFile)
        {
        }

        public AuthenticatedLicense GetLicense()
        {
            return null;
        }
    }

    /// <summary>The licence installation form. Nothing is installed: ShowDialog returns no licence.</summary>
    public class AuthenticatedLicenseInstallForm
    {
        public AuthenticatedLicense ShowDialog(AuthenticatedLicenseProvider provider, AuthenticatedLicense license)
        {
            return null;
        }
    }

    /// <summary>Keeps track of an evaluation period.</summary>
    public abstract class EvaluationMonitor
    {
    }

    /// <summary>An evaluation monitor kept in the registry; this stand-in records nothing.</summary>
    public class RegistryEvaluationMonitor : EvaluationMonitor
    {
        public RegistryEvaluationMonitor(string password)
        {
        }
    }

    public enum EvaluationDialogResult
    {
        Allow,
        Deny,
        Authenticate
    }

    /// <summary>The evaluation dialog. The evaluation is always denied.</summary>
    public class EvaluationDialog
    {
        public EvaluationDialogResult ShowDialog(EvaluationMonitor monitor)
        {
            return EvaluationDialogResult.Deny;
        }
    }
}
