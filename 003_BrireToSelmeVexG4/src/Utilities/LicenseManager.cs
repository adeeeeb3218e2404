/*
 * Loads, checks and installs an authenticated license through the licensing library. The
 * constructor sets the static file path and provider, so it must run before InstallLicense or
 * CheckHvmLicense, both of which use the provider. CheckHvmLicense reads any saved license and,
 * unless silent, keeps showing the evaluation dialog until the user allows evaluation, denies, or
 * installs a license. It then reports HVM, Eval or None. The static _license is shared by the
 * License property and both entry points, so whichever ran last decides what License returns.
 */
using Infralution.Licensing.WPF;
using BrireTo.SelmeVex.G4.Core;
using System;

namespace BrireTo.SelmeVex.G4.Utilities {
    public class LicenseManager {
        private static string _licenseFile;
        private static AuthenticatedLicense _license;
        private static AuthenticatedLicenseProvider _licenseProvider;
        /// <summary>
        /// Parameter XML handed unchanged to the provider; nothing in this class reads its
        /// contents.
        /// </summary>
        private const string LICENSE_PARAMETERS =
@"<AuthenticatedLicenseParameters>
	  <EncryptedLicenseParameters>
	    <ProductName>G4 Utility</ProductName>
	    <RSAKeyValue>
	      <Modulus>vuBG0ZnEXIZ+Qkrdiw9pa6P9Vxll19C2OpgVgQmEa/GMQfKWjw1dVCvGctZyrB4rGZjEW31x+8UzFHPpzPUpsVPxE7xejhlpR4Y5C47Xo2raDD6+JUIm9bogW+pFS/xiwSWJfD79vaHKgeBhQemhm2bcdWX7hcV4P9Vxm6l5mIE=</Modulus>
	      <Exponent>AQAB</Exponent>
	    </RSAKeyValue>
	    <DesignSignature>Lft0x5gAMrkRG0BRE1di0zhLebIbnR/A9N4ZIqAENiUvKSJlIC5+PadWmvCsHsGbnH55pVALfPY84DJV5zsCvDbckbmfgTBNa1cv6gZnvv7liXEno7seSnb5Y6sVsJRxrIzo+7qbM/wwsdvFZYUndEGqlqzjfJEIamS/xXHQtgc=</DesignSignature>
	    <RuntimeSignature>DZkTj4F8WuUpBwALDkMFqfnGFiGYnv1uoLfikXl8EFOfM8Rguu1sOsieyMvkz4qfmxOy1lgrcXnbXCaHF0cwV82hKNN12eb/v+JoiwLCJ75AA44ypB7oFLQDG/EFXvFOIl8k0Vbg90NXhUI2NLb0m0ZwvPspKM8IZNEPtzqXZdM=</RuntimeSignature>
	    <KeyStrength>7</KeyStrength>
	  </EncryptedLicenseParameters>
	  <BlockTerminalServices>True</BlockTerminalServices>
	  <DisableExpiredLicenses>True</DisableExpiredLicenses>
	  <AuthenticationServerURL>https://licensing.example/authenticate/AuthenticationService.asmx</AuthenticationServerURL>
	  <ServerRSAKeyValue>
	    <Modulus>2H6D7Pws6fjDaHoXZ4EPlVsHIdS9Z7RqsmmA+Ig3A+XTJF+QreRTTMeYnjIks0QhAGcwxDVUYwbO0i7Lz3nrX1MtKBeXvxSNMiv7pDf8DzW3pZBfbvhBkRCZktBT6KsOWxH6wd+O2lyl5u00XsipRmUXu4FIszlp/k05BU7DljE=</Modulus>
	    <Exponent>AQAB</Exponent>
	  </ServerRSAKeyValue>
	</AuthenticatedLicenseParameters>";


        public LicenseManager() {
            // The license file sits under the machine-wide common application data folder, so
            // every user on the computer shares one license file.
            _licenseFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Infralution\Licenses\G4_Utility.lic";
            _licenseProvider = new AuthenticatedLicenseProvider(LICENSE_PARAMETERS, _licenseFile);
        }

        public static Infralution.Licensing.WPF.AuthenticatedLicense License {
            get { return _license; }
        }

        public static void InstallLicense() {
            var licenseInstaller = new AuthenticatedLicenseInstallForm();
            // The current license is passed to the form, and whatever the form returns replaces
            // _license.
            _license = licenseInstaller.ShowDialog(_licenseProvider, _license);
        }

        [STAThread]
        public LicenseType CheckHvmLicense(bool silent = false) {
            var EvalUsed = false;

            // first check whether there is a current license
            try {
                // A failed read is logged and leaves _license as it was before the call, which is
                // null on the first call.
                _license = _licenseProvider.GetLicense();
            } catch (Exception ex) {
                LogFile.WriteLog(string.Format("Error getting license.\n\nException: {0}", ex.Message));
            }

            if (silent == false) {
                // Each pass shows the evaluation dialog. Authenticate opens the install form and
                // loops again, so the dialog returns until a license is installed or the user
                // picks Allow or Deny.
                while (_license == null) {
                    // check evaluation status
                    EvaluationMonitor monitor = new RegistryEvaluationMonitor("MyEvaluationPassword");
                            // record evaluation with the registry
                    EvaluationDialogResult evalResult = new EvaluationDialog().ShowDialog(monitor);
                    if (evalResult == EvaluationDialogResult.Deny) {
                        break;
                    } else if (evalResult == EvaluationDialogResult.Allow) {
                        EvalUsed = true;
                        break;
                    } else if (evalResult == EvaluationDialogResult.Authenticate) {
                        var licenseInstaller = new AuthenticatedLicenseInstallForm();
                        _license = licenseInstaller.ShowDialog(_licenseProvider, _license);
                    }
                }
            }

            if (_license != null) {
                // Only a license whose ProductInfo is exactly "HVM" counts; any other installed
                // license falls through to the evaluation check.
                if (_license.ProductInfo == "HVM") {
                    App.Messenger.NotifyColleagues("HVM license has been validated");
                    return LicenseType.HVM;
                }
            }

            // Example: with no license, choosing Allow returns Eval and choosing Deny returns
            // None. In silent mode EvalUsed stays false, so a missing or non-HVM license returns
            // None.
            if (EvalUsed == true) {
                App.Messenger.NotifyColleagues("HVM license has been validated");
                return LicenseType.Eval;
            }

            return LicenseType.None;
        }
    }
}
