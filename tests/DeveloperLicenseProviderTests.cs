/*
 * Checks how DeveloperLicenseProvider handles a missing, trial, expired or full licence under the
 * current user's registry key, both outside and inside a web request. Each test writes the stored
 * value encrypted with the same helper and key the provider uses, then goes through
 * LicenseManager.Validate.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Web;
using Bratetec.Web.Maps.VE.Licensing;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bratetec.Web.Maps.VE.Tests {
    [LicenseProvider(typeof(DeveloperLicenseProvider))]
    public class LicensedComponent {
    }

    public class DeveloperLicenseProviderTests {
        private const string KeyPath = @"Software\Bratetec\WebMapsVE20";
        /// <summary>
        /// Built from the same two resources as the provider's key, so the tests can read and write
        /// values the provider accepts.
        /// </summary>
        private static readonly byte[] EncryptionKey = Encoding.ASCII.GetBytes(Properties.Resources.K1 + Properties.Resources.K2);

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with no stored licence;
        /// false means an absent key raises no error.
        /// </summary>
        public DeveloperLicenseProviderTests() {
            Registry.CurrentUser.DeleteSubKeyTree(KeyPath, false);
        }

        private static DeveloperLicense Validate() {
            return (DeveloperLicense)LicenseManager.Validate(typeof(LicensedComponent), null);
        }

        private static void Store(string value) {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath)) {
                key.SetValue("License", value);
            }
        }

        private static string Stored() {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyPath)) {
                return key == null ? null : (string)key.GetValue("License");
            }
        }

        /// <summary>
        /// The expiry date becomes an 8-digit year, month and day suffix after the TRIAL prefix.
        /// </summary>
        private static string TrialKey(DateTime date) {
            return "TRIAL" + date.ToString("yyyyMMdd");
        }

        [Fact]
        public void FirstUseWritesAnEncryptedFourteenDayTrialAndGrantsIt() {
            DateTime expires = DateTime.Today.AddDays(14);

            DeveloperLicense license = Validate();

            Assert.Equal(TrialKey(expires), license.LicenseKey);
            Assert.True(license.IsTrial);
            Assert.Equal(expires, license.ExpirationDate);
            // Shows that the registry holds ciphertext rather than the plain trial key.
            Assert.NotEqual(TrialKey(expires), Stored());
            Assert.Equal(TrialKey(expires), EncryptedLicenseHelper.DecryptString(Stored(), EncryptionKey));
        }

        [Fact]
        public void StoredTrialIsRefusedOnceExpiredAndAPlainTrialIsReplaced() {
            DateTime expired = DateTime.Today.AddDays(-1);
            Store(EncryptedLicenseHelper.EncryptString(TrialKey(expired), EncryptionKey));

            LicenseException refused = Assert.Throws<LicenseException>(() => Validate());
            // The message uses the date's culture-dependent ToString(), so the test formats it the
            // same way.
            Assert.Contains("expired on " + expired.ToString(), refused.Message);

            // A bare TRIAL with no date is rewritten as a new fourteen-day trial.
            Store("TRIAL");
            Assert.Equal(TrialKey(DateTime.Today.AddDays(14)), Validate().LicenseKey);
        }

        [Fact]
        public void FullKeyForAnotherVersionIsRefusedOutsideAWebRequest() {
            Version version = typeof(LicensedComponent).Assembly.GetName().Version;
            // Has the form "name is licensed.;major.minor;" with the major number raised by one;
            // for example, version 2.0 gives 3.0.
            string key = typeof(LicensedComponent).Assembly.GetName().Name + " is licensed.;" + (version.Major + 1) + "." + version.Minor + ";";
            Store(EncryptedLicenseHelper.EncryptString(key, EncryptionKey));

            LicenseException refused = Assert.Throws<LicenseException>(() => Validate());
            Assert.DoesNotContain("expired", refused.Message);
        }

        [Fact]
        public void InsideAWebRequestAMissingKeyIsRefusedAndAPlainTrialIsReplaced() {
            // A dummy request makes the provider see a web request.
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(TextWriter.Null));
            try {
                LicenseException refused = Assert.Throws<LicenseException>(() => Validate());
                Assert.DoesNotContain("expired", refused.Message);
                // Inside a request, no trial is written to the registry.
                Assert.Null(Registry.CurrentUser.OpenSubKey(KeyPath));

                Store("TRIAL");
                Assert.Equal(TrialKey(DateTime.Today.AddDays(14)), Validate().LicenseKey);
            } finally {
                // Reset so that later tests run outside a web request.
                HttpContext.Current = null;
            }
        }
    }
}
