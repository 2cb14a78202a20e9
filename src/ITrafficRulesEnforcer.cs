namespace TunnelClient {
    using System;
    using System.Collections.Generic;
    using VPNCommon;

    /// <summary>
    /// Interface responsible for loading, verifying and applying the
    /// traffic rules (appRules, domainRules, bypassRules and ipRules).
    /// </summary>
    public interface ITrafficRulesEnforcer {
        /// <summary>
        /// Get the domain resolution list.
        /// </summary>
        /// <returns>Return the domain resolution list.</returns>
        List<string> GetDomainResolutionList();

        /// <summary>
        /// Gets the default action to be taken if there is no match.
        /// </summary>
        /// <returns>Returns the default action.</returns>
        VPN_ACTION GetDefaultAction();

        /// <summary>
        /// Applies the IP, app or domain rules based on the parameters passed in (including hostname).
        /// If any rule matches, the appropriate action for that rule is taken, otherwise the default action is taken.
        /// </summary>
        /// <param name="protocol">Tunnel or local or block.</param>
        /// <param name="uid">indicates UID was processed or not.</param>
        /// <param name="friendlyName">Friendly app name.</param>
        /// <param name="proxyInfo">Proxy URL.</param>
        /// <param name="isIPRuleMatched">tells if IP rule was match or not.</param>
        /// <param name="hostname">The hostname to check is set or not.</param>
        /// <param name="ipDest">Holds address and port.</param>
        /// <param name="destPort">destination port to be connected to.</param>
        /// <returns>Returns the action if matches any rule (or) default action.</returns>
        VPN_ACTION ApplyRuleOnAccess(VPN_PROTOCOL protocol, string uid, out string friendlyName, out ProxyInfo proxyInfo,
                                     out bool isIPRuleMatched, string hostname, IDestination ipDest,
                                     ushort destPort = 0);

        /// <summary>
        /// Applies the app or domain rules based on the parameters passed in (including hostname).
        /// If any rule matches, the appropriate action for that rule is taken, otherwise the default action is taken.
        /// </summary>
        /// <param name="protocol">Tunnel or local or block.</param>
        /// <param name="uid">indicates UID was processed or not.</param>
        /// <param name="proxyInfo">Proxy URL.</param>
        /// <param name="hostname">The hostname to check is set or not.</param>
        /// <param name="destPort">destination port to be connected to.</param>
        /// <returns>Returns the action if matches any rule (or) default action.</returns>
        VPN_ACTION ApplyRule(VPN_PROTOCOL protocol, string uid, out ProxyInfo proxyInfo, string hostname, ushort destPort = 0);

        /// <summary>
        /// Applies the IP rule based on the parameters passed in (including hostname).
        /// If any rule matches, the appropriate action for that rule is taken, otherwise the default action is taken.
        /// </summary>
        /// <param name="protocol">Tunnel or local or block.</param>
        /// <param name="uid">indicates UID was processed or not.</param>
        /// <param name="proxyInfo">Proxy URL.</param>
        /// <param name="ipDest">Holds ipaddress and port to connect.</param>
        /// <returns>Returns the action if matches any rule (or) default action.</returns>
        VPN_ACTION ApplyRuleOnIP(VPN_PROTOCOL protocol, string uid, out ProxyInfo proxyInfo, IDestination ipDest);

        /// <summary>
        /// Applies the domain rule based on the parameter passed in (including hostname).
        /// If any rule matches, the appropriate action for that rule is taken, otherwise the default action is taken.
        /// </summary>
        /// <param name="domain">hostname to check.</param>
        /// <returns>Returns the action if matches any rule (or) default action.</returns>
        VPN_ACTION ApplyRuleOnDomain(string domain);

        /// <summary>
        /// Returns wether the profile configuration has changed since last fetch.
        /// </summary>
        /// <param name="pc">Profile configuration to check the changes.</param>
        /// <returns>Returns true if profile configuration has changed, otherwise returns false.</returns>
        bool IsTrafficRulesChanged(ProfileConfiguration pc);

        /// <summary>
        /// Imports the rules from from profile configuration.
        /// </summary>
        /// <param name="pc">Profile configuration to import.</param>
        /// <returns>Returns true for successful loading, otherwise returns false.</returns>
        bool ImportRulesFromProfileConfiguration(ProfileConfiguration pc);

        /// <summary>
        /// Registers the filters and callouts to enforce the app and ip rules.
        /// </summary>
        /// <returns>Returns true for successful registration, otherwise returns false.</returns>
        bool RegisterAllTestFilters();

	    /// <summary>
	    /// Registers the filters and callouts to enforce the app and ip rules.
	    /// </summary>
        /// <param name="whitelistedAppLocations">List of whitelisted application paths.</param>
	    /// <returns>Returns true for successful registration, otherwise returns false.</returns>
	    bool RegisterAllTestFilters(string[] whitelistedAppLocations);

        /// <summary>
        /// Unregisters the filters and callouts.
        /// </summary>
        void UnregisterAllFiltersAndCallout();

        /// <summary>
        /// Helper to handle (on un-install, svchost,iplib,ethierneterAdapterName) registry consideration.
        /// </summary>
        void OnAppInstallUninstallChanged();

        /// <summary>
        /// Get the active flag with respect to netservicedruns registries.
        /// </summary>
        int GetSvcHostFlag();

        /// <summary>
        /// Sets the flag for using the Windows Name Resolution Policy Table (NRPT). The caller
        /// supplies the value; it is not read from a ProfileConfiguration argument here.
        /// </summary>
        void SetNrptFlag(bool useNrpt);

        /// <summary>
        /// Gets the TunnelMode.
        /// </summary>
        /// <returns>TunnelMode.</returns>
        TUNNEL_MODE GetTunnelMode();

        /// <summary>
        /// Clears all the tunnel rules.
        /// </summary>
        void ClearTrafficRules();

        /// <summary>
        /// Returns the prelogon status as a plain bool, so no value is reserved for an unknown
        /// status.
        /// </summary>
        bool GetPrelogonStatus();

        /// <summary>
        /// Resolves each AppInfo path in the context of the user token hToken and returns the
        /// resolved list. The token is a raw handle, so the caller must keep it open until the call
        /// returns. This contract does not say what happens with a null list or an IntPtr.Zero
        /// token.
        /// </summary>
        List<AppInfo> GetResolvedPathList(List<AppInfo> paths, IntPtr hToken);
        /// <summary>
        /// Same resolution as GetResolvedPathList, but without a token argument, so no user token
        /// is supplied for resolving the paths.
        /// </summary>
        List<AppInfo> GetResolvedPathSystemList(List<AppInfo> paths);
        /// <summary>
        /// Returns true if hostname belongs to the domains set to use internal DNS. Only the name
        /// is passed in, with no address or port.
        /// </summary>
        bool CheckIfDomainPartOfUseInternalDnsForDomains(string hostname);
    }
}
