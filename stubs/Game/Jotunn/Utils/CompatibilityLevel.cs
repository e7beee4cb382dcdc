// Stand-in for Jotunn's CompatibilityLevel: whether peers must have a mod to connect.
namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        NotEnforced,
        VersionCheckOnly,
        EveryoneMustHaveMod,
        ClientMustHaveMod,
        ServerMustHaveMod,
    }
}
