/*
 * Decides whether a connection, DNS query or IP destination is tunnelled, blocked, bypassed or
 * proxied, by walking an ordered list of traffic rules taken from a ProfileConfiguration.
 * ImportRulesFromProfileConfiguration builds the rules, default action, tunnel mode and domain
 * list in locals and swaps them in under the write lock. The ApplyRule* lookups read them under
 * the read lock and mostly return the action of the first rule that matches by application,
 * domain, port or address. OnConfigChanged first registers filters for listed applications that
 * have appeared since the last import, then rebuilds the rules only when IsTrafficRulesChanged
 * finds a difference, and RegisterAllTestFilters pushes filters to WfpInterfaceAdapter from rules
 * that must already be imported.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using VPNCommon;
using VPNUtils;

namespace TunnelClient
{
    public class TrafficRulesEnforcer : AbstractConfigChange, ITrafficRulesEnforcer
    {
        /// <summary>
        /// Guards rules, tunnelDomainResolution, defaultAction and tunnelMode: imports take the
        /// write lock to swap them and lookups take the read lock. The lock is created with the
        /// default no-recursion policy, so a method holding it must not call another method that
        /// enters it again on the same thread.
        /// </summary>
        private readonly ReaderWriterLockSlim rwLock = new ReaderWriterLockSlim();
        /// <summary>
        /// Ordered rule list, null until the first successful import; lookups treat null or empty
        /// as no match and return UNASSIGNED. Import replaces the whole list, while
        /// ClearTrafficRules empties it in place.
        /// </summary>
        private List<RuleInformation> rules;
        /// <summary>
        /// Domains to resolve through the tunnel, holding a dot-prefixed copy beside each plain
        /// entry, as built by ImportDomainResolutionList.
        /// </summary>
        private List<string> tunnelDomainResolution = new List<string>();
        private VPN_ACTION defaultAction;
        /// <summary>
        /// Stays PER_APP_MODE until an import sets the configured mode; in this mode the lookups
        /// try only rules that list the requesting application.
        /// </summary>
        private TUNNEL_MODE tunnelMode = TUNNEL_MODE.PER_APP_MODE;
        /// <summary>
        /// Set by GetActualPathFromEnvironmentVariable: true when environment-variable paths had to
        /// be expanded without a logged-in interactive user, false after a successful
        /// impersonation.
        /// </summary>
        private bool isClientStartedPrelogon;
        /// <summary>
        /// Set through SetNrptFlag and read without the lock; when false, filter registration and
        /// GetSvcHostFlag take their useDriverDns branches.
        /// </summary>
        private bool bUseNrpt;
        /// <summary>
        /// Identifiers of listed modern applications that resolved to no files; only the keys are
        /// used and the values stay null. Cleared at the start of each import and retried by
        /// OnAppInstallUninstallChanged.
        /// </summary>
        private ConcurrentDictionary<string, List<string>> unresolvedModernAppsPfn = new ConcurrentDictionary<string, List<string>>();
        /// <summary>
        /// Identifiers that did resolve during import, mapped to the file paths found for them;
        /// cleared together with the other tracking collections on import.
        /// </summary>
        private ConcurrentDictionary<string, List<string>> resolvedModernAppsPfn = new ConcurrentDictionary<string, List<string>>();
        /// <summary>
        /// Classic application paths that did not exist on disk when parsed or expanded, each held
        /// once; a path is removed when OnAppInstallUninstallChanged finds the file. A plain List,
        /// used without locking.
        /// </summary>
        private List<string> unresolvedClassicApps = new List<string>();

        /// <summary>
        /// Returns the live list instance; import assigns a new list rather than editing this one,
        /// so a caller keeping the reference goes on seeing the contents from the import that was
        /// current when it asked.
        /// </summary>
        public List<string> GetDomainResolutionList()
        {
            return tunnelDomainResolution;
        }

        /// <summary>
        /// Reads the field without taking rwLock, so ApplyRuleOnDomain can call it while already
        /// holding the read lock.
        /// </summary>
        public VPN_ACTION GetDefaultAction()
        {
            Log.DebugLog("GetDefaultAction {0}", defaultAction);
            return defaultAction;
        }

        public bool GetPrelogonStatus()
        {
            return isClientStartedPrelogon;
        }

        /// <summary>
        /// Walks the rules in order for a connection from application uid to hostname, ipDest and
        /// destPort, using the domain-then-IP GetAction. In per-app mode only rules listing the uid
        /// (case-insensitive) are tried, and the application's signature is checked through
        /// ValidateApplicationIntegrity; a failed check gives BLOCK at once. In full-device mode
        /// every rule is tried regardless of uid. The first non-UNASSIGNED action wins;
        /// isIPRuleMatched reflects the last rule evaluated and friendlyName is filled only in
        /// per-app mode. An exception is logged and the action reached so far is returned.
        /// </summary>
        public VPN_ACTION ApplyRuleOnAccess(VPN_PROTOCOL protocol, string uid, out string friendlyName, out ProxyInfo proxyInfo, out bool isIPRuleMatched, string hostname, IDestination ipDest, ushort destPort)
        {
            proxyInfo = null;
            var action = VPN_ACTION.UNASSIGNED;
            isIPRuleMatched = false;
            Log.DebugLog("ApplyRuleOnAccess invoked");
            friendlyName = string.Empty;
            rwLock.EnterReadLock();
            // The lock is released by hand here because the try/finally that normally releases it
            // starts below; returning without this call would leave the read lock held.
            if (rules == null || rules.Count <= 0)
            {
                rwLock.ExitReadLock();
                return action;
            }

            try
            {
                var validationDone = false;
                foreach (var rule in rules)
                {
                    var result = rule.ListOfAppInfo.FirstOrDefault(x => string.Equals(x.Uid, uid, StringComparison.OrdinalIgnoreCase));
                    if (tunnelMode == TUNNEL_MODE.PER_APP_MODE)
                    {
                        if (result == null || string.IsNullOrEmpty(result.Uid))
                            continue;

                        friendlyName = result.FriendlyName;
                        action = GetAction(rule, out isIPRuleMatched, hostname, ipDest, destPort);

                        // validationDone is the out flag from ValidateApplicationIntegrity; once
                        // it reports a completed check, later matching rules skip the check. A
                        // pass that did not complete, such as with checking disabled or no subject
                        // name on the app, lets the next matching rule check again.
                        if (!validationDone && !ValidateApplicationIntegrity(result.Uid, friendlyName, result.SubjectName, out validationDone))
                        {
                            Log.DebugLog("ValidateApplicationIntegrity failed for app {0}", friendlyName);
                            action = VPN_ACTION.BLOCK;
                            break;
                        }
                    }
                    else
                    {
                        action = GetAction(rule, out isIPRuleMatched, hostname, ipDest, destPort);
                    }
                    // Example: rules ranked 1 and 2 both list the app; rule 1 has only a domain
                    // entry that does not match the host, so it gives UNASSIGNED and rule 2 is
                    // tried next.
                    if (VPN_ACTION.UNASSIGNED != action)
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "ApplyRule");
            }
            finally
            {
                rwLock.ExitReadLock();
            }

            return action;
        }

        /// <summary>
        /// Same rule walk as ApplyRuleOnAccess but with the hostname-and-port GetAction, no IP
        /// fallback and no signature check, so an empty hostname gives UNASSIGNED from every rule.
        /// In per-app mode rules not listing uid are skipped; in other modes every rule is tried.
        /// </summary>
        public VPN_ACTION ApplyRule(VPN_PROTOCOL protocol, string uid, out ProxyInfo proxyInfo, string hostname, ushort destPort)
        {
            proxyInfo = null;
            var action = VPN_ACTION.UNASSIGNED;
            Log.DebugLog("ApplyRule invoked");
            rwLock.EnterReadLock();
            if (rules == null || rules.Count <= 0)
            {
                rwLock.ExitReadLock();
                return action;
            }

            try
            {
                foreach (var rule in rules)
                {
                    var result = rule.ListOfAppInfo.FirstOrDefault(x => string.Equals(x.Uid, uid, StringComparison.OrdinalIgnoreCase));
                    if (tunnelMode == TUNNEL_MODE.PER_APP_MODE)
                    {
                        if (result == null || string.IsNullOrEmpty(result.Uid))
                            continue;

                        action = GetAction(rule, hostname, destPort);
                        if (VPN_ACTION.UNASSIGNED == action)
                            continue;
                        else
                            break;
                    }
                    else
                    {
                        action = GetAction(rule, hostname, destPort);
                    }
                    if (VPN_ACTION.UNASSIGNED != action)
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "ApplyRule");
            }
            finally
            {
                rwLock.ExitReadLock();
            }

            return action;
        }

        /// <summary>
        /// Chooses the action for a DNS name from domain entries only, falling back to the default
        /// action. Per-app mode: a TUNNEL or BLOCK match stops the walk, a BYPASS match is
        /// remembered while the walk goes on, and other actions such as PROXY are ignored; a final
        /// BYPASS or no match yields the default. Full-device mode: the first rule with any action
        /// wins, and BYPASS becomes LOCAL_DNS when the default is TUNNEL or BLOCK.
        /// </summary>
        public VPN_ACTION ApplyRuleOnDomain(string domain)
        {
            var action = VPN_ACTION.UNASSIGNED;
            Log.DebugLog("ApplyRuleOnDomain invoked domain: {0}", domain);
            rwLock.EnterReadLock();
            if (rules == null || rules.Count <= 0)
            {
                rwLock.ExitReadLock();
                return action;
            }

            try
            {
                if (tunnelMode == TUNNEL_MODE.PER_APP_MODE)
                {
                    var matchedaction = VPN_ACTION.UNASSIGNED;
                    foreach (var rule in rules)
                    {
                        matchedaction = GetAction(rule, domain);
                        if (VPN_ACTION.TUNNEL == matchedaction || VPN_ACTION.BLOCK == matchedaction)
                        {
                            action = matchedaction;
                            Log.DebugLog("PER-APP rule match domain: {0} rank:{1} action:{2}", domain, rule.SequenceNumber, rule.Action);
                            break;
                        }
                        else if (VPN_ACTION.BYPASS == matchedaction)
                        {
                            // Example: rule 1 BYPASS on *.example.com, rule 2 TUNNEL on *; for
                            // mail.example.com rule 1 sets BYPASS, then rule 2 matches and TUNNEL
                            // is returned.
                            action = matchedaction;
                            Log.DebugLog("PER-APP rule match domain: {0} rank:{1} action:{2}", domain, rule.SequenceNumber, rule.Action);
                        }
                    }

                    // Example: default TUNNEL with only a BYPASS match gives TUNNEL here, so in
                    // per-app mode a bypass match alone still ends in the default action.
                    if (VPN_ACTION.BYPASS == action || VPN_ACTION.UNASSIGNED == action)
                    {
                        action = GetDefaultAction();
                        Log.DebugLog("PER-APP DefaultRule  domain:{0}  action: {1}", domain, action);
                    }
                }
                else
                {
                    foreach (var rule in rules)
                    {
                        action = GetAction(rule, domain);
                        if (VPN_ACTION.UNASSIGNED != action)
                        {
                            Log.DebugLog("Full Device rule match domain: {0} rank:{1} action:{2}", domain, rule.SequenceNumber, rule.Action);
                            break;
                        }
                    }

                    if (VPN_ACTION.BYPASS == action || VPN_ACTION.UNASSIGNED == action)
                    {
                        var defaultaction = GetDefaultAction();
                        // Example: first matching rule BYPASS with default BLOCK gives LOCAL_DNS;
                        // BYPASS with a default of BYPASS or UNASSIGNED gives that default
                        // unchanged.
                        if (VPN_ACTION.BYPASS == action &&
                            (VPN_ACTION.TUNNEL == defaultaction || VPN_ACTION.BLOCK == defaultaction))
                        {
                            action = VPN_ACTION.LOCAL_DNS;
                        }
                        else
                        {
                            action = defaultaction;
                        }

                        Log.DebugLog("Full Device rule domain:{0} DefaultRule action: {1}", domain, action);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "ApplyRuleOnDomain");
            }
            finally
            {
                rwLock.ExitReadLock();
            }

            return action;
        }

        /// <summary>
        /// Matches IP destinations only. Rules not listing uid are skipped in any mode other than
        /// FULL_DEVICE, a wider test than the PER_APP_MODE test in the other lookups. proxyInfo is
        /// filled from the matching rule's Proxyinfo and stays null when nothing matches.
        /// </summary>
        public VPN_ACTION ApplyRuleOnIP(VPN_PROTOCOL protocol, string uid, out ProxyInfo proxyInfo, IDestination ipdest)
        {
            proxyInfo = null;
            var action = VPN_ACTION.UNASSIGNED;
            Log.DebugLog("ApplyRuleOnIP invoked");
            rwLock.EnterReadLock();
            if (rules == null || rules.Count <= 0)
            {
                rwLock.ExitReadLock();
                return action;
            }

            try
            {
                foreach (var rule in rules)
                {
                    var result = rule.ListOfAppInfo.FirstOrDefault(x => string.Equals(x.Uid, uid, StringComparison.OrdinalIgnoreCase));
                    if (tunnelMode != TUNNEL_MODE.FULL_DEVICE)
                    {
                        if (result == null || string.IsNullOrEmpty(result.Uid))
                            continue;

                        action = GetAction(rule, ipdest, ref proxyInfo);
                        if (VPN_ACTION.UNASSIGNED == action)
                            continue;
                        else
                            break;
                    }
                    else
                    {
                        action = GetAction(rule, ipdest, ref proxyInfo);
                    }
                    if (VPN_ACTION.UNASSIGNED != action)
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "ApplyRuleOnIP");
            }
            finally
            {
                rwLock.ExitReadLock();
            }

            return action;
        }

        public TUNNEL_MODE GetTunnelMode()
        {
            return tunnelMode;
        }

        /// <summary>
        /// Compares a candidate ProfileConfiguration with the current state and returns true on any
        /// difference. Checks run in order: default action, tunnel mode, rule list, then tunnel
        /// domain list; each check runs even after an earlier one found a change, though each loop
        /// stops at its own first difference. Nothing stored is replaced, but GetRuleFromPc may
        /// update unresolvedClassicApps and the prelogon flag while expanding paths.
        /// </summary>
        public bool IsTrafficRulesChanged(ProfileConfiguration pc)
        {
            var trafficRulesChanged = false;
            var defAction = GetTrafficAction(pc.TrafficRules.DefaultAction);
            if (defAction != defaultAction)
            {
                Log.DebugLog("TrafficRules: Default action changed from {0} to {1}", defaultAction, defAction);
                trafficRulesChanged = true;
            }

            var tmpTunnelMode = Util.GetTunnelMode(pc.TrafficRules.TunnelMode);
            if (tmpTunnelMode != tunnelMode)
            {
                Log.DebugLog("TrafficRules: Tunnel Mode changed from {0} to {1}", tunnelMode, tmpTunnelMode);
                trafficRulesChanged = true;
            }

            // Rules are paired by position: the stored list was sorted at import, while the
            // incoming list is read in profile order, so a different ordering counts as a change.
            // A count mismatch, or no stored rules yet, is a change.
            if (rules != null && rules.Count == pc.TrafficRules.TrafficRuleList.Count)
            {
                for (var i = 0; i < rules.Count; i++)
                {
                    // The incoming mode, not the stored one, decides whether GetRuleFromPc builds
                    // application lists and whether CompareRule compares them.
                    var isfulldevice = tmpTunnelMode == TUNNEL_MODE.FULL_DEVICE;
                    // CompareRule returns true when the two rules differ.
                    if (CompareRule(rules[i], GetRuleFromPc(pc.TrafficRules.TrafficRuleList[i], isfulldevice), isfulldevice))
                    {
                        Log.InfoLog("Traffic Rules changed");
                        trafficRulesChanged = true;
                        break;
                    }
                }
            }
            else
            {
                if (rules != null)
                {
                    Log.DebugLog("New traffic rules detected this.rules {0} pc.TrafficRules.TrafficRuleList.Count: {1}", rules.Count, pc.TrafficRules.TrafficRuleList.Count);
                }
                trafficRulesChanged = true;
            }

            // Runs only when the incoming list is non-blank; a blank incoming list is logged and
            // never marks a change, even when domains are stored.
            if (!string.IsNullOrWhiteSpace(pc.TunnelConfiguration.TunnelDomainResolution))
            {
                // Example: stored from "a.example.com" holds ".a.example.com" and "a.example.com";
                // incoming "a.example.com, b.example.com" trims to two entries, and
                // "b.example.com" is missing from the stored list, so a change is reported.
                var incomingTunnelDomais = pc.TunnelConfiguration.TunnelDomainResolution.Split(',').Select(item => item.Trim()).ToArray();
                foreach (var item in incomingTunnelDomais)
                {
                    if (!tunnelDomainResolution.Contains(item))
                    {
                        Log.DebugLog("Tunnel domain {0} added to resolution list", item);
                        trafficRulesChanged = true;
                        break;
                    }
                }
                // Stored entries beginning with a dot are skipped because import adds a
                // dot-prefixed twin for each plain entry, which never appears in the incoming
                // text; a plain stored entry absent from the incoming list counts as a deletion.
                foreach (var item in tunnelDomainResolution)
                {
                    if (!item.StartsWith(".") && !incomingTunnelDomais.Contains(item))
                    {
                        Log.DebugLog("Tunnel domain {0} deleted from resolution list", item);
                        trafficRulesChanged = true;
                        break;
                    }
                }
            }
            else
            {
                Log.ErrorLog("Tunnel-Domain-Resolution list not found, kindly check device profile");
            }

            return trafficRulesChanged;
        }

        /// <summary>
        /// Splits destination strings into IP and domain entries through RuleParser, appending to
        /// the two lists given.
        /// </summary>
        public void ParseAndAddDestinationList(List<string> strDestList, List<IDestination> ipDestList, List<IDestination> domainDestList)
        {
            RuleParser.GetDestinationsObjectListFromConfig(strDestList, ipDestList, domainDestList);
        }

        /// <summary>
        /// Fills rule.ListOfAppInfo from the rule's application list, then appends the rule to
        /// rules with its parsed sequence number. Public-app entries (by type) are resolved to file
        /// paths, one AppInfo per path; other entries are taken as paths, and those holding % are
        /// expanded together after the loop. Entries that resolve to nothing are recorded in the
        /// unresolved collections for OnAppInstallUninstallChanged. With no applications the method
        /// returns before the rule is added.
        /// </summary>
        public void ParseAndAddApplicationRules(TrafficRule trRule, RuleInformation rule, List<RuleInformation> rules)
        {
            if (trRule.Applications == null || trRule.Applications.ApplicationList == null || trRule.Applications.ApplicationList.Count == 0)
                return;

            var environmentVariables = new List<AppInfo>();
            var hasEnvironmentVariables = false;
            foreach (var item in trRule.Applications.ApplicationList)
            {
                // Type is upper-cased before the check, so the caller's test does not depend on
                // the case used in the profile.
                if (Utilities.IsPublicApp(item.Type.ToUpper()))
                {
                    List<string> appPaths = Utilities.GetFullFilePathsFromPFN(item.Text.Trim())?.ToList();
                    if (appPaths != null && appPaths.Any())
                    {
                        foreach (var appPath in appPaths)
                        {
                            if (string.IsNullOrWhiteSpace(appPath))
                                continue;
                            var app = new AppInfo();
                            app.FriendlyName = item.FriendlyName;
                            app.Type = item.Type;
                            app.Uid = appPath;
                            app.SubjectName = item.SigningInfo?.SubjectName;
                            rule.ListOfAppInfo.Add(app);
                        }

                        // TryAdd keeps the first value when the same identifier appears in several
                        // rules; in the else branch, TryAdd returning false for an identifier
                        // already recorded stops a second "not installed" log.
                        resolvedModernAppsPfn.TryAdd(item.Text.Trim(), appPaths);
                    }
                    else if (unresolvedModernAppsPfn.TryAdd(item.Text.Trim(), null))
                    {
                        Log.InfoLog("Modern application {0} is not installed", item.Text.Trim());
                    }
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(item.Text))
                    {
                        var app = new AppInfo();
                        app.FriendlyName = item.FriendlyName;
                        app.SubjectName = item.SigningInfo?.SubjectName;
                        app.Type = item.Type;
                        app.Uid = item.Text.Trim();

                        // Paths holding % are not added yet; after the loop
                        // GetActualPathFromEnvironmentVariable expands them, as the logged-in user
                        // when there is one, and any that fail to expand are left out of the rule.
                        if (item.Text.Trim().Contains("%"))
                        {
                            Log.DebugLog("Classic application {0} contains environment variable resolving", item.Text);
                            environmentVariables.Add(app);
                            hasEnvironmentVariables = true;
                        }
                        else
                        {
                            rule.ListOfAppInfo.Add(app);
                            // The app stays in the rule even when the file is missing; the path is
                            // also recorded once in unresolvedClassicApps.
                            if (!File.Exists(item.Text.Trim()))
                            {
                                if (!unresolvedClassicApps.Contains(item.Text.Trim()))
                                {
                                    Log.InfoLog("Classic application {0} is not installed", item.Text);
                                    unresolvedClassicApps.Add(item.Text.Trim());
                                }
                                else
                                {
                                    Log.DebugLog("Classic application {0} is already added to unresolved list", item.Text);
                                }
                            }
                        }
                    }
                }
            }

            if (hasEnvironmentVariables)
            {
                var apps = GetActualPathFromEnvironmentVariable(environmentVariables);
                foreach (var item in apps)
                {
                    rule.ListOfAppInfo.Add(item);
                }
            }
            // int.Parse throws FormatException for a non-numeric sequence number;
            // ImportRulesFromProfileConfiguration catches it and the whole import returns false.
            rule.SequenceNumber = int.Parse(trRule.SequenceNumber);
            rules.Add(rule);
        }

        /// <summary>
        /// Splits the comma list and adds, for each non-blank entry, a dot-prefixed copy and the
        /// trimmed entry itself. Example: "corp.example.com,.lab.example.com" gives
        /// ".corp.example.com", "corp.example.com" and ".lab.example.com". The dot test looks at
        /// the untrimmed entry.
        /// </summary>
        public void ImportDomainResolutionList(ProfileConfiguration pc, List<string> tunnelDomainResolution)
        {
            if (!string.IsNullOrWhiteSpace(pc.TunnelConfiguration.TunnelDomainResolution))
            {
                var tunnelDomains = pc.TunnelConfiguration.TunnelDomainResolution.Split(',');
                foreach (var item in tunnelDomains)
                {
                    if (!string.IsNullOrWhiteSpace(item))
                    {
                        if (!item.StartsWith("."))
                            tunnelDomainResolution.Add("." + item.Trim());

                        tunnelDomainResolution.Add(item.Trim());
                    }
                }
            }
            else
            {
                Log.ErrorLog("Tunnel-Domain-Resolution list not found, kindly check device profile");
            }
        }

        /// <summary>
        /// Builds a new rule set entirely in locals and swaps it in under the write lock, so
        /// lookups see either the old or the new set, never a half-built one. Returns false,
        /// leaving the old set in place, when parsing throws or the profile has no rules. The
        /// resolved and unresolved app collections are cleared and refilled during parsing, outside
        /// the lock. Returns true once the swap has happened.
        /// </summary>
        public bool ImportRulesFromProfileConfiguration(ProfileConfiguration pc)
        {
            var cRules = new List<RuleInformation>();
            var cTunnelDomainResolution = new List<string>();
            VPN_ACTION cDefaultAction = VPN_ACTION.UNASSIGNED;
            TUNNEL_MODE cTunnelMode = TUNNEL_MODE.PER_APP_MODE;
            try
            {
                cDefaultAction = GetTrafficAction(pc.TrafficRules.DefaultAction);
                cTunnelMode = Util.GetTunnelMode(pc.TrafficRules?.TunnelMode);

                // An empty rule list is treated as a failed import and the stored rules stay as
                // they were.
                if (pc.TrafficRules == null || !pc.TrafficRules.TrafficRuleList.Any())
                    return false;

                // Cleared before parsing so the tracking collections reflect only this profile;
                // they are not restored if a later step throws.
                unresolvedModernAppsPfn.Clear();
                resolvedModernAppsPfn.Clear();
                unresolvedClassicApps.Clear();
                foreach (var tr in pc.TrafficRules.TrafficRuleList)
                {
                    var rule = new RuleInformation();
                    // A rule with no action takes the profile's default action; with default
                    // TUNNEL a blank-action rule becomes TUNNEL.
                    rule.Action = string.IsNullOrWhiteSpace(tr.TrafficAction) ? cDefaultAction : GetTrafficAction(tr.TrafficAction);
                    List<string> tmpDest = new List<string>();

                    if (string.IsNullOrWhiteSpace(tr.Destination))
                    {
                        // A blank destination becomes the wildcard "*", which the domain matchers
                        // turn into a pattern matching every host name.
                        tmpDest = new List<string> { "*" };
                    }
                    else
                    {
                        tmpDest = new List<string>();
                        Util.SplitFirstLevelConfig(tr.Destination, tmpDest);
                    }

                    tmpDest = tmpDest.Select(item => item.Trim()).ToList();
                    ParseAndAddDestinationList(tmpDest, rule.ListOfIpDestinations, rule.ListOfDomainDestinations);
                    // Rules with applications are added by ParseAndAddApplicationRules, which also
                    // parses the sequence number; rules without applications are added here.
                    if (tr.Applications != null && tr.Applications.ApplicationList != null && tr.Applications.ApplicationList.Count != 0)
                    {
                        ParseAndAddApplicationRules(tr, rule, cRules);
                    }
                    else
                    {
                        rule.SequenceNumber = int.Parse(tr.SequenceNumber);
                        cRules.Add(rule);
                    }
                    // Sorts by RuleInformation's own comparison, so that comparison, not profile
                    // order, sets the stored order and thus which rule the lookups try first.
                    cRules.Sort();
                }

                // Tunnel Domain Resolution
                ImportDomainResolutionList(pc, cTunnelDomainResolution);
            }
            catch (Exception ex)
            {
                Log.ErrorLog("TrafficRulesEnforcer:ImportRulesFromProfileConfiguration {0}", ex.Message);
                return false;
            }
            try
            {
                // The installed rules are logged while the write lock is held; a logging exception
                // is caught, so the ExitWriteLock after the catch still runs.
                rwLock.EnterWriteLock();
                rules = cRules;
                tunnelDomainResolution = cTunnelDomainResolution;
                defaultAction = cDefaultAction;
                tunnelMode = cTunnelMode;
                Log.InfoLog("######################### Traffic Rules #######################");
                foreach (var r in rules)
                {
                    Log.InfoLog("## Rule:{0}, Action : {1}", r.SequenceNumber, r.Action);
                    foreach (var di in r.ListOfDomainDestinations)
                    {
                        Log.InfoLog("## Domain Destination: {0} ", di.ToString());
                    }

                    foreach (var di in r.ListOfIpDestinations)
                    {
                        Log.InfoLog("## IP Destination: {0} ", di.ToString());
                    }

                    foreach (var apps in r.ListOfAppInfo)
                    {
                        Log.InfoLog("## ApplicationPath: {0} FriendlyName: {1} Type: {2}", apps.Uid, apps.FriendlyName, apps.Type);
                    }
                    Log.InfoLog("## ----------------------------------------------------------");
                }

                Log.InfoLog("## Default Action: {0}", defaultAction);
                Log.InfoLog("## Tunnel Mode: {0}", tunnelMode);
                Log.InfoLog("## ----------------------------------------------------------");

                Log.InfoLog("####################### Traffic Rules End #####################");
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "ImportRulesFromProfileConfiguration");
            }
            rwLock.ExitWriteLock();
            return true;
        }

        /// <summary>
        /// Pushes filters to WfpInterfaceAdapter for the current rules; a return of 0 from
        /// RegisterAppFilters counts as success. In per-app mode the filter list is the Uid of
        /// every application in every rule whose path Path.GetFullPath accepts; in other modes no
        /// paths are passed and dnsOnlyMode is false. Returns false when registration fails or
        /// anything throws.
        /// </summary>
        public bool RegisterAllTestFilters()
        {
            var bRes = false;
            try
            {
                rwLock.EnterReadLock();
                if (tunnelMode == TUNNEL_MODE.PER_APP_MODE)
                {
                    var whitelistedAppLocations = rules.SelectMany(x => x.ListOfAppInfo).Where(x => IsValidPath(x.Uid)).Distinct().ToArray();
                    var filePath = new string[whitelistedAppLocations.Length];
                    for (var j = 0; j < whitelistedAppLocations.Length; j++)
                    {
                        filePath[j] = whitelistedAppLocations[j].Uid;
                    }

                    // dnsOnlyMode is true only when NRPT is off and no listed path equals the
                    // System32 svchost path. Example: NRPT off with rules listing only other
                    // executables gives true; adding svchost to any rule gives false.
                    var dnsOnlyMode = !bUseNrpt && !IsRuleContainsSvcHost(filePath);
                    bRes = WfpInterfaceAdapter.RegisterAppFilters(filePath, filePath.Length, dnsOnlyMode) == 0;
                }
                else
                {
                    bRes = WfpInterfaceAdapter.RegisterAppFilters(null, 0, false) == 0;
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "RegisterAllTestFilters");
            }
            finally
            {
                rwLock.ExitReadLock();
            }

            return bRes;
        }

        /// <summary>
        /// Registers filters for the given paths alone, as OnAppInstallUninstallChanged does for
        /// newly installed apps; it reads no rules, and a null array throws inside the try and
        /// gives false.
        /// </summary>
        public bool RegisterAllTestFilters(string[] whitelistedAppLocations)
        {
            var bRes = false;
            try
            {
                rwLock.EnterReadLock();

                var dnsOnlyMode = !bUseNrpt && !IsRuleContainsSvcHost(whitelistedAppLocations);
                bRes = WfpInterfaceAdapter.RegisterAppFilters(whitelistedAppLocations, whitelistedAppLocations.Length, dnsOnlyMode) == 0;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "RegisterAllTestFilters");
            }
            finally
            {
                rwLock.ExitReadLock();
            }

            return bRes;
        }

        public void UnregisterAllFiltersAndCallout()
        {
            Log.DebugLog("TrafficRulesEnforcer Un-register traffic rules");
            WfpInterfaceAdapter.UnRegisterFilters();
        }

        /// <summary>
        /// Retries applications that were missing at import. Each unresolved modern identifier that
        /// now yields paths gets its own registration call; classic paths now present on disk are
        /// registered together in one call and then removed from unresolvedClassicApps. Modern
        /// identifiers stay in unresolvedModernAppsPfn after registration, so they are tried again
        /// on each later call. No lock is taken while reading these collections.
        /// </summary>
        public void OnAppInstallUninstallChanged()
        {
            Log.InfoLog("App installation or un-installation detected");
            // ConcurrentDictionary.Keys returns a snapshot, so an import clearing the dictionary
            // meanwhile does not break this loop.
            foreach (var pfn in unresolvedModernAppsPfn.Keys)
            {
                List<string> appPaths = Utilities.GetFullFilePathsFromPFN(pfn);
                if (appPaths != null && appPaths.Any())
                {
                    Log.InfoLog("New modern app {0} installation detected, registering for traffic", pfn);
                    if (RegisterAllTestFilters(appPaths.ToArray()))
                    {
                        Log.InfoLog("Application traffic is being captured for app {0}", pfn);
                    }
                }
            }

            var appPathsCA = new List<string>();
            foreach (var path in unresolvedClassicApps)
            {
                if (File.Exists(path))
                {
                    Log.InfoLog("New classic app {0} installation detected, registering for traffic", path);
                    appPathsCA.Add(path);
                }
            }

            if (appPathsCA.Any() && RegisterAllTestFilters(appPathsCA.ToArray()))
            {
                Log.InfoLog("Application traffic for newly installed classic apps is being captured now");
            }

            // Removal happens after the attempt whatever RegisterAllTestFilters returned, and
            // waits until after the loop above because a List cannot change while it is being
            // enumerated.
            foreach (var path in appPathsCA)
            {
                unresolvedClassicApps.Remove(path);
            }
        }

        /// <summary>
        /// Called with a new profile: first retries missing applications against the current rules,
        /// then imports the profile only if it differs. CONFIGURATION_CHANGED is returned whenever
        /// a difference was found, even if the import then failed and the old rules remain.
        /// </summary>
        public override TUNNEL_STATE OnConfigChanged(ProfileConfiguration pc)
        {
            OnAppInstallUninstallChanged();
            if (IsTrafficRulesChanged(pc))
            {
                // Import changed traffic rules
                if (!ImportRulesFromProfileConfiguration(pc))
                    Log.WarnLog("Failed to Import the ProfileConfiguration");

                return TUNNEL_STATE.CONFIGURATION_CHANGED;
            }

            return TUNNEL_STATE.NO_CHANGE;
        }

        /// <summary>
        /// Picks a flag value from tunnel mode, the NRPT setting and whether any rule lists
        /// svchost. FULL_DEVICE: NRPT off gives 0xFF0000, on gives 0xFF00. PER_APP_MODE: NRPT off
        /// with svchost listed gives 0xFF0000, NRPT off without it gives 0xFF, NRPT on gives
        /// 0xFF00. Any other mode gives 0. tunnelMode and bUseNrpt are read without the lock.
        /// </summary>
        public int GetSvcHostFlag()
        {
            var svchostFlag = 0;
            try
            {
                var useDriverDns = !bUseNrpt;
                switch (tunnelMode)
                {
                    case TUNNEL_MODE.FULL_DEVICE:
                        {
                            if (useDriverDns)
                            {
                                svchostFlag = 0xFF0000;
                            }
                            else
                            {
                                svchostFlag = 0xFF00;
                            }
                        }
                        break;
                    case TUNNEL_MODE.PER_APP_MODE:
                        {
                            // IsRuleContainsSvcHost() takes the read lock itself, which works
                            // because this method does not hold it.
                            if (IsRuleContainsSvcHost() && useDriverDns)
                            {
                                svchostFlag = 0xFF0000;
                            }
                            else if (useDriverDns)
                            {
                                svchostFlag = 0xFF;
                            }
                            else
                            {
                                svchostFlag = 0xFF00;
                            }
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "GetSvcHostFlag");
            }

            Log.DebugLog("SvcHost Flag {0}", svchostFlag);
            return svchostFlag;
        }

        /// <summary>
        /// Only stores the value; it takes effect at the next filter registration or GetSvcHostFlag
        /// call.
        /// </summary>
        public void SetNrptFlag(bool useNrpt)
        {
            bUseNrpt = useNrpt;
        }

        /// <summary>
        /// Empties the current list in place under the write lock, so lookups return UNASSIGNED
        /// until the next import; default action, tunnel mode and domain list are kept.
        /// </summary>
        public void ClearTrafficRules()
        {
            rwLock.EnterWriteLock();
            if (rules != null)
            {
                rules.Clear();
            }
            rwLock.ExitWriteLock();
        }

        /// <summary>
        /// Returns true when hostname matches any comma-separated wildcard pattern in the
        /// use_internal_dns_for_domains setting, ignoring case. Patterns are not trimmed, so a
        /// space after a comma becomes part of the pattern. A blank setting or hostname gives
        /// false, as does any exception.
        /// </summary>
        public bool CheckIfDomainPartOfUseInternalDnsForDomains(string hostname)
        {
            var found = false;
            var cfg = Configuration.GetInstance();
            Log.DebugLog("CheckIfDomainPartOfUseInternalDnsForDomains Enter");
            try
            {
                var internaldnsdomains = cfg["use_internal_dns_for_domains"];
                if (!string.IsNullOrEmpty(internaldnsdomains) && !string.IsNullOrEmpty(hostname))
                {
                    var tmpUseInternalDNS = internaldnsdomains.Split(',')?.ToList();
                    if (tmpUseInternalDNS != null && tmpUseInternalDNS.Count > 0)
                    {
                        foreach (var tmpDomain in tmpUseInternalDNS)
                        {
                            Log.DebugLog("CheckIfDomainPartOfUseInternalDnsForDomains: Comparing host: {0} against rule {1}", hostname, tmpDomain.ToString());
                            // Example: "*.corp.example.com" becomes ^.*\.corp\.example\.com$,
                            // matching "mail.corp.example.com" but not "corp.example.com";
                            // "host?.example.com" matches "host1.example.com" because ? becomes a
                            // single any-character.
                            var regex = "^" + Regex.Escape(tmpDomain).Replace("\\*", ".*").Replace("\\?", ".") + "$";
                            if (Regex.IsMatch(hostname, regex, RegexOptions.IgnoreCase | RegexOptions.Singleline))
                            {
                                Log.DebugLog("CheckIfDomainPartOfUseInternalDnsForDomains: Domain Rule matched for {0}", hostname);
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "CheckIfDomainPartOfUseInternalDnsForDomains");
                return false;
            }
            Log.DebugLog("CheckIfDomainPartOfUseInternalDnsForDomains Exit");
            return found;
        }

        /// <summary>
        /// Expands environment variables in each path through ClientRunTimeAdapter.GetExpandedPath
        /// with the impersonated user's token, so variables resolve in that user's environment.
        /// Paths that fail Path.GetFullPath or expansion are logged and left out. Each expanded
        /// path missing on disk is recorded once in unresolvedClassicApps. Returns new AppInfo
        /// objects carrying the original type, friendly name and subject name.
        /// </summary>
        public List<AppInfo> GetResolvedPathList(List<AppInfo> paths, IntPtr hToken)
        {
            var lstAppInfo = new List<AppInfo>();
            // One buffer, reused for every path, with its capacity passed to GetExpandedPath as
            // the size limit; its text is read right after each successful call.
            var destination = new StringBuilder(3000);
            foreach (var path in paths)
            {
                if (IsValidPath(path.Uid) && ClientRunTimeAdapter.GetExpandedPath(path.Uid, destination, destination.Capacity, hToken))
                {
                    var destString = destination.ToString();
                    Log.DebugLog("expanded application path {0} adding to pathlist", destString);
                    var appInfo = new AppInfo();
                    appInfo.Uid = destString.Trim();
                    appInfo.Type = path.Type;
                    appInfo.FriendlyName = path.FriendlyName;
                    appInfo.SubjectName = path.SubjectName;
                    lstAppInfo.Add(appInfo);
                    if (!File.Exists(appInfo.Uid.Trim()))
                    {
                        if (!unresolvedClassicApps.Contains(appInfo.Uid.Trim()))
                        {
                            Log.InfoLog("Classic application {0} is not installed", appInfo.Uid);
                            unresolvedClassicApps.Add(appInfo.Uid.Trim());
                        }
                        else
                        {
                            Log.DebugLog("Classic application {0} is already added to unresolved list", appInfo.Uid);
                        }
                    }
                }
                else
                {
                    Log.DebugLog("Environment variable expand failed for {0}", path);
                }
            }

            return lstAppInfo;
        }

        /// <summary>
        /// Expands paths in the current process environment, used when no interactive user is
        /// logged in. Nothing is dropped: Environment.ExpandEnvironmentVariables leaves unknown
        /// variables as written, so such a path is kept literally and then recorded as not
        /// installed.
        /// </summary>
        public List<AppInfo> GetResolvedPathSystemList(List<AppInfo> paths)
        {
            var lstAppInfo = new List<AppInfo>();
            foreach (var path in paths)
            {
                var destString = Environment.ExpandEnvironmentVariables(path.Uid);
                var appInfo = new AppInfo();
                appInfo.Uid = destString.Trim();
                appInfo.Type = path.Type;
                appInfo.FriendlyName = path.FriendlyName;
                appInfo.SubjectName = path.SubjectName;
                Log.DebugLog("expanded application path {0} adding to pathlist", destString);
                lstAppInfo.Add(appInfo);
                if (!File.Exists(appInfo.Uid.Trim()))
                {
                    if (!unresolvedClassicApps.Contains(appInfo.Uid.Trim()))
                    {
                        Log.InfoLog("Classic application {0} is not installed", appInfo.Uid);
                        unresolvedClassicApps.Add(appInfo.Uid.Trim());
                    }
                    else
                    {
                        Log.DebugLog("Classic application {0} is already added to unresolved list", appInfo.Uid);
                    }
                }
            }

            return lstAppInfo;
        }

        /// <summary>
        /// Returns true when the application may use its rule and false to block it. Checking runs
        /// only when application_integrity_check_enabled parses as true; otherwise, or when
        /// subjectName is blank, it returns true without marking the check completed. The signer
        /// subject comes from the file's embedded certificate, or from PowerShell when that fails,
        /// and is compared with subjectName ignoring case and double quotes. The out flag reports
        /// whether a definite verdict was reached; a subject mismatch on the certificate path or
        /// any exception returns false without setting it.
        /// </summary>
        public bool ValidateApplicationIntegrity(string uid, string friendlyName, string subjectName, out bool validateApplicationIntegrityCompleted)
        {
            validateApplicationIntegrityCompleted = false;
            try
            {
                var integrityCheckSetting = Configuration.GetInstance()["application_integrity_check_enabled"];
                var isEnabled = false;
                // bool.TryParse accepts "true" or "false" in any case; a missing or unparsable
                // value disables checking.
                if (bool.TryParse(integrityCheckSetting, out isEnabled) && isEnabled)
                {
                    Log.DebugLog("ValidateApplicationIntegrity. FriendlyName {0} SubjectName {1}", friendlyName, subjectName);

                    // Subject name empty will bypass the validation
                    if (string.IsNullOrWhiteSpace(subjectName))
                    {
                        return true;
                    }

                    X509Certificate2 cert = null;
                    string subject = null;
                    try
                    {
                        // CreateFromSignedFile reads the signer certificate embedded in the file's
                        // Authenticode signature; when it throws, control moves to the PowerShell
                        // path below.
                        cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(uid).Handle);
                    }
                    catch (Exception ex)
                    {
                        Log.DebugLog("ValidateApplicationIntegrity::CreateFromSignedFile {0}", ex);

                        // On this path the verdict is final either way: the flag is set before
                        // comparing, and a null subject (no valid signature, only error output, or
                        // a failed launch) returns false.
                        subject = GetSignatureInformationUsingPowershell(uid);
                        validateApplicationIntegrityCompleted = true;

                        if (subject == null)
                        {
                            return false;
                        }

                        // Example: subjectName "CN=Example Signer, O=Example Org" matches
                        // PowerShell output of the same text, since the output is already trimmed
                        // and quotes are removed from both sides; subjectName itself is not
                        // trimmed.
                        if (subject != null && subject.Trim().Replace("\"", string.Empty).Equals(subjectName.Replace("\"", string.Empty), StringComparison.OrdinalIgnoreCase))
                        {
                            validateApplicationIntegrityCompleted = true;
                            Log.DebugLog("ValidateApplicationIntegrity successful for app {0}", friendlyName);
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    
                    if (cert == null)
                    {
                        return false;
                    }
                    // cert.SubjectName.Name is the full distinguished name in "CN=..., O=..."
                    // form, so subjectName has to carry the whole distinguished name, not only the
                    // common name.
                    if (subjectName.Replace("\"", string.Empty).Equals(cert.SubjectName?.Name?.Replace("\"", string.Empty), StringComparison.OrdinalIgnoreCase))
                    {
                        X509Chain chain = new X509Chain();
                        // Revocation is not checked, so building the chain needs no revocation
                        // lists; other problems, such as no path to a trusted root, still show up
                        // as status entries.
                        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                        chain.Build(cert);
                        // The first pass decides: chain.ChainStatus covers the whole chain, so any
                        // status entry returns false and none returns true; only the first
                        // element, the signing certificate, has its statuses logged. An empty
                        // element list falls through to false.
                        foreach (X509ChainElement element in chain.ChainElements)
                        {
                            Log.TraceLog("ValidateApplicationIntegrity:: Element certificate is valid: {0}", element.Certificate.Verify());
                            if(chain.ChainStatus.Length > 0)
                            {
                                for(var i = 0; i < element.ChainElementStatus.Length; i++)
                                {
                                    Log.TraceLog("ValidateApplicationIntegrity:: Status {0}", element.ChainElementStatus[i].Status);
                                    Log.TraceLog("ValidateApplicationIntegrity:: Info {0}", element.ChainElementStatus[i].StatusInformation);
                                }
                                validateApplicationIntegrityCompleted = true;
                                return false;
                            }
                            else
                            {
                                Log.DebugLog("ValidateApplicationIntegrity successful for app {0}", friendlyName);
                                validateApplicationIntegrityCompleted = true;
                                return true;
                            }
                        }
                    }
                    // Reached when the certificate subject differs from subjectName; the completed
                    // flag stays false and ApplyRuleOnAccess turns the false result into BLOCK.
                    return false;
                }

                // Checking is disabled, so every application passes.
                return true;
            }
            catch (CryptographicException ex)
            {
                Log.LogException(ex, "CryptographicException: ValidateApplicationIntegrity");
                return false;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "ValidateApplicationIntegrity");
                //Application validation could not be completed
                return false;
            }
        }

        /// <summary>
        /// Reads the signing information of an executable through PowerShell.
        /// </summary>
        /// <param name="uid"> Full exe file path</param>
        /// <returns> Subject name value</returns>
        private string GetSignatureInformationUsingPowershell(string uid)
        {
            try
            {
                // Single quotes in the path are doubled, which is how a PowerShell single-quoted
                // string holds a literal quote. The script prints the signer subject only when
                // Get-AuthenticodeSignature reports Valid, so any other status gives empty output
                // and a null result. Braces are doubled for string.Format.
                string psCommand = string.Format("$path = '{0}'; $res = Get-AuthenticodeSignature $path; if ($res.Status -eq 'Valid') {{ $res.SignerCertificate.Subject }}",
                    uid.Replace("'", "''"));

                using (Process process = Process.Start(new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"" + psCommand + "\"",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }))
                {
                    // Both streams are read to the end before WaitForExit; non-blank output is
                    // returned trimmed, and error text is only logged.
                    string output = process.StandardOutput.ReadToEnd();
                    string error = process.StandardError.ReadToEnd();

                    process.WaitForExit();

                    Log.DebugLog("GetSignatureInformationUsingPowershell Output: [{0}]", output);

                    if (!string.IsNullOrWhiteSpace(output))
                    {
                        return output.Trim();
                    }
                    else if (!string.IsNullOrWhiteSpace(error))
                    {
                        Log.DebugLog("GetSignatureInformationUsingPowershell Error: [{0}]", error);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "GetSignatureInformationUsingPowershell");
                return null;
            }

            return null;
        }

        /// <summary>
        /// Expands %-paths in the logged-in user's context when someone is logged in interactively,
        /// or in the service's own context otherwise, and records which case applied in
        /// isClientStartedPrelogon. If impersonation fails the list comes back empty and the flag
        /// is left unchanged. Impersonation is reverted in finally whatever the outcome.
        /// </summary>
        private List<AppInfo> GetActualPathFromEnvironmentVariable(List<AppInfo> paths)
        {
            List<AppInfo> lstAppInfo = new List<AppInfo>();
            ImpersonationHelper helper = null;
            IntPtr hToken = IntPtr.Zero;
            try
            {
                if (Util.IsInteractiveUserLoggedIn())
                {
                    helper = new ImpersonationHelper();
                    if (helper.ImpersonateLoggedInUser())
                    {
                        hToken = helper.ImpersonatedUserToken();
                        Log.DebugLog("Impersonated successfully");
                        isClientStartedPrelogon = false;
                        lstAppInfo = GetResolvedPathList(paths, hToken);
                    }
                }
                else
                {
                    isClientStartedPrelogon = true;
                    lstAppInfo = GetResolvedPathSystemList(paths);
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "TrafficRuleEnforcer::GetActualPath");
            }
            finally
            {
                helper?.RevertImpersonation();
            }

            return lstAppInfo;
        }

        /// <summary>
        /// Collects every listed application Uid under the read lock and checks them for svchost.
        /// Must not be called while the same thread holds rwLock, since the lock does not allow
        /// recursion. An exception releases the lock in the catch and gives false.
        /// </summary>
        private bool IsRuleContainsSvcHost()
        {
            var bRes = false;
            try
            {
                rwLock.EnterReadLock();
                var whitelistedAppLocations = rules.SelectMany(x => x.ListOfAppInfo).Distinct().ToArray();
                var filePath = new string[whitelistedAppLocations.Length];
                for (var j = 0; j < whitelistedAppLocations.Length; j++)
                {
                    filePath[j] = whitelistedAppLocations[j].Uid;
                }

                bRes = IsRuleContainsSvcHost(filePath);
                rwLock.ExitReadLock();
            }
            catch (Exception ex)
            {
                rwLock.ExitReadLock();
                Log.LogException(ex, "IsRuleContainsSvcHost");
            }

            return bRes;
        }

        private bool IsRuleContainsSvcHost(string[] whitelistedAppLocations)
        {
            var bRes = false;
            foreach (var appLocation in whitelistedAppLocations)
            {
                // Exact match after upper-casing against the System32 svchost path on drive C;
                // other spellings, such as another drive letter or a relative path, are not
                // recognised, and a null entry throws.
                if (appLocation.ToUpper().CompareTo("C:\\WINDOWS\\SYSTEM32\\SVCHOST.EXE") == 0)
                {
                    bRes = true;
                    break;
                }
            }

            return bRes;
        }

        /// <summary>
        /// Case-insensitive mapping of the profile's action text; blank or unknown text gives
        /// UNASSIGNED, so "Tunnel" gives TUNNEL and "allow" gives UNASSIGNED.
        /// </summary>
        private VPN_ACTION GetTrafficAction(string trafficAction)
        {
            if (string.IsNullOrWhiteSpace(trafficAction))
            {
                return VPN_ACTION.UNASSIGNED;
            }
            else if (trafficAction.ToUpper() == "TUNNEL")
            {
                return VPN_ACTION.TUNNEL;
            }
            else if (trafficAction.ToUpper() == "PROXY")
            {
                return VPN_ACTION.PROXY;
            }
            else if (trafficAction.ToUpper() == "BLOCK")
            {
                return VPN_ACTION.BLOCK;
            }
            else if (trafficAction.ToUpper() == "BYPASS")
            {
                return VPN_ACTION.BYPASS;
            }
            else
            {
                return VPN_ACTION.UNASSIGNED;
            }
        }

        /// <summary>
        /// Returns true when the rules differ, checking sequence number and action, then domain
        /// entries, IP entries and signing subjects, and stopping at the first difference.
        /// Application lists are compared by count and by Uid plus friendly name only when
        /// isfulldevice is false.
        /// </summary>
        private bool CompareRule(RuleInformation old_rule, RuleInformation new_rule, bool isfulldevice)
        {
            var traffic_rules_changed =
                    (old_rule.SequenceNumber != new_rule.SequenceNumber ||
                     old_rule.Action != new_rule.Action);

            if (traffic_rules_changed)
            {
                Log.DebugLog("Old Rule Sequence Number: {0} Action:{1} New Rule Sequence Number: {2} Action:{3}", old_rule.SequenceNumber, old_rule.Action, new_rule.SequenceNumber, new_rule.Action);
                return traffic_rules_changed;
            }

            traffic_rules_changed = CompareDomainsDestinations(old_rule, new_rule);
            if (traffic_rules_changed)
            {
                return traffic_rules_changed;
            }

            traffic_rules_changed = CompareIpDestinations(old_rule, new_rule);
            if (traffic_rules_changed)
            {
                return traffic_rules_changed;
            }

            traffic_rules_changed = CompareApplicationSigningInformation(old_rule, new_rule);
            if (traffic_rules_changed)
            {
                return traffic_rules_changed;
            }

            if (!isfulldevice)
            {
                if (old_rule.ListOfAppInfo.Count != new_rule.ListOfAppInfo.Count)
                {
                    Log.DebugLog("List of WhiteListed app count changed for rule#{0}", old_rule.SequenceNumber);
                    traffic_rules_changed = true;
                }
                else
                {
                    foreach (var app in old_rule.ListOfAppInfo)
                    {
                        // Each old app needs a new app with the same Uid and friendly name, both
                        // compared case-sensitively; with equal counts, old [A, B] against new [B,
                        // A] counts as unchanged, so order does not matter.
                        if (!new_rule.ListOfAppInfo.Any(x => x.Uid == app.Uid && string.Compare(x.FriendlyName, app.FriendlyName) == 0))
                        {
                            Log.DebugLog("List of WhiteListed app changed for rule#{0}", old_rule.SequenceNumber);
                            traffic_rules_changed = true;
                            break;
                        }
                    }
                }
            }

            return traffic_rules_changed;
        }

        /// <summary>
        /// Returns true when either list is null, the counts differ, or an old entry has no
        /// IsEquals match in the new list. Matching is not one-to-one: old [a, a] against new [a,
        /// b] counts as unchanged.
        /// </summary>
        private bool CompareDomainsDestinations(RuleInformation old_rule, RuleInformation new_rule)
        {
            var traffic_rules_changed = false;
            if (old_rule.ListOfDomainDestinations == null || new_rule.ListOfDomainDestinations == null)
            {
                return true;
            }

            if (old_rule.ListOfDomainDestinations.Count != new_rule.ListOfDomainDestinations.Count)
            {
                Log.DebugLog("List of Domains count changed for rule#{0}", old_rule.SequenceNumber);
                traffic_rules_changed = true;
            }
            else
            {
                foreach (var oldRule in old_rule.ListOfDomainDestinations)
                {
                    if (!IsSameRuleExists(new_rule.ListOfDomainDestinations, oldRule))
                    {
                        Log.DebugLog("List of Domains changed for rule#{0}", old_rule.SequenceNumber);
                        traffic_rules_changed = true;
                        break;
                    }
                }
            }

            return traffic_rules_changed;
        }

        /// <summary>
        /// Pairs apps whose friendly names match ignoring case and reports a change when exactly
        /// one side has a subject name or both have different ones, case ignored. Apps with a blank
        /// old friendly name are never paired. A count difference also counts as a change, in
        /// either tunnel mode.
        /// </summary>
        private bool CompareApplicationSigningInformation(RuleInformation old_rule, RuleInformation new_rule)
        {
            var traffic_rules_changed = false;
            if (old_rule?.ListOfAppInfo == null || new_rule?.ListOfAppInfo == null)
            {
                return true;
            }

            if (old_rule.ListOfAppInfo.Count != new_rule.ListOfAppInfo.Count)
            {
                Log.DebugLog("List of Application count changed for rule#{0}", old_rule.SequenceNumber);
                traffic_rules_changed = true;
            }
            else
            {
                foreach (var oldApp in old_rule.ListOfAppInfo)
                {
                    foreach (var newApp in new_rule.ListOfAppInfo)
                    {
                        if (!string.IsNullOrWhiteSpace(oldApp.FriendlyName) && oldApp.FriendlyName.Equals(newApp.FriendlyName, StringComparison.OrdinalIgnoreCase))
                        {
                            if ((string.IsNullOrWhiteSpace(oldApp.SubjectName) && !string.IsNullOrWhiteSpace(newApp.SubjectName))
                                || (!string.IsNullOrWhiteSpace(oldApp.SubjectName) && string.IsNullOrWhiteSpace(newApp.SubjectName)))
                            {
                                Log.DebugLog("Old Subject Name [{0}] : New Subject Name [{1}]", oldApp.SubjectName, newApp.SubjectName);
                                Log.DebugLog("List of application signing changed for rule#{0}", old_rule.SequenceNumber);
                                return true;
                            }
                            else if (!string.IsNullOrWhiteSpace(oldApp.SubjectName) && !oldApp.SubjectName.Equals(newApp.SubjectName, StringComparison.OrdinalIgnoreCase))
                            {
                                Log.DebugLog("Old Subject Name [{0}] : New Subject Name [{1}]", oldApp.SubjectName, newApp.SubjectName);
                                Log.DebugLog("List of application signing changed for rule#{0}", old_rule.SequenceNumber);
                                return true;
                            }
                        }
                    }
                }
            }

            return traffic_rules_changed;
        }

        /// <summary>
        /// Linear search using each destination's own IsEquals; returns true at the first match.
        /// </summary>
        private bool IsSameRuleExists(List<IDestination> destinations, IDestination dest)
        {
            var found = false;
            foreach (var des in destinations)
            {
                if (des.IsEquals(dest))
                {
                    found = true;
                    break;
                }
            }

            return found;
        }

        /// <summary>
        /// Same test as CompareDomainsDestinations, applied to the IP entries.
        /// </summary>
        private bool CompareIpDestinations(RuleInformation old_rule, RuleInformation new_rule)
        {
            var traffic_rules_changed = false;
            if (old_rule.ListOfIpDestinations == null || new_rule.ListOfIpDestinations == null)
            {
                return true;
            }

            if (old_rule.ListOfIpDestinations.Count != new_rule.ListOfIpDestinations.Count)
            {
                Log.DebugLog("List of IP Destination count changed for rule#{0}", old_rule.SequenceNumber);
                traffic_rules_changed = true;
            }
            else
            {
                foreach (var oldRule in old_rule.ListOfIpDestinations)
                {
                    if (!IsSameRuleExists(new_rule.ListOfIpDestinations, oldRule))
                    {
                        Log.DebugLog("List of Domains changed for rule#{0}", old_rule.SequenceNumber);
                        traffic_rules_changed = true;
                        break;
                    }
                }
            }

            return traffic_rules_changed;
        }

        /// <summary>
        /// Builds a RuleInformation from one profile rule the way import does, for comparison only:
        /// it leaves the modern-app collections alone and does not test plain classic paths for
        /// existence. In full-device mode no applications are added. Expanding %-paths still goes
        /// through GetActualPathFromEnvironmentVariable, which can update isClientStartedPrelogon
        /// and unresolvedClassicApps.
        /// </summary>
        private RuleInformation GetRuleFromPc(TrafficRule tr, bool isFullDevice)
        {
            var rule = new RuleInformation();
            // Blank actions take the stored defaultAction, not the incoming one. Example: stored
            // default TUNNEL, incoming default BLOCK: a blank-action rule becomes TUNNEL here
            // while import would make it BLOCK; the default-action check in IsTrafficRulesChanged
            // still reports the change.
            rule.Action = string.IsNullOrWhiteSpace(tr.TrafficAction) ? defaultAction : GetTrafficAction(tr.TrafficAction);
            List<string> tmpDest = new List<string>();

            if (string.IsNullOrWhiteSpace(tr.Destination))
            {
                tmpDest = new List<string> { "*" };
            }
            else
            {
                tmpDest = new List<string>();
                Util.SplitFirstLevelConfig(tr.Destination, tmpDest);
            }

            tmpDest = tmpDest.Select(item => item.Trim()).ToList();
            ParseAndAddDestinationList(tmpDest, rule.ListOfIpDestinations, rule.ListOfDomainDestinations);
            if (!isFullDevice)
            {
                if (tr.Applications != null && tr.Applications.ApplicationList != null)
                {
                    var environmentVariables = new List<AppInfo>();
                    var hasEnvironmentVariables = false;
                    foreach (var item in tr.Applications.ApplicationList)
                    {
                        if (Utilities.IsPublicApp(item.Type.ToUpper()))
                        {
                            List<string> appPaths = Utilities.GetFullFilePathsFromPFN(item.Text.Trim())?.ToList();
                            if (appPaths != null && appPaths.Any())
                            {
                                foreach (var appPath in appPaths)
                                {
                                    if (string.IsNullOrWhiteSpace(appPath))
                                        continue;
                                    var app = new AppInfo();
                                    app.Uid = appPath;
                                    app.FriendlyName = item.FriendlyName;
                                    app.SubjectName = item.SigningInfo?.SubjectName;
                                    app.Type = item.Type;
                                    rule.ListOfAppInfo.Add(app);
                                }
                            }
                        }
                        else
                        {
                            if (!string.IsNullOrWhiteSpace(item.Text))
                            {
                                var app = new AppInfo();
                                app.Uid = item.Text.Trim();
                                app.FriendlyName = item.FriendlyName;
                                app.Type = item.Type;
                                app.SubjectName = item.SigningInfo?.SubjectName;
                                if (item.Text.Trim().Contains("%"))
                                {
                                    environmentVariables.Add(app);
                                    hasEnvironmentVariables = true;
                                }
                                else
                                    rule.ListOfAppInfo.Add(app);
                            }
                        }
                    }

                    if (hasEnvironmentVariables)
                    {
                        var apps = GetActualPathFromEnvironmentVariable(environmentVariables);
                        foreach (var item in apps)
                        {
                            rule.ListOfAppInfo.Add(item);
                        }
                    }
                }
            }

            rule.SequenceNumber = int.Parse(tr.SequenceNumber);
            return rule;
        }

        /// <summary>
        /// Returns rule.Action when the connection matches a domain entry (host pattern and port)
        /// or, failing that, an IP entry; otherwise UNASSIGNED. isIPRuleMatched is true only when
        /// the IP step matched. With a hostname, a pattern match whose port is out of range moves
        /// on to the next entry. Without a hostname only a "*" domain entry can match, still
        /// subject to the port. The IP step ignores the port. The foreach casts each domain entry
        /// to DomainDestination, so any other type throws.
        /// </summary>
        private VPN_ACTION GetAction(RuleInformation rule, out bool isIPRuleMatched, string hostname, IDestination idest, ushort port)
        {
            var action = VPN_ACTION.UNASSIGNED;
            isIPRuleMatched = false;

            // First match domain rule
            foreach (DomainDestination dest in rule.ListOfDomainDestinations)
            {
                Log.DebugLog("Traffic Rule: Comparing host: {0} against rule {1}", hostname, dest.ToString());
                if (!string.IsNullOrEmpty(hostname))
                {
                    // Wildcards: * becomes .* and ? becomes one character, anchored at both ends.
                    // Example: "*.example.com" matches "a.b.example.com" but not "example.com",
                    // and "*" matches any host.
                    var regex = "^" + Regex.Escape(dest.Domain).Replace("\\*", ".*").Replace("\\?", ".") + "$";
                    if (Regex.IsMatch(hostname, regex, RegexOptions.IgnoreCase | RegexOptions.Singleline))
                    {
                        Log.DebugLog("Domain Rule matched for Rank {0}, Action {1}", rule.SequenceNumber, rule.Action);
                        Log.DebugLog("Domain Rule matched check port :");
                        if (dest.IsPortInRange(port))
                        {
                            Log.DebugLog("Port Rule Matched");
                            action = rule.Action;
                            break;
                        }
                    }
                    else
                    {
                        continue;
                    }
                }
                else
                {
                    if (dest.Domain.CompareTo("*") == 0)
                    {
                        if (dest.IsPortInRange(port))
                        {
                            Log.DebugLog("Port Rule Matched");
                            action = rule.Action;
                            break;
                        }
                    }
                }
            }

            if (action == VPN_ACTION.UNASSIGNED)
            {
                foreach (var dest in rule.ListOfIpDestinations)
                {
                    if (dest.Contains(idest))
                    {
                        Log.DebugLog("IP Rule Match {0} and accessed IPDestination: {1}", dest.ToString(), idest.ToString());
                        action = rule.Action;
                        isIPRuleMatched = true;
                        break;
                    }
                }
            }

            return action;
        }

        /// <summary>
        /// Domain-and-port match only, with no IP fallback; an empty hostname returns UNASSIGNED
        /// straight away, so "*" entries do not match it here.
        /// </summary>
        private VPN_ACTION GetAction(RuleInformation rule, string hostname, ushort port)
        {
            var action = VPN_ACTION.UNASSIGNED;

            if (!string.IsNullOrEmpty(hostname))
            {
                foreach (DomainDestination dest in rule.ListOfDomainDestinations)
                {
                    Log.DebugLog("Traffic Rule: Comparing host: {0} against rule {1}", hostname, dest.ToString());
                    var regex = "^" + Regex.Escape(dest.Domain).Replace("\\*", ".*").Replace("\\?", ".") + "$";
                    if (Regex.IsMatch(hostname, regex, RegexOptions.IgnoreCase | RegexOptions.Singleline))
                    {
                        Log.DebugLog("Domain Rule matched for Rank {0}, Action {1} check port", rule.SequenceNumber, rule.Action);
                        if (dest.IsPortInRange(port))
                        {
                            Log.DebugLog("Port Rule Matched");
                            action = rule.Action;
                            break;
                        }
                    }
                }
            }

            return action;
        }

        /// <summary>
        /// IP-only match: at the first entry containing idest, proxyInfo is set from the rule and
        /// its action returned; otherwise proxyInfo is left as passed in.
        /// </summary>
        private VPN_ACTION GetAction(RuleInformation rule, IDestination idest, ref ProxyInfo proxyInfo)
        {
            var action = VPN_ACTION.UNASSIGNED;

            // Match IP Rule
            foreach (var dest in rule.ListOfIpDestinations)
            {
                if (dest.Contains(idest))
                {
                    Log.DebugLog("Rule Match {0} and accessed IPDestination: {1}", dest.ToString(), idest.ToString());
                    proxyInfo = rule.Proxyinfo;
                    action = rule.Action;
                    break;
                }
            }

            return action;
        }

        /// <summary>
        /// True when Path.GetFullPath accepts the string; a null, empty or malformed path makes it
        /// throw and gives false. File existence is not checked.
        /// </summary>
        private bool IsValidPath(string path)
        {
            try
            {
                Path.GetFullPath(path);
                return true;
            }
            catch (Exception)
            {
                Log.DebugLog("IsValidPath: Path not valid {0}", path);
                return false;
            }
        }

        /// <summary>
        /// Domain-only match with no port test, used for DNS names; an empty hostname gives
        /// UNASSIGNED.
        /// </summary>
        private VPN_ACTION GetAction(RuleInformation rule, string hostname)
        {
            var action = VPN_ACTION.UNASSIGNED;

            if (!string.IsNullOrEmpty(hostname))
            {
                foreach (DomainDestination dest in rule.ListOfDomainDestinations)
                {
                    Log.DebugLog("Traffic Rule: Comparing host: {0} against rule {1}", hostname, dest.ToString());
                    var regex = "^" + Regex.Escape(dest.Domain).Replace("\\*", ".*").Replace("\\?", ".") + "$";
                    if (Regex.IsMatch(hostname, regex, RegexOptions.IgnoreCase | RegexOptions.Singleline))
                    {
                        Log.DebugLog("Domain Rule matched for Rank {0}, Action {1}", rule.SequenceNumber, rule.Action);
                        action = rule.Action;
                        break;
                    }
                }
            }

            return action;
        }

        private static readonly Log4Net Log = Log4Net.GetLogger();
    }
}
