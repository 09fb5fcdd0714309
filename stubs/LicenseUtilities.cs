// Stand-in for the maker's licence check, which cannot be had here. It always refuses, so Main
// ends at once.
namespace NationalInstruments.VeriStand.Internal
{
    public enum LicenseStatus
    {
        Uninitialized,
    }

    public static class LicenseUtilities
    {
        public static LicenseStatus LicenseDialog()
        {
            return LicenseStatus.Uninitialized;
        }
    }
}
