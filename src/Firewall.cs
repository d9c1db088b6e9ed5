/*
 * Creates and deletes inbound Windows Firewall rules through the COM firewall policy objects. Each
 * method returns 1 on success and 0 on failure, so an installer step can branch on an integer.
 * Both methods write a banner to the log first. Any exception is caught, logged, and shown to the
 * user as a localized message followed by the exception text.
 */
using System;
using NetFwTypeLib;

namespace InstallerUtilities
{
    public class Firewall
    {
        public int AddInboundTCPPortException(string customActionData)
        {
            Logging.UpdateLogFile("*************************************");
            Logging.UpdateLogFile("** AddInboundTCPPortException() **");

            // Declared before the try so the catch block can name the rule; if the input fails to
            // split, the message shows an empty name.
            string port = string.Empty;
            string ruleName = string.Empty;
            string ruleDescription = string.Empty;

            try
            {
                // The input must hold at least three semicolon-separated fields, e.g.
                // "8080;MyRule;Allows clients" gives port "8080", name "MyRule" and the
                // description. With fewer fields, indexing throws, which is caught below and
                // returns 0. Extra fields are ignored, and the port text is passed on unchecked.
                string[] args = customActionData.Split(';');
                port = args[0];
                ruleName = args[1];
                ruleDescription = args[2];
                Logging.UpdateLogFile(string.Format("Rule: '{0}' - '{1}' on port {2}",
                                                    ruleName,
                                                    ruleDescription,
                                                    port));

                // The rule is only a detached COM object until it is added to the policy's rule
                // collection at the end.
                Type t = Type.GetTypeFromProgID("HNetCfg.FWRule");
                INetFwRule rule = (INetFwRule)Activator.CreateInstance(t);
                rule.Name              = ruleName;
                rule.Description       = ruleDescription;
                rule.Grouping          = "Selmetra Calibration Software";
                // Protocol has to be set before LocalPorts, because the firewall API rejects local
                // ports on a rule that has no TCP or UDP protocol.
                rule.Protocol          = (int)NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP;
                rule.LocalPorts        = port;
                // Together with InterfaceTypes "All", this admits traffic from any remote address
                // on every kind of network interface.
                rule.RemoteAddresses   = "*";
                rule.Direction         = NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN;
                rule.Enabled           = true;
                rule.InterfaceTypes    = "All";
                rule.Action            = NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
                Type tPolicy = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
                INetFwPolicy2 fwPolicy2 = (INetFwPolicy2)Activator.CreateInstance(tPolicy);
                // Nothing here checks for an existing rule with the same name, so repeated calls
                // can leave several rules that share one name.
                fwPolicy2.Rules.Add(rule);
                Logging.UpdateLogFile("Rule added successfully");
            }
            catch(Exception ex)
            {
                Logging.UpdateLogFile(string.Format("EXCEPTION: {0}", Windows.GetExceptionMessages(ex)));
                
                Windows.ShowMessage(Localization.L.Instance.__("KEY_MSG_CANNOT_CREATE_FIREWALL_RULE",
                                                               ruleName)
                                    + " "
                                    + Windows.GetExceptionMessages(ex));
                // 0 tells the caller the rule was not created; the user has already seen why.
                return 0;
            }

            return 1;
        }

        public int RemoveFirewallRule(string name)
        {
            Logging.UpdateLogFile("*************************************");
            Logging.UpdateLogFile("** RemoveFirewallRule() **");
            Logging.UpdateLogFile(string.Format("Removing rule '{0}'...", name));

            try
            {
                // A fresh policy object is created on each call, so no firewall state is kept
                // between calls.
                Type t = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
                INetFwPolicy2 fwPolicy2 = (INetFwPolicy2)Activator.CreateInstance(t);
                fwPolicy2.Rules.Remove(name);
                Logging.UpdateLogFile("Rule removed successfully");
            }

            catch (Exception ex)
            {
                Logging.UpdateLogFile(string.Format("EXCEPTION: {0}", Windows.GetExceptionMessages(ex)));

                Windows.ShowMessage(Localization.L.Instance.__("KEY_MSG_CANNOT_REMOVE_FIREWALL_RULE", name)
                                    + " "
                                    + Windows.GetExceptionMessages(ex));

                return 0;
            }

            return 1;
        }
    }
}
