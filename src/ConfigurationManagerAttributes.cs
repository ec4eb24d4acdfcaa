/*
 * The attributes the ConfigurationManager reads from a setting's first description tag; Jotunn reads
 * IsAdminOnly from the same object to sync the setting from the server. A null member leaves the
 * manager's default in place.
 */
namespace DiscoverySync
{
    internal sealed class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
        public int? Order;
        public bool? Browsable;
        public bool? ReadOnly;
        public string DispName;
        public string Description;
    }
}
