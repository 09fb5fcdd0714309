// Stand-in for the docking library's licence activation. It always refuses and keeps no key.
namespace Divelements.SandDock
{
    public static class DockSite
    {
        public static bool ActivateProduct(string licenseKey)
        {
            return false;
        }
    }
}
