/*
 * Grants component licenses from a key kept in the current user's registry hive. The provider asks
 * `GetLicenseData` for the decrypted key text, wraps it in a `DeveloperLicense`, and checks it:
 * trial keys must not be past their embedded expiry date, and full keys used outside a web request
 * must carry an assembly name and version prefix. A key that is missing or fails these checks ends
 * in a `LicenseException`. When no key is stored, or the stored value is the bare trial marker,
 * `GetLicenseData` writes a fresh fourteen-day trial key, encrypted.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Resources;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;

namespace Bratetec.Web.Maps.VE.Licensing {
    internal class DeveloperLicense : License {
        private Type _type;
        private string _key;

        public DeveloperLicense(Type type, string key) {
            this._type = type;
            this._key = key;
        }

        public override string LicenseKey {
            get { return _key; }
        }

        public Type LicensedType {
            get { return _type; }
        }

        #region IDisposable Members

        public override void Dispose() {; }

        #endregion

        /// <summary>
        /// Comparison ignores case, so a key beginning with "trial" also counts; a null or empty
        /// key is never a trial.
        /// </summary>
        public bool IsTrial {
            get {
                if (string.IsNullOrEmpty(LicenseKey)) {
                    return false;
                } else {
                    return (LicenseKey.StartsWith("TRIAL", true, CultureInfo.InvariantCulture));
                }
            }
        }

        /// <summary>
        /// After the five-character marker, the key holds a four-digit year, two-digit month and
        /// two-digit day; a shorter or non-numeric trial key makes `Substring` or `int.Parse`
        /// throw. Non-trial keys report `DateTime.MinValue`.
        /// </summary>
        public DateTime ExpirationDate {
            get {
                if (IsTrial) {
                    string expiration = LicenseKey.Substring(5);
                    return new DateTime(int.Parse(expiration.Substring(0, 4)), int.Parse(expiration.Substring(4, 2)), int.Parse(expiration.Substring(6, 2)));
                } else {
                    return DateTime.MinValue;
                }
            }
        }
    }

    internal class DeveloperLicenseProvider : System.ComponentModel.LicenseProvider {
        /// <summary>
        /// Returns a license or throws; it never returns null.
        /// </summary>
        public override System.ComponentModel.License GetLicense(System.ComponentModel.LicenseContext context, Type type, object instance, bool allowExceptions) {
            DeveloperLicense ret = null;
            string expired = null;

            string render = GetLicenseData(type);
            if (!string.IsNullOrEmpty(render))
                ret = new DeveloperLicense(type, render);
            if (ret != null) {
                if (ret.IsTrial) {
                    // Only the date part is compared, so a trial stays valid through its expiry
                    // day.
                    if (DateTime.Compare(ret.ExpirationDate, DateTime.Today) < 0) {
                        expired = "Your Trial license expired on " + ret.ExpirationDate.ToString();
                        ret = null;
                    }
                } else if (HttpContext.Current == null) {
                    string expectedPrefix = type.Assembly.GetName().Name + " is licensed.;" + type.Assembly.GetName().Version.Major.ToString() + "." +
                        type.Assembly.GetName().Version.Minor.ToString() + ";";
                    bool bMatch = render.StartsWith(expectedPrefix, true, CultureInfo.InvariantCulture);

                    if (!bMatch) {
                        ret = null;
                    }
                }
            }

            if (ret == null) {
                const string k_smsg = "A valid license cannot be granted for Bratetec Web.Maps.VE v2.0. Contact Bratetec (http://bratetec.example) for more information.";
                // The expiry text is appended only when a trial failed on its date, not when no
                // key or a bad prefix caused the failure.
                if (string.IsNullOrEmpty(expired)) {
                    throw new LicenseException(type, instance, k_smsg);
                } else {
                    throw new LicenseException(type, instance, k_smsg + " " + expired);
                }
            }

            return ret;
        }

        /// <summary>
        /// Virtual, so a subclass can supply the key text from elsewhere; returns null or empty
        /// when no key is available.
        /// </summary>
        protected virtual string GetLicenseData(Type type) {
            string keyRegistryPath = @"Software\Bratetec\WebMapsVE20";
            string writeName = "License";
            string trialLicense = "TRIAL";
            string desiredValueWritten = null;
            // The same key bytes decrypt the stored value and encrypt a newly written trial key,
            // so both resource strings must stay unchanged for stored keys to remain readable.
            byte[] encryption_key = Encoding.ASCII.GetBytes(Properties.Resources.K1
                                                            + Properties.Resources.K2);

            Microsoft.Win32.RegistryKey key = null;
            try {
                key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyRegistryPath);
            } catch (Exception e) {
                // not going to make this work if we can't access the registry so pretend we didn't find anything
                key = null;
            }

            if (key != null)
                desiredValueWritten = (string)key.GetValue(writeName);

            // The bare trial marker is stored unencrypted, so it is passed through without
            // decrypting.
            if (desiredValueWritten != null && desiredValueWritten != trialLicense) {
                desiredValueWritten = EncryptedLicenseHelper.DecryptString(desiredValueWritten, encryption_key);
            }

            // If trial, then check to see if there is anything set in the registry
            // and create/replace it if necessary
            if (string.IsNullOrEmpty(desiredValueWritten) || desiredValueWritten == trialLicense) {
                // A web request with no stored key gets no trial written and returns empty, so
                // `GetLicense` throws.
                if (HttpContext.Current == null || desiredValueWritten == trialLicense) {
                    DateTime dt = DateTime.Now.AddDays(14);
                    key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(keyRegistryPath);
                    // The key is written as the marker followed by the expiry date in yyyyMMdd
                    // form, which matches what `ExpirationDate` parses.
                    desiredValueWritten = trialLicense + dt.Year.ToString("0000") + dt.Month.ToString("00") + dt.Day.ToString("00");
                    key.SetValue(writeName, EncryptedLicenseHelper.EncryptString(desiredValueWritten, encryption_key), Microsoft.Win32.RegistryValueKind.String);
                }
            }
            // Closes whichever key is held last, the opened key or the one from `CreateSubKey`.
            if (key != null)
                key.Close();

            return desiredValueWritten;
        }
    }
}
