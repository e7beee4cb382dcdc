// Stand-in for Jotunn's ConfigurationManagerAttributes: display and access hints a setting carries in its tags.
namespace Jotunn.Configs
{
    public class ConfigurationManagerAttributes
    {
        /// <summary>Only players with admin rights on the server may change the setting.</summary>
        public bool IsAdminOnly;
    }
}
