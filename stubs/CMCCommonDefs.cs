// Stand-in for the maker's shared definitions (CMCCommon), which are not available here.
// It gives the registry path, under HKEY_CURRENT_USER, below which the shared components keep
// their settings.
namespace CMCCommon
{
    public static class CMCCommonDefs
    {
        public static string GetSharedComponentsRegistryRoot()
        {
            return "Software\\Shared Components";
        }
    }
}
