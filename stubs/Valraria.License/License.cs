// Stand-in for the maker's licence library (Valraria.License), which can't be had here: every check refuses (a trial, expired, with no installed licence).
using System.Collections.Generic;

namespace Valraria.License
{
    public enum ProductType { MxProduct, MobileWeb }

    public enum LicenseType { LT_MODULE }

    public class TrialFullControl
    {
        public TrialFullControl(ProductType product) { }

        public bool IsTrialVersion() { return true; }

        public bool IsTrialExpired() { return true; }
    }

    public class LicenseDef
    {
        public LicenseType LicenseType;
        public string Prefix;
    }

    public class LicenseControl
    {
        public List<LicenseDef> GetLicenseList() { return new List<LicenseDef>(); }

        public int GetInstalledLicenseCount(string loginString, LicenseType type, string prefix) { return 0; }

        public int GetEnabledLicenseCount(string loginString, LicenseType type, string prefix) { return 0; }
    }
}
