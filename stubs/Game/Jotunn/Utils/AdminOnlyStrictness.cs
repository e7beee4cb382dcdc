// Stand-in for Jotunn's AdminOnlyStrictness: when admin-only settings are locked for non-admins.
namespace Jotunn.Utils
{
    public enum AdminOnlyStrictness
    {
        IfOnServer,
        Always,
    }
}
