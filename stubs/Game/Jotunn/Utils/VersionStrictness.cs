// Stand-in for Jotunn's VersionStrictness: how much of a mod's version peers must share.
namespace Jotunn.Utils
{
    public enum VersionStrictness
    {
        None,
        Major,
        Minor,
        Patch,
    }
}
