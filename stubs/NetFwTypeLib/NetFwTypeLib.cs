/*
 * Stand-in for NetFwTypeLib, the COM interop of the Windows firewall (HNetCfg.FWRule and
 * HNetCfg.FwPolicy2). Only the interfaces and enums that Firewall.cs uses. The firewall objects
 * themselves are COM classes activated by ProgID, which Mono cannot do: nothing here implements them.
 */
namespace NetFwTypeLib
{
    public enum NET_FW_IP_PROTOCOL_
    {
        NET_FW_IP_PROTOCOL_TCP = 6,
        NET_FW_IP_PROTOCOL_UDP = 17,
        NET_FW_IP_PROTOCOL_ANY = 256
    }

    public enum NET_FW_RULE_DIRECTION_
    {
        NET_FW_RULE_DIR_IN = 1,
        NET_FW_RULE_DIR_OUT = 2
    }

    public enum NET_FW_ACTION_
    {
        NET_FW_ACTION_BLOCK = 0,
        NET_FW_ACTION_ALLOW = 1
    }

    public interface INetFwRule
    {
        string Name { get; set; }
        string Description { get; set; }
        string Grouping { get; set; }
        int Protocol { get; set; }
        string LocalPorts { get; set; }
        string RemoteAddresses { get; set; }
        NET_FW_RULE_DIRECTION_ Direction { get; set; }
        bool Enabled { get; set; }
        string InterfaceTypes { get; set; }
        NET_FW_ACTION_ Action { get; set; }
    }

    public interface INetFwRules
    {
        void Add(INetFwRule rule);
        void Remove(string name);
    }

    public interface INetFwPolicy2
    {
        INetFwRules Rules { get; }
    }
}
