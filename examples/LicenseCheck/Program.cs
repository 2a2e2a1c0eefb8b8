using System;
using System.ComponentModel;

namespace LicenseCheck {
    // A component licensed the way this assembly's controls are: LicenseManager finds
    // DeveloperLicenseProvider through the attribute and asks it for a licence.
    [LicenseProvider("Bratetec.Web.Maps.VE.Licensing.DeveloperLicenseProvider, Bratetec.Web.Maps.VE")]
    public class MapComponent {
    }

    public static class Program {
        public static int Main() {
            try {
                License license = LicenseManager.Validate(typeof(MapComponent), null);
                Console.WriteLine(license.LicenseKey);
                return 0;
            } catch (LicenseException e) {
                Console.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
