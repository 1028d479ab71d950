/*
 * Manages Active Directory objects for a directory sync. It builds credentialed connections from
 * settings, finds users and groups by distinguished name, and creates, updates, moves, disables
 * and deletes accounts. It keeps group attributes and membership in line with sync data, and
 * renames home and profile folders under an impersonated admin logon. Settings are read afresh
 * through the options monitor's CurrentValue on each access, and the admin username and password
 * are decrypted from them whenever a connection is built. A user pass usually resolves the DN with
 * GetUserDN first, then hands it to UpdateUserProperties, UpdateUserGroups or
 * ProcessLeaverAccount. Group-object methods honour syncJob.AuditMode, while most user-account
 * methods honour Service.AuditMode; in audit mode they log the change and skip the write.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using Microsoft.Win32.SafeHandles;
using torveDex.Data;
using static torveDex.Data.Settings;
using static torveDex.Data.SyncData;
using torveDex.Entities;
using ADGroup = torveDex.Data.Settings.UserObject.ADGroup;
using Group = torveDex.Data.SyncData.Group;
using Level = torveDex.Services.Level;
using Settings = torveDex.Data.Settings;

namespace torveDex.Services;

/// <summary>
/// Most members log failures to the job's log file and return null, an empty string or a partial
/// list rather than throwing, so callers test the return value instead of catching. Connection
/// objects are created per call and are not cached between calls.
/// </summary>
public class ADUtilities
{
    #region CODE

    /// <summary>
    /// Passed as the logon provider argument of LogonUser, together with LOGON32_LOGON_INTERACTIVE,
    /// whenever a folder rename needs the admin account's token.
    /// </summary>
    private const int LOGON32_PROVIDER_DEFAULT = 0;

    /// <summary>
    /// Logon type handed to LogonUser; the resulting token is what WindowsIdentity.RunImpersonated
    /// runs the folder checks and moves under.
    /// </summary>
    private const int LOGON32_LOGON_INTERACTIVE = 2;
    /// <summary>
    /// Read through CurrentValue at each use, so a settings reload between two reads inside one
    /// method can give that method two different snapshots.
    /// </summary>
    private IOptionsMonitor<Settings> _settings;
    private ISyncLoggingService _logging;
    /// <summary>
    /// Supplies DecryptString for the stored AD credentials, EncryptString for the password
    /// comparison, and FormatString, which expands attribute templates from a sync user.
    /// </summary>
    private Utilities _utilities;
    /// <summary>
    /// Used only by CreateUserAccount to send the welcome message.
    /// </summary>
    private EmailService _emailService;
    /// <summary>
    /// Used only by CreateUserAccount to pre-stage the new account's mailbox when the NewAccounts
    /// settings ask for it.
    /// </summary>
    private GoogleService _googleService;

    /// <summary>
    /// Stores the injected services as they are; nothing here connects to the directory or reads
    /// settings.
    /// </summary>
    public ADUtilities(IOptionsMonitor<Settings> settings, ISyncLoggingService logging, Utilities utilities, EmailService emailService, GoogleService googleService)
    {
        _settings = settings;
        _logging = logging;
        _utilities = utilities;
        _emailService = emailService;
        _googleService = googleService;
    }

    /// <summary>
    /// Win32 logon used for impersonation. SetLastError lets Marshal.GetLastWin32Error report why a
    /// false return happened, and the token comes back as a SafeAccessTokenHandle that
    /// WindowsIdentity.RunImpersonated accepts directly.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    public static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, out SafeAccessTokenHandle phToken);

    /// <summary>
    /// Escapes the characters that carry meaning in an LDAP search filter value, as in RFC 4515, so
    /// sync data cannot change the filter's structure. Example: "Art (Y9)*" becomes "Art
    /// \28Y9\29\2a". Null or empty input comes back unchanged. GetGroupDN is the only caller.
    /// </summary>
    private static string EscapeLdapFilterValue(string value)
    {
        if (string.IsNullOrEmpty(value)) return value;
        // Backslash is replaced first; done later, it would double the backslashes that the other
        // replacements have just inserted.
        return value.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
    }

    /// <summary>
    /// Returns a domain-wide PrincipalContext bound with the decrypted admin credentials, or null
    /// when either credential is empty or construction throws. The caller owns the context and must
    /// test for null before passing it on.
    /// </summary>
    public PrincipalContext GetPrincipalContext()
    {
        try
        {
            //Get Connection Auth
            string thisADUName = _utilities.DecryptString(_settings.CurrentValue.ActiveDirectory.Username);
            string thisADPword = _utilities.DecryptString(_settings.CurrentValue.ActiveDirectory.Password);
            // A decrypt that yields an empty string is treated the same as an unset credential.
            if (string.IsNullOrEmpty(thisADUName) || string.IsNullOrEmpty(thisADPword))
            {
                _logging.Log(Level.Error, string.Format("AD Username or Password is not set in the settings."));
                return null;
            }
            // No container is given, so searches through this context cover the whole domain.
            return new PrincipalContext(System.DirectoryServices.AccountManagement.ContextType.Domain, 
                _settings.CurrentValue.ActiveDirectory.DomainName,
                thisADUName,
                thisADPword);
        }
        catch (Exception ex)
        {
            _logging.Log(Level.Error, string.Format("An Exception Occurred in Function GetPrincipalContext(); Exception: {0}", ex.Message));
            return null;
        }
    }

    /// <summary>
    /// Same as the parameterless overload but rooted at baseOU with Negotiate authentication, so
    /// FindByIdentity and searches through it only see objects inside that container. Returns null
    /// on empty credentials or any exception, and the exception message is logged with the OU.
    /// </summary>
    public PrincipalContext GetPrincipalContext(string baseOU)
    {
        try
        {
            //Get Connection Auth
            string thisADUName = _utilities.DecryptString(_settings.CurrentValue.ActiveDirectory.Username);
            string thisADPword = _utilities.DecryptString(_settings.CurrentValue.ActiveDirectory.Password);
            if (string.IsNullOrEmpty(thisADUName) || string.IsNullOrEmpty(thisADPword))
            {
                _logging.Log(Level.Error, string.Format("AD Username or Password is not set in the settings."));
                return null;
            }
            // ContextOptions.Negotiate lets the client pick Kerberos or NTLM when it binds.
            return new PrincipalContext(System.DirectoryServices.AccountManagement.ContextType.Domain,
                _settings.CurrentValue.ActiveDirectory.DomainName,
                baseOU,
                System.DirectoryServices.AccountManagement.ContextOptions.Negotiate,
                thisADUName , thisADPword);
        }
        catch (Exception ex)
        {
            _logging.Log(Level.Error, string.Format("An Exception Occurred in Function GetPrincipalContext({0}); Exception: {1}", baseOU, ex.Message));
            return null;
        }
    }

    public DirectoryEntry GetDirectoryEntry(string entry)
    {
        //Setup LDAP Path
        string ldapPath = string.Format("LDAP://{0}/{1}",
            _settings.CurrentValue.ActiveDirectory.DomainController,
            entry);
        // The catch covers decryption and construction; binding errors surface later in the
        // caller.
        try
        {
            string thisADUName = _utilities.DecryptString(_settings.CurrentValue.ActiveDirectory.Username);
            string thisADPword = _utilities.DecryptString(_settings.CurrentValue.ActiveDirectory.Password);
            if (string.IsNullOrEmpty(thisADUName) || string.IsNullOrEmpty(thisADPword))
            {
                _logging.Log(Level.Error, string.Format("AD Username or Password is not set in the settings."));
                return null;
            }

            // AuthenticationTypes.Secure requests an authenticated, signed bind with the given
            // credentials. The caller owns the returned entry and disposes of it.
            return new DirectoryEntry(ldapPath, thisADUName, thisADPword, AuthenticationTypes.Secure);
        }
        catch (Exception ex)
        {
            _logging.Log(Level.Error, string.Format("An Exception Occurred in Function GetDirectoryEntry({0}); Exception: {1}", ldapPath, ex.Message));
            return null;
        }
    }

    /// <summary>
    /// Lists groups under baseOU within the given scope, copying name, description, DN, mail and
    /// info into ADGroupObject items. It returns null if binding, searching or enumerating fails,
    /// and an empty list when nothing matches. A non-empty filteroninfo keeps only groups whose
    /// info equals that value or ends in "Group".
    /// </summary>
    public List<ADGroupObject> GetGroupsfromOU(string baseOU, System.DirectoryServices.SearchScope scope, SyncJob syncJob, string filteroninfo)
    {
        // Populate the Results List
        List<ADGroupObject> ADGroupsList = new List<ADGroupObject>();

        //Retrieve DirectoryEntry object for LDAP search
        DirectoryEntry ouOU;
        // A null from GetDirectoryEntry makes RefreshCache throw, which lands in this catch and
        // becomes a null return.
        try
        {
            ouOU = GetDirectoryEntry(baseOU);
            // Forces the bind now, so a bad OU path or bad credentials fail here with an
            // OU-specific message rather than inside the search.
            ouOU.RefreshCache();
        }
        catch (Exception ex)
        {
            _logging.Log(Level.Error, string.Format("An Error Occurred While Connecting to OU: {0} | Message: {1}", baseOU, ex.Message), syncJob.LogFile);
            return null;
        }

        //Search From Base DirectoryEntry for Group Objects
        DirectorySearcher entrySearch;
        SearchResultCollection entrySearchResults;
        try
        {
            string filterstring;
            // The value is inserted into the filter without escaping, so callers pass plain info
            // text; GetUserGroupsFromSettings passes null, which selects the groups-only filter.
            if(!string.IsNullOrEmpty(filteroninfo))
            {
                //Only get groups with the specific info value, or with "*Group" info value
                filterstring = "(&(objectClass=group)(|(info=" + filteroninfo + ")(info=*Group)))";
            }
            else
            {
                //Only get groups
                filterstring = "(&(objectClass=group))";
            }

            //Setup Search
            using (entrySearch = new DirectorySearcher(ouOU))
            {
                // objectClass=group matches every group regardless of scope or type flags.
                entrySearch.Filter = filterstring;
                entrySearch.SearchScope = scope;
                //Perform search
                entrySearchResults = entrySearch.FindAll();
            }
        }
        catch (Exception ex)
        {
            _logging.Log(Level.Error, string.Format("An Error Occurred While Searching OU for Groups. Message: {0}", ex.Message), syncJob.LogFile);
            return null;
        }
        //Loop Through Group Search Results
        try
        {
            // Count runs the search on first access, so server errors during the search can
            // surface in this try.
            if (entrySearchResults.Count > 0)
            {
                _logging.Log(Level.Debug, "OU Group Search Results:", syncJob.LogFile);
                // Each result is re-bound as a full DirectoryEntry, costing one directory read per
                // group.
                foreach (SearchResult possibleGroup in entrySearchResults)
                {
                    // The bound entry is not disposed of inside the loop.
                    DirectoryEntry group = possibleGroup.GetDirectoryEntry();

                    _logging.Log(Level.Debug, string.Format("  {0}  |  {1}  |  {2}", group.Properties["info"].Value?.ToString(), group.Name.ToString().Replace("CN=", string.Empty), group.Properties["distinguishedName"].Value?.ToString()), syncJob.LogFile);

                    //Add Group to Results List
                    ADGroupObject thisgroup = new ADGroupObject();

                    // Name keeps the relative name without the "CN=" text, for example "CN=Year 9
                    // Art" becomes "Year 9 Art". Replace removes every "CN=" in the string, not
                    // only the leading one.
                    thisgroup.Name = group.Name.ToString().Replace("CN=", string.Empty);
                    // The null-conditional leaves the field null when the attribute is absent,
                    // rather than throwing.
                    thisgroup.Description = group.Properties["description"].Value?.ToString();
                    thisgroup.DN = group.Properties["distinguishedName"].Value?.ToString();
                    thisgroup.Email = group.Properties["mail"].Value?.ToString();
                    thisgroup.Info = group.Properties["info"].Value?.ToString();

                    ADGroupsList.Add(thisgroup);
                }
            }
            else
            {
                _logging.Log(Level.Debug, "OU Group Search Results: No Groups Found", syncJob.LogFile);
            }
        }
        catch (Exception ex)
        {
            _logging.Log(Level.Error, string.Format("An Error Occurred While Enumerating Through OU Group Search Results. Message: {0}", ex.Message), syncJob.LogFile);
            return null;
        }
        
        return ADGroupsList;
    }

    /// <summary>
    /// Creates one security group per sync Group in the OU configured for the first group's Type
    /// and the current SMS, so every group in the list is expected to share that Type. An empty
    /// list returns at once. Each creation opens its own connection, and a failure is logged
    /// without stopping the rest of the list.
    /// </summary>
    public void CreateGroups(List<Group> groups, SyncJob syncJob)
    {

        // Guards the groups[0] lookup below, which would throw on an empty list.
        if (groups.Count == 0)
        {
            return;
        }

        //Get Group Type Base OU
        Settings.GroupObject foundGroupDefinition = new Settings.GroupObject();
        // Type is matched case-insensitively and SMS must equal the configured one; when several
        // definitions match, Find returns the first.
        Settings.GroupObject tempGroupObj = _settings.CurrentValue.Groups.Find(x => x.Type.ToLower() == groups[0].Type.ToLower() && x.SMS == _settings.CurrentValue.Service.SMS);
        if (tempGroupObj != null)
        {
            foundGroupDefinition = tempGroupObj;
        }
        else
        {
            _logging.Log(Level.Error, string.Format("Failed to get '{0}' Group Settings", groups[0].Type), syncJob.LogFile);
            return;
        }

        // In audit mode the loop only logs the group names.
        foreach (Group group in groups)
        {
            _logging.Log(Level.Info, string.Format("    -Creating Group: {0}", group.FormattedName), syncJob.LogFile);
            if (!syncJob.AuditMode)
            {       
#pragma warning disable CA1416 // Validate platform compatibility
                try
                {
                    // The OU entry is disposed of at the end of each iteration, so each group
                    // binds afresh.
                    using (DirectoryEntry de = GetDirectoryEntry(foundGroupDefinition.OU))
                    {
                        if (de != null)
                        {
                            //Add Group
                            using (DirectoryEntry entry = de.Children.Add("CN=" + group.FormattedName, "group"))
                            {
                                entry.Properties["sAmAccountName"].Value = group.FormattedName;
                                // The value is 0x80000002 as a signed 32-bit int; UpdateGroups
                                // compares against the same constant, so both must change
                                // together.
                                entry.Properties["groupType"].Value = -2147483646; //Global Security
                                if (!string.IsNullOrEmpty(group.Email)) entry.Properties["mail"].Value = group.Email.ToLower();
                                if (!string.IsNullOrEmpty(group.Description)) entry.Properties["description"].Value = group.Description;
                                // The info tag has the form TYPE;id, for example Type "class" and
                                // Id "ABC12" give "CLASS;abc12". GetGroupDN searches for this
                                // exact tag and UpdateGroups rewrites it, so all three must build
                                // it the same way.
                                entry.Properties["info"].Value = group.Type.ToUpper() + ";" + group.Id.ToLower();
                                // One server write creates the group with all the properties set
                                // above; a name clash or missing rights throws here into the
                                // catch.
                                entry.CommitChanges();
                            }
                        }
                        else
                        {
                            _logging.Log(Level.Warning, string.Format("Failed To Obtain DirectoryEntry To Group OU."), syncJob.LogFile);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logging.Log(Level.Error, string.Format("An Error occurred while Creating Group. Message: {0}", ex.Message), syncJob.LogFile);
                }
#pragma warning restore CA1416 // Validate platform compatibility
            }
        }
    }

    /// <summary>
    /// Deletes each listed group from the OU configured for groupType under the current SMS. Each
    /// group is found by DN inside that OU, then removed through the OU's child collection. In
    /// audit mode it only logs. A missing definition stops the method before any deletion.
    /// </summary>
    public void RemoveGroups(List<ADGroupObject> groups, string groupType, SyncJob syncJob)
    {
        //Get Group Type Base OU
        Settings.GroupObject foundGroupDefinition = new Settings.GroupObject();
        // groupType is compared case-insensitively, the same way CreateGroups and GetGroupDN
        // choose their definition.
        Settings.GroupObject tempGroupObj = _settings.CurrentValue.Groups.Find(x => x.Type.ToLower() == groupType.ToLower() && x.SMS == _settings.CurrentValue.Service.SMS);
        if (tempGroupObj != null)
        {
            foundGroupDefinition = tempGroupObj;
        }
        else
        {
            _logging.Log(Level.Error, string.Format("Failed to get '{0}' Group Settings", groupType), syncJob.LogFile);
            return;
        }

#pragma warning disable CA1416 // Validate platform compatibility
        // Each group gets its own PrincipalContext, rooted at the configured OU.
        foreach (ADGroupObject groupObj in groups)
        {
            
            // Connect to Base OU
            PrincipalContext principalContext = GetPrincipalContext(foundGroupDefinition.OU);

            //Get the AD Group to Obtain Underlying DirectoryEntry object.
            IdentityType identityType = IdentityType.DistinguishedName;
            // The lookup is outside any try, so an exception from it, such as from a null context,
            // leaves the method and skips the remaining groups. A DN outside the OU yields null
            // and the group is skipped silently.
            GroupPrincipal thisADGroup = GroupPrincipal.FindByIdentity(principalContext, identityType, groupObj.DN);
            if (thisADGroup != null)
            {
                //Get DirEntry
                try
                {
                    // The underlying DirectoryEntry is needed because removal goes through the
                    // parent's Children collection.
                    DirectoryEntry entry = thisADGroup.GetUnderlyingObject() as DirectoryEntry;
                    if (entry != null)
                    {
                        // Logged before the audit check, so audit runs still list what would be
                        // removed.
                        _logging.Log(Level.Info, string.Format("    -Removing Group: {0}", entry.Name), syncJob.LogFile);
                        if (!syncJob.AuditMode)
                        {
                            try
                            {
                                //Remove Group
                                DirectoryEntry de = GetDirectoryEntry(foundGroupDefinition.OU);
                                // The removal expects the group to be a direct child of the
                                // configured OU, since it goes through that OU's Children.
                                if (de != null)
                                {
                                    // Children.Remove deletes the object from the directory; the
                                    // CommitChanges that follows is on the parent entry.
                                    de.Children.Remove(entry);
                                    de.CommitChanges();
                                    de.Dispose();
                                }
                            }
                            catch (Exception ex)
                            {
                                _logging.Log(Level.Error, string.Format("An Error occurred while Removing Group. Message: {0}", ex.Message), syncJob.LogFile);
                            }
                        }
                        // The group entry is disposed of in both normal and audit runs.
                        entry.Dispose();

                    }
                    else
                    {
                        _logging.Log(Level.Warning, string.Format("Failed to obtain DirectoryEntry Object from GroupPrincipal."), syncJob.LogFile);
                    }

                    thisADGroup.Dispose();
                }
                catch (Exception ex)
                {
                    _logging.Log(Level.Error, string.Format("An Error Occurred While Obtaining DirectoryEntry Object from GroupPrincipal. Message: {0}", ex.Message), syncJob.LogFile);
                }
            }
        }
#pragma warning restore CA1416 // Validate platform compatibility
    }

    /// <summary>
    /// Brings existing groups' info, groupType, description, mail and name in line with sync data,
    /// using the definition chosen by the first group's Type. groups must not be empty, since
    /// groups[0] is read before any check. Each group is found through GetGroupDN, and changes are
    /// committed once per group only when something differs and audit mode is off.
    /// </summary>
    public void UpdateGroups(List<Group> groups, SyncJob syncJob)
    {
        //Get Group Type Base OU
        Settings.GroupObject foundGroupDefinition = new Settings.GroupObject();
        // An empty list makes groups[0] throw ArgumentOutOfRangeException, which nothing here
        // catches.
        Settings.GroupObject tempGroupObj = _settings.CurrentValue.Groups.Find(x => x.Type.ToLower() == groups[0].Type.ToLower() && x.SMS == _settings.CurrentValue.Service.SMS);
        if (tempGroupObj != null)
        {
            foundGroupDefinition = tempGroupObj;
        }
        else
        {
            _logging.Log(Level.Error, string.Format("Failed to get '{0}' Group Settings", groups[0].Type), syncJob.LogFile);
            return;
        }

        foreach (Group group in groups)
        {
            // GetGroupDN matches by the info tag or by name, so a group created outside this code
            // is found by name and receives the tag below.
            string groupDN = GetGroupDN(group, syncJob);
            // A group that cannot be found is skipped without a log line at this level; GetGroupDN
            // logs its own result.
            if(!string.IsNullOrEmpty(groupDN))
            {
                _logging.Log(Level.Debug, string.Format("UpdateGroups() Group: {0}", groupDN), syncJob.LogFile);
                //Connect to OU Container to Find Group
                try
                {
                    // Connect to Base OU
                    PrincipalContext principalContext = GetPrincipalContext(foundGroupDefinition.OU);
#pragma warning disable CA1416 // Validate platform compatibility
                    //Get the AD Group to Obtain Underlying DirectoryEntry object.
                    IdentityType identityType = IdentityType.DistinguishedName;
                    // The context is rooted at the definition's OU, matching GetGroupDN's OneLevel
                    // search there.
                    GroupPrincipal thisADGroup = GroupPrincipal.FindByIdentity(principalContext, identityType, groupDN);
                    if (thisADGroup != null)
                    {
                        //Get DirEntry
                        try
                        {
                            DirectoryEntry? adGroup = thisADGroup.GetUnderlyingObject() as DirectoryEntry;
                            if (adGroup != null)
                            {
                                //Check Group Properties
                                _logging.Log(Level.Debug, string.Format("    -Checking Group Properties."), syncJob.LogFile);
                                try
                                {
                                    bool hasChanged = false;
                                    //Info Attribute
                                    string adGroupInfo = group.Type.ToUpper() + ";" + group.Id.ToLower();
                                    // An absent info attribute is always written, so tagged
                                    // lookups in GetGroupDN work from the next run on.
                                    if (adGroup.Properties["info"].Value != null)
                                    {
                                        string adGroupInfoVal = adGroup.Properties["info"].Value.ToString();
                                        if (adGroupInfoVal != adGroupInfo)
                                        {
                                            _logging.Log(Level.Debug, string.Format("    -Updating Group Attribute 'info': {0}  =>  {1}", adGroupInfoVal, adGroupInfo), syncJob.LogFile);
                                            if (!syncJob.AuditMode)
                                            {
                                                adGroup.Properties["info"].Value = adGroupInfo;
                                            }
                                            // hasChanged is set in audit mode too, so the summary
                                            // line below reports what a real run would commit.
                                            hasChanged = true;
                                        }
                                    }
                                    else
                                    {
                                        _logging.Log(Level.Debug, string.Format("    -Setting Group Attribute 'info' to: {0}", adGroupInfo), syncJob.LogFile);
                                        if (!syncJob.AuditMode)
                                        {
                                            adGroup.Properties["info"].Value = adGroupInfo;
                                        }
                                        hasChanged = true;
                                    }
                                    //Group Type
                                    if (adGroup.Properties["groupType"].Value != null)
                                    {
                                        // groupType is stored as a 32-bit integer, so the unboxing
                                        // cast to int matches the property value.
                                        int adGroupType = (int)adGroup.Properties["groupType"].Value;
                                        // Same value as in CreateGroups; any existing group of
                                        // another type, such as a distribution group, is switched
                                        // to this type.
                                        int syncGroupType = -2147483646; //Security Global
                                        if (adGroupType != syncGroupType)
                                        {
                                            _logging.Log(Level.Debug, string.Format("    -Updating Group Type to: Global - Security"), syncJob.LogFile);
                                            if (!syncJob.AuditMode)
                                            {
                                                adGroup.Properties["groupType"].Value = syncGroupType;
                                            }
                                            hasChanged = true;
                                        }
                                    }
                                    //Description
                                    if (foundGroupDefinition.UpdateDescription)
                                    {
                                        // With UpdateDescription on, a differing sync description
                                        // replaces AD's, even when the sync value is null.
                                        if (adGroup.Properties["description"].Value != null)
                                        {
                                            string adGroupDesc = adGroup.Properties["description"].Value.ToString();
                                            // Comparison is ordinal and case-sensitive, so a
                                            // change only in letter case still counts as a change.
                                            if (adGroupDesc != group.Description)
                                            {
                                                _logging.Log(Level.Debug, string.Format("    -Updating Description: {0}  =>  {1}", adGroupDesc, group.Description), syncJob.LogFile);
                                                if (!syncJob.AuditMode)
                                                {
                                                    adGroup.Properties["description"].Value = group.Description;
                                                }
                                                hasChanged = true;
                                            }
                                        }
                                        else
                                        {
                                            if (!string.IsNullOrEmpty(group.Description))
                                            {
                                                _logging.Log(Level.Debug, string.Format("    -Setting Description to: {0}", group.Description), syncJob.LogFile);
                                                if (!syncJob.AuditMode)
                                                {
                                                    adGroup.Properties["description"].Value = group.Description;
                                                }
                                                hasChanged = true;
                                            }
                                        }
                                    }
                                    //Email
                                    if (foundGroupDefinition.UpdateEmail)
                                    {
                                        // Comparison is case-sensitive and the value written keeps
                                        // the sync casing, unlike CreateGroups, which lowercases
                                        // mail.
                                        if (adGroup.Properties["mail"].Value != null)
                                        {
                                            string adGroupEmail = adGroup.Properties["mail"].Value.ToString();
                                            if (adGroupEmail != group.Email)
                                            {
                                                _logging.Log(Level.Debug, string.Format("    -Updating Email: {0}  =>  {1}", adGroupEmail, group.Email), syncJob.LogFile);
                                                if (!syncJob.AuditMode)
                                                {
                                                    adGroup.Properties["mail"].Value = group.Email;
                                                }
                                                hasChanged = true;
                                            }
                                        }
                                        else
                                        {
                                            if (!string.IsNullOrEmpty(group.Email))
                                            {
                                                _logging.Log(Level.Debug, string.Format("    -Setting Email to: {0}", group.Email), syncJob.LogFile);
                                                if (!syncJob.AuditMode)
                                                {
                                                    adGroup.Properties["mail"].Value = group.Email;
                                                }
                                                hasChanged = true;
                                            }
                                        }
                                    }
                                    //Name
                                    if (foundGroupDefinition.UpdateName)
                                    {
                                        // The name attribute mirrors the object's relative name,
                                        // so changing it also needs the Rename below.
                                        if (adGroup.Properties["name"].Value != null)
                                        {
                                            string adGroupName = adGroup.Properties["name"].Value.ToString();
                                            if (adGroupName != group.FormattedName)
                                            {
                                                _logging.Log(Level.Debug, string.Format("    -Updating Name: {0}  =>  {1}", adGroupName, group.FormattedName), syncJob.LogFile);
                                                if (!syncJob.AuditMode)
                                                {
                                                    adGroup.Properties["name"].Value = group.FormattedName;
                                                    // Rename changes the object's CN and therefore its
                                                    // DN; the sAMAccountName set at creation is left as
                                                    // it was.
                                                    adGroup.Rename("CN=" + group.FormattedName);
                                                }
                                                hasChanged = true;
                                            }
                                        }
                                        else
                                        {
                                            if (!string.IsNullOrEmpty(group.FormattedName))
                                            {
                                                _logging.Log(Level.Debug, string.Format("    -Setting Name to: {0}", group.FormattedName), syncJob.LogFile);
                                                if (!syncJob.AuditMode)
                                                {
                                                    adGroup.Properties["name"].Value = group.FormattedName;
                                                }
                                                hasChanged = true;
                                            }
                                        }
                                    }
                                    // All staged property changes for this group go out in one
                                    // CommitChanges.
                                    if (hasChanged)
                                    {
                                        _logging.Log(Level.Info, string.Format("    -Updating properties for Group: {0}", group.FormattedName), syncJob.LogFile);
                                        // In audit mode nothing staged above was assigned, because
                                        // each assignment was itself inside an audit check.
                                        if (!syncJob.AuditMode) {
                                            adGroup.CommitChanges();
                                        }

                                    }
                                }
                                catch (Exception ex)
                                {
                                    _logging.Log(Level.Error, string.Format("    An Error Occurred While Updating the properties of group {0} | Message: {1}", group.FormattedName, ex.Message), syncJob.LogFile);
                                }
                                // Runs after the try and catch, so the entry is released whether
                                // or not the update failed.
                                adGroup.Dispose();
                            }
                            else
                            {
                                _logging.Log(Level.Info, string.Format("    -DirectoryEntry was returned as null."), syncJob.LogFile);
                            }

                            thisADGroup.Dispose();
                        }
                        catch (Exception ex)
                        {
                            _logging.Log(Level.Warning, string.Format("An Error Occurred While Getting DirectoryEntry from GroupPrincipal. Message: {0}", ex.Message), syncJob.LogFile);
                        }
                    }
                    else
                    {
                        _logging.Log(Level.Warning, string.Format("Failed to get GroupPrincipal Object of Group."), syncJob.LogFile);
                    }
#pragma warning restore CA1416 // Validate platform compatibility
                }
                catch (Exception ex)
                {
                    _logging.Log(Level.Error, string.Format("An Error Occurred While Establishing PrincipalSearcher. Message: {0}", ex.Message), syncJob.LogFile);
                }
            }
        }
    }

    /// <summary>
    /// Finds a user's DN inside the Base OU for their user type by trying, in order: sAMAccountName
    /// (only when SMSId is empty) or employeeID=SMSId; then employeeID=StudentId for students;
    /// employeeID=StaffCode for staff; and finally sAMAccountName. Each stage runs only while no DN
    /// has been found. Missing settings or a search error return an empty string, while
    /// context-level failures return null, so callers test with IsNullOrEmpty.
    /// </summary>
    public string GetUserDN(User user, SyncJob syncJob)
    {

        //Get User Type Base OU
        UserObject userType = new UserObject();
        // Any other user type leaves an empty UserObject, whose base OU lookup then drives the
        // early return below.
        if (user.UserType == UserType.Staff)
        {
            userType = _settings.CurrentValue.Staff;
        }
        else if (user.UserType == UserType.Student)
        {
            userType = _settings.CurrentValue.Students;
        }

        // Only the Base OU is searched, so a user held in another part of the directory is not
        // found.
        string userTypeBaseOU = _settings.CurrentValue.GetUserOU(userType, "Base");

        if (string.IsNullOrEmpty(userTypeBaseOU))
        {
            _logging.Log(Level.Error, string.Format("Could Not Retrieve Users Base OU From Settings."), syncJob.LogFile);
            return string.Empty;
        }
        string? userDN = string.Empty;

        // The context comes from the baseOU overload, so a null from it makes the UserPrincipal
        // constructor fail and the outer catch return null.
        try
        {
            // Connect to Base OU
            using PrincipalContext principalContext = GetPrincipalContext(userTypeBaseOU);
#pragma warning disable CA1416 // Validate platform compatibility

            //Get AD User
            UserPrincipal userPrincipal = new UserPrincipal(principalContext);
            // The 20-character cut matches AD's limit on sAMAccountName; for example
            // "alexandria.montgomery" (21 characters) becomes "alexandria.montgomer".
            string userName = user.Username;
            if(!string.IsNullOrEmpty(userName))
            {
                if(userName.Length > 20)
                {
                    userName = userName.Substring(0, 20);
                }
            }
            

            // An empty SMSId with an empty username still takes the EmployeeId branch with an
            // empty value.
            if (string.IsNullOrEmpty(user.SMSId) && !string.IsNullOrEmpty(userName))
            {
                userPrincipal.SamAccountName = userName;
            }
            else
            {
                // Setting EmployeeId on a query-by-example principal makes the searcher filter on
                // the employeeID attribute.
                userPrincipal.EmployeeId = user.SMSId;
            }

            // Define User Principal Class for Searching
            using PrincipalSearcher userSearch = new PrincipalSearcher();
            // The same searcher is reused; each later stage swaps in a fresh principal as
            // QueryFilter.
            userSearch.QueryFilter = userPrincipal;
            try
            {
                //Execute Search
                Principal? searchResult = userSearch.FindOne();
                // FindOne returns only the first match, so duplicates in AD go unreported and an
                // arbitrary one wins.
                if (searchResult != null)
                {
                    userDN = searchResult.DistinguishedName;
                    searchResult.Dispose();
                }

                // If no result by Student | Staff Id, and this is a student, search by -their- Id number
                if (string.IsNullOrEmpty(userDN))
                {
                    // Applies only after the SMSId search found nothing; StudentId is tried
                    // against employeeID as well.
                    if (user.UserType == UserType.Student && !string.IsNullOrEmpty(user.StudentId))
                    {
                        userPrincipal.Dispose();
                        // A fresh principal is needed because the earlier one already carries the
                        // previous search property.
                        userPrincipal = new UserPrincipal(principalContext);
                        userPrincipal.EmployeeId = user.StudentId;
                        userSearch.QueryFilter = userPrincipal;
                        searchResult = userSearch.FindOne();
                        if (searchResult != null)
                        {
                            userDN = searchResult.DistinguishedName;
                            searchResult.Dispose();
                        }
                    }
                }
                
                // If no result by Student | Staff Id, and this is a staff member, search by -their- staff code
                if (string.IsNullOrEmpty(userDN))
                {
                    // The staff fallback puts StaffCode into employeeID; GetUserDN is also used
                    // for manager lookups, where StaffCode holds the manager's code.
                    if (user.UserType == UserType.Staff && !string.IsNullOrEmpty(user.StaffCode))
                    {
                        userPrincipal.Dispose();
                        userPrincipal = new UserPrincipal(principalContext);
                        userPrincipal.EmployeeId = user.StaffCode;
                        userSearch.QueryFilter = userPrincipal;
                        searchResult = userSearch.FindOne();
                        if (searchResult != null)
                        {
                            userDN = searchResult.DistinguishedName;
                            searchResult.Dispose();
                        }
                    }
                }

                //If no result, search by SamAccountName
                if (string.IsNullOrEmpty(userDN) && !string.IsNullOrEmpty(userName))
                {
                    // The last stage repeats the sAMAccountName search, which also covers users
                    // who have an SMSId but were found by neither ID.
                    userPrincipal.Dispose();
                    UserPrincipal thisUser = new UserPrincipal(principalContext);
                    thisUser.SamAccountName = userName;
                    userPrincipal = thisUser;
                    userSearch.QueryFilter = userPrincipal;
                    searchResult = userSearch.FindOne();
                    if (searchResult != null)
                    {
                        userDN = searchResult.DistinguishedName;
                        userPrincipal.Dispose();
                        searchResult.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                _logging.Log(Level.Error, string.Format("An Error Occurred While Searching for User in AD. Message: {0}", ex.Message), syncJob.LogFile);
                return string.Empty;
            }

            // An empty string here means every stage ran without a match.
            return userDN;
#pragma warning restore CA1416 // Validate platform compatibility
        }
        catch (System.DirectoryServices.AccountManagement.PrincipalOperationException)
        {
            // PrincipalOperationException is mapped to a wrong-base-OU message and a null return.
            _logging.Log(Level.Error, string.Format("An Error Occurred While Getting Users DN: The BaseOU defined in configuration is incorrect."), syncJob.LogFile);
            return null;
        }
        catch (System.Security.Authentication.AuthenticationException)
        {
            // AuthenticationException is mapped to a wrong-credentials message and a null return.
            _logging.Log(Level.Error, string.Format("An Error Occurred While Getting Users DN: Incorrect Admin username and password defined in configuration."), syncJob.LogFile);
            return null;
        }    
        catch (Exception ex)
        {

            _logging.Log(Level.Error, string.Format("An Error Occurred While Getting Users DN. Message: {0}", ex.Message), syncJob.LogFile);
            return null;
        }
    }

    /// <summary>
    /// Returns the DN of the group matching a sync Group, searched among the direct children of the
    /// OU configured for the group's Type and the current SMS. A match is either info equal to
    /// TYPE;id or name equal to the formatted name. It returns null for a missing definition, a
    /// bind failure or a search failure, and an empty string when no group matches.
    /// </summary>
    public string GetGroupDN(Group group, SyncJob syncJob)
    {
        //Get Group Type Base OU
        Settings.GroupObject foundGroupDefinition = new Settings.GroupObject();
        // The definition lookup is the same as in CreateGroups and UpdateGroups, so all three
        // resolve to the same OU.
        Settings.GroupObject tempGroupObj = _settings.CurrentValue.Groups.Find(x => x.Type.ToLower() == group.Type.ToLower() && x.SMS == _settings.CurrentValue.Service.SMS);
        if(tempGroupObj != null)
        {
            foundGroupDefinition = tempGroupObj;
        }
        else
        {
            _logging.Log(Level.Error, string.Format("Failed to get '{0}' Group Settings", group.Type), syncJob.LogFile);
            return null;
        }

        // An empty OU would make the LDAP path point at the server root, so it is rejected first.
        if (string.IsNullOrEmpty(foundGroupDefinition.OU))
        {
            _logging.Log(Level.Error, string.Format("Could Not Retrieve Groups BaseOU From Settings."), syncJob.LogFile);
            return null;
        }
        string? groupDN = string.Empty;

        //Connect to OU Container to Find Group
        DirectoryEntry ouOU;
        try
        {
            // A null entry from GetDirectoryEntry makes RefreshCache throw NullReferenceException,
            // which this catch turns into null.
            ouOU = GetDirectoryEntry(foundGroupDefinition.OU);
            // RefreshCache binds now, so a bad OU or credential error is reported as a connection
            // error.
            ouOU.RefreshCache();
        }
        catch (Exception ex)
        {
            _logging.Log(Level.Error, string.Format("An Error Occurred While Connecting to OU: {0} | Message: {1}", foundGroupDefinition.OU, ex.Message), syncJob.LogFile);
            return null;
        }

        //Search From Base DirectoryEntry for Group Objects
        DirectorySearcher entrySearch;
        SearchResultCollection entrySearchResults;
        try
        {
            // Example: Type "class", Id "10ENG" and name "Art (Y9)" give
            // (&(objectClass=group)(|(info=CLASS;10eng)(name=Art \28Y9\29))). Type and Id are
            // cased the same way as in CreateGroups, so the tag matches a group created there.
            string filterstring = string.Format("(&(objectClass=group)(|(info={0};{1})(name={2})))", EscapeLdapFilterValue(group.Type.ToUpper()), EscapeLdapFilterValue(group.Id.ToLower()), EscapeLdapFilterValue(group.FormattedName));
            
            _logging.Log(Level.Debug, string.Format("Group Search Filter = {0}", filterstring), syncJob.LogFile);
            
            //Setup Search
            using (entrySearch = new DirectorySearcher(ouOU))
            {
                entrySearch.Filter = filterstring;
                // OneLevel looks only at direct children of the OU, so groups in nested OUs are
                // not found.
                entrySearch.SearchScope = SearchScope.OneLevel;
                //Perform search
                entrySearchResults = entrySearch.FindAll();
            }
        }
        catch (Exception ex)
        {
            _logging.Log(Level.Error, string.Format("An Error Occurred While Searching OU for Groups. Message: {0}", ex.Message), syncJob.LogFile);
            return null;
        }
        //Loop Through Group Search Results
        try
        {
            // Several matches are possible, for instance one by tag and another by name; only the
            // count is logged.
            if (entrySearchResults.Count > 0)
            {
                _logging.Log(Level.Debug, string.Format("Group Search Results: {0}", entrySearchResults.Count.ToString()), syncJob.LogFile);
                // Only the first result is used, and search results carry no guaranteed order.
                SearchResult possibleGroup = entrySearchResults[0];
                DirectoryEntry thisADGroup = possibleGroup.GetDirectoryEntry();
                // A result without distinguishedName makes .Value.ToString() throw, which the
                // catch turns into null.
                groupDN = thisADGroup.Properties["distinguishedName"].Value.ToString();
            }
            else
            {
                _logging.Log(Level.Debug, "Group Search Results: No Groups Found", syncJob.LogFile);
            }
        }
        catch (Exception ex)
        {
            _logging.Log(Level.Error, string.Format("An Error Occurred While Enumerating Through OU Group Search Results. Message: {0}", ex.Message), syncJob.LogFile);
            return null;
        }

        // Holds the DN, or an empty string when the search returned no results.
        return groupDN;
    }
    /// <summary>
    /// Brings one AD user in line with generated attribute values, then moves the account to its
    /// target OU. It reads the current values for every configured attribute and formats new ones
    /// from the sync user. A first pass covers the identity attributes; after that come the
    /// account-enabled and password checks. A second pass covers the remaining attributes, with
    /// special handling for folder paths and manager. It then commits, re-resolves the DN, works
    /// out the OU, moves if needed, and sleeps five seconds after a move. Writes honour
    /// Service.AuditMode.
    /// </summary>
    public void UpdateUserProperties(User user, string userDN, SyncJob syncJob)
    {
        //Get User Type Base OU
        UserObject userType = new UserObject();
        // Any other user type leaves an empty UserObject, whose base OU lookup then makes the
        // method return early.
        if (user.UserType == UserType.Staff)
        {
            userType = _settings.CurrentValue.Staff;
        }
        else if (user.UserType == UserType.Student)
        {
            userType = _settings.CurrentValue.Students;
        }

        // The context built from this OU only finds users inside it, so userDN must lie under the
        // Base OU.
        string userTypeBaseOU = _settings.CurrentValue.GetUserOU(userType, "Base");

        if (string.IsNullOrEmpty(userTypeBaseOU))
        {
            _logging.Log(Level.Error, string.Format("Could Not Retrieve Users Base OU From Settings."), syncJob.LogFile);
            return;
        }


        //Generate UserPrincipal
        PrincipalContext principalContext = GetPrincipalContext(userTypeBaseOU);

        //Find the Builtin User Class and Set the Identity Type
        IdentityType identityType = IdentityType.DistinguishedName;

        //Search for the User with UserPrincipal.FindByIdentity() static method and get the Underlying DirectoryEntry out of it.
#pragma warning disable CA1416 // Validate platform compatibility
        UserPrincipal thisADUPrincipal = UserPrincipal.FindByIdentity(principalContext, identityType, userDN);
        // With the principal missing or ProcessAttributes off, control goes to the else branch at
        // the end, which only logs.
        if (thisADUPrincipal != null && userType.ProcessAttributes)
        {
            // Most reads and writes go through this DirectoryEntry. The principal is kept for
            // Enabled, SetPassword, HomeDirectory and HomeDrive, which it exposes as properties.
            DirectoryEntry thisADUser = (DirectoryEntry)thisADUPrincipal.GetUnderlyingObject();
            List<AttributeEntry> currentADAttributes = new List<AttributeEntry>();

            //Obtain Users OU from DirectoryEntry Object
            DirectoryEntry thisADUParent = thisADUser.Parent;
            // The parent's DN is the user's current OU, for example "OU=Year
            // 9,OU=Students,DC=school,DC=local".
            string thisADUOU = thisADUParent.Properties["distinguishedName"].Value.ToString();

            // thisADUsername is the Username property of the bound entry; the path-rename branches
            // below search for this exact text inside the stored paths.
            string thisADUsername = thisADUser.Username;


            // A pseudo-attribute named "OU" holding the current parent DN is added alongside the
            // real attributes.
            AttributeEntry thisAttrib = new AttributeEntry();
            thisAttrib.Attribute = "OU";
            thisAttrib.Value = thisADUOU;
            currentADAttributes.Add(thisAttrib);

            #region USER PROPERTIES CHECK
            //Get Current User Attributes from AD User Object

            if (userType.ADAttributes != null && userType.ADAttributes.Count > 0)
            {
                // Current values are gathered for every configured attribute before anything is
                // written, so comparisons use the values as they stood at the start.
                _logging.Log(Level.Debug, string.Format("  -Getting Users Current AD Attributes."), syncJob.LogFile);
                // The configured list drives both the current-value and the new-value lists, so
                // both use the same attribute names.
                foreach (AttributeEntry attribute in userType.ADAttributes)
                {
                    AttributeEntry attributeNew = new AttributeEntry();
                    attributeNew.Attribute = attribute.Attribute;
                    try
                    {
                        // Names containing "TerminalServices" are ADSI properties read through
                        // InvokeGet, not LDAP attributes in the property cache.
                        if (attribute.Attribute.Contains("TerminalServices"))
                        {
                            attributeNew.Value = thisADUser.InvokeGet(attribute.Attribute)?.ToString();
                        }
                        else
                        {
                            // Absent LDAP attributes become an empty string, so later comparisons
                            // see "" rather than null.
                            if (thisADUser.Properties[attribute.Attribute].Value != null)
                            {
                                attributeNew.Value = thisADUser.Properties[attribute.Attribute].Value?.ToString();
                            }
                            else if (thisADUser.Properties[attribute.Attribute].Value == null)
                            {
                                // The else-if repeats the opposite test, so exactly one branch
                                // assigns a value.
                                attributeNew.Value = string.Empty;
                            }
                        }
                        // When reading throws, the attribute is left out of currentADAttributes,
                        // and later lookups for it return null.
                        currentADAttributes.Add(attributeNew);
                        _logging.Log(Level.Debug, string.Format("   {0} = {1}", attributeNew.Attribute, attributeNew.Value), syncJob.LogFile);
                    }
                    catch (Exception ex)
                    {
                        _logging.Log(Level.Error, string.Format("Failed to get AD attribute '{0}'. Message: {1}", attribute.Attribute, ex.Message), syncJob.LogFile);
                    }
                }
            }
            else
            {
                // Returns before any write and without closing the user's entry or principal.
                _logging.Log(Level.Error, string.Format("  No Attributes were found in Settings. Please Add AD Attributes to Process."), syncJob.LogFile);
                return;
            }
            //Generate User Attributes from Sync Data
            List<AttributeEntry> newADAttributes = new List<AttributeEntry>();

            // New values are derived before any write, so all templates see the same sync user.
            _logging.Log(Level.Debug, string.Format("  -Generating User AD Attributes from Sync Data."), syncJob.LogFile);
            // Each template goes through FormatString with this user; for example, a configured
            // value such as "{username}" resolves from the sync data.
            foreach (var attribute in userType.ADAttributes)
            {
                AttributeEntry formattedAttribute = new AttributeEntry();
                formattedAttribute.Attribute = attribute.Attribute;
                // A blank template yields a null value, which UpdateAttribute treats as an empty
                // configuration and leaves AD alone.
                if (!string.IsNullOrWhiteSpace(attribute.Value))
                {
                    try
                    {
                        _logging.Log(Level.Debug, string.Format("   Formatting String '{0}'", attribute.Value), syncJob.LogFile);
                        formattedAttribute.Value = _utilities.FormatString(user, attribute.Value, syncJob);
                    }
                    catch (Exception ex)
                    {
                        _logging.Log(Level.Error, string.Format("   Failed to Format String '{0}'. Message: {1}", attribute.Value, ex.Message), syncJob.LogFile);
                        // A template that fails to format is left out of newADAttributes, so the
                        // attribute is skipped in both passes.
                        continue;
                    }

                }
                else
                {
                    formattedAttribute.Value = null;
                }
                newADAttributes.Add(formattedAttribute);
                _logging.Log(Level.Debug, string.Format("     {0} = {1}", formattedAttribute.Attribute, formattedAttribute.Value), syncJob.LogFile);
            }

            //Check and Update Attributes
            List<string> attribsToCheck = new List<string>()
            {
                "employeeId",
                "cn",
                "givenName",
                "sn",
                "displayName",
                "userPrincipalName",
                "sAMAccountName"
            };

            // Set when the generated sAMAccountName differs from the current one; the
            // homeDirectory, profilePath and Terminal Services path branches need it to take their
            // rename route.
            bool usernameChanged = false; //Flag for file system processing

            // The order is fixed: employeeId, cn, givenName, sn, displayName, userPrincipalName,
            // then sAMAccountName. Each UpdateAttribute call commits on its own.
            foreach (var attribute in attribsToCheck)
            {
                //Check if ProcessUsernameChanges is enabled. If disabled, then remove the username attributes from check
                if (attribute == "sAMAccountName" || attribute == "userPrincipalName")
                {
                    // Removing both entries from both lists also keeps the second pass from
                    // touching the username attributes.
                    if (!userType.ProcessUsernameChanges)
                    {
                        _logging.Log(Level.Debug, string.Format("  -{0} Check; Skipped - Processing of username changes is disabled.", attribute), syncJob.LogFile);
                        // Lookups here ignore case, so a configured "SAMAccountName" still
                        // matches.
                        AttributeEntry? tempATN = newADAttributes.Find(x => x.Attribute.Equals(attribute, StringComparison.OrdinalIgnoreCase));
                        AttributeEntry? tempATC = currentADAttributes.Find(x => x.Attribute.Equals(attribute, StringComparison.OrdinalIgnoreCase));
                        if (tempATN != null)
                        {
                            newADAttributes.Remove(tempATN);
                        }
                        if (tempATC != null)
                        {
                            currentADAttributes.Remove(tempATC);
                        }
                        // Skips the try below for this attribute only; the loop goes on with the
                        // rest.
                        continue;
                    }
                }

                try
                {
                    _logging.Log(Level.Debug, string.Format("  -{0} Check", attribute), syncJob.LogFile);

                    // Either entry can be null when the attribute is not configured or failed to
                    // read or format; the check further down handles that.
                    AttributeEntry? tempNew = newADAttributes.Find(x => x.Attribute.Equals(attribute, StringComparison.OrdinalIgnoreCase));
                    AttributeEntry? tempCur = currentADAttributes.Find(x => x.Attribute.Equals(attribute, StringComparison.OrdinalIgnoreCase));

                    // A null tempNew makes tempNew.Value throw, which the outer catch logs before
                    // moving on to the next attribute.
                    if (attribute == "sAMAccountName")
                    {
                        //Check if username is longer than 20 chars and truncate it
                        if (tempNew.Value.ToString().Length > 20)
                        {
                            // Truncation changes tempNew in place, so both the comparison and the
                            // write below use the 20-character value.
                            _logging.Log(Level.Debug, string.Format("  -{0}: '{1}'; exceeds 20 character limit and will be truncated.", attribute, tempNew.Value.ToString()), syncJob.LogFile);
                            // Example: "alexandria.montgomery" becomes "alexandria.montgomer".
                            tempNew.Value = tempNew.Value.Substring(0, 20);
                           
                            _logging.Log(Level.Debug, string.Format("  -{0}: truncated to: '{1}'", attribute, tempNew.Value.ToString()), syncJob.LogFile);
                        }
                        //Check if username has changed. This is reference with some later code
                        if (tempCur?.Value != tempNew.Value)
                        {
                            // Set before the write is attempted, so the flag is also true in audit
                            // mode and when the write fails.
                            usernameChanged = true;
                        }
                    }

                    //Update Attribute Value
                    if (tempCur != null && tempNew != null)
                    {
                        // UpdateAttribute catches its own directory errors, so this catch only
                        // sees exceptions raised before those handlers.
                        try
                        {
                            // For cn the value is applied as a rename, which changes the user's
                            // DN; the DN is re-resolved further down for that reason.
                            UpdateAttribute(thisADUser, attribute, tempCur.Value, tempNew.Value, syncJob);
                        }
                        catch (Exception ex)
                        {
                            _logging.Log(Level.Error, string.Format("An Error Occurred While Checking User Attribute '{0}'. Message: {1}", attribute, ex.Message), syncJob.LogFile);
                        }

                        // Handled entries leave both lists, so the second pass sees only the
                        // attributes not in attribsToCheck.
                        newADAttributes.Remove(tempNew);
                        currentADAttributes.Remove(tempCur);
                    }
                    else
                    {
                        // Logged as a configuration gap when either side is missing, including the
                        // case where reading the current value failed.
                        _logging.Log(Level.Warning, string.Format("  -Failed to Check Attribute '{0}'. Configuration Does Not Contain Attribute.", attribute), syncJob.LogFile);
                    }
                }
                catch (Exception ex)
                {
                    _logging.Log(Level.Error, string.Format("An Error Occurred While Processing User Attribute '{0}'. Message: {1}", attribute, ex.Message), syncJob.LogFile);
                    continue;
                }
            }

            //Account Disabled Check
            if (Data.Settings.SMS.KAMAR == _settings.CurrentValue.Service.SMS)
            {
                // This enable/disable check runs only for the SMS member tested above and only
                // when KamarDisableAccount is on.
                if (userType.KamarDisableAccount)
                {
                    _logging.Log(Level.Debug, string.Format("  -Disable Account Check (KAMAR)"), syncJob.LogFile);
                    // The account should be enabled unless the extended field accountdisabled is
                    // exactly "1"; a missing field, "0", or any other text leaves it enabled.
                    bool shouldBeEnabled = true;
                    // The field name is matched case-insensitively; FirstOrDefault keeps the first
                    // such field if there are several.
                    string? adAccountEnabled = user.ExtendedFields.Where(x => x.Field.Equals("accountdisabled", StringComparison.OrdinalIgnoreCase)).FirstOrDefault()?.Value;
                    if (adAccountEnabled != null)
                    {
                        if (adAccountEnabled == "1")
                        {
                            shouldBeEnabled = false;
                        }
                    }
                    // Enabled is a nullable bool, so an unset state also differs from the target
                    // and gets written.
                    if (thisADUPrincipal.Enabled != shouldBeEnabled)
                    {
                        try
                        {
                            _logging.Log(Level.Debug, string.Format("  -Updating User Account: Enabled | '{0}' => '{1}'", thisADUPrincipal.Enabled.ToString(), shouldBeEnabled.ToString()), syncJob.LogFile);
                            // This method takes audit mode from the service settings;
                            // syncJob.AuditMode is not consulted here.
                            if (!_settings.CurrentValue.Service.AuditMode)
                            {
                                // Save is needed because Enabled is a principal property, not a
                                // staged DirectoryEntry change.
                                thisADUPrincipal.Enabled = shouldBeEnabled;
                                thisADUPrincipal.Save();
                            }
                        }
                        catch (Exception ex)
                        {
                            _logging.Log(Level.Error, string.Format("An Error Occurred While Setting userPrincipal.Enabled Property. Message: {0}", ex.Message), syncJob.LogFile);
                        }
                    }
                }
            }

            //Password Check
            if (Data.Settings.SMS.KAMAR == _settings.CurrentValue.Service.SMS)
            {

                // Runs only for the same SMS member, with ProcessPasswordChanges on and a sync
                // password present. The encrypted sync password is kept in the account's info
                // attribute and compared on later runs.
                if (userType.ProcessPasswordChanges && !string.IsNullOrEmpty(user.Password))
                {
                    _logging.Log(Level.Debug, string.Format("  -Account Password Check"), syncJob.LogFile);

                    //Encrypt Password
                    string syncPass = _utilities.EncryptString(user.Password);

                    //Get Stored PW
                    string? adPass = thisADUser.Properties["info"].Value?.ToString();

                    // UpdateAttribute writes the new encrypted value into info and commits it,
                    // unless the values are equal or audit mode is on.
                    try
                    {
                        // The comparison works only if EncryptString gives the same output for the
                        // same password on every run.
                        UpdateAttribute(thisADUser, "info", adPass, syncPass, syncJob);
                    }
                    catch (Exception ex)
                    {
                        _logging.Log(Level.Error, string.Format("An Error Occurred While Checking Users Password. Message: {0}", ex.Message), syncJob.LogFile);
                    }

                    //Compare values
                    bool userAccountPasswordUpdated = false;
                    // An empty stored value, as on the first run, only stores the encrypted text
                    // and does not set the password. Example: stored "" leaves the password alone;
                    // stored "abc" against new "xyz" sets it.
                    if (!string.IsNullOrEmpty(adPass) && adPass != syncPass)
                    {
                        _logging.Log(Level.Info, string.Format("  -Updating User Account Password"), syncJob.LogFile);
                        try
                        {
                            if (!_settings.CurrentValue.Service.AuditMode)
                            {
                                // Flushes any staged changes on the entry before SetPassword,
                                // which goes through the principal.
                                thisADUser.CommitChanges();
                                _logging.Log(Level.Debug, "  -Setting new account password.", syncJob.LogFile);
                                //Change Password
                                thisADUPrincipal.SetPassword(user.Password);
                                userAccountPasswordUpdated = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            _logging.Log(Level.Error, string.Format("An Error Occurred While Updating Users Password. Message: {0}", ex.Message), syncJob.LogFile);
                        }
                    }
                    // A forced reset applies only when the password was not set just above, and
                    // like the rest of this block it is skipped in audit mode.
                    if(!userAccountPasswordUpdated && user.ResetPassword)
                    {
                        _logging.Log(Level.Info, string.Format("  -Updating User Account Password (Forced)"), syncJob.LogFile);
                        try
                        {
                            if (!_settings.CurrentValue.Service.AuditMode)
                            {
                                // The entry is committed first here too, so staged changes are
                                // saved before the password call.
                                thisADUser.CommitChanges();
                                //Change Password
                                thisADUPrincipal.SetPassword(user.Password);
                                userAccountPasswordUpdated = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            _logging.Log(Level.Error, string.Format("An Error Occurred While Updating Users Password (Forced). Message: {0}", ex.Message), syncJob.LogFile);
                        }
                    }
                }
            }

            // Covers only the configured attributes not handled in the first pass, such as paths,
            // manager, mail or description.
            foreach (var attribute in newADAttributes)
            {
                _logging.Log(Level.Debug, string.Format("  -{0} Check", attribute.Attribute), syncJob.LogFile);
                // The default Equals is ordinal and case-sensitive; both lists take their names
                // from the same configuration entries, so the names agree.
                AttributeEntry? tempCur = currentADAttributes.Find(x => x.Attribute.Equals(attribute.Attribute));

                // Together with usernameChanged, this selects the rename route in the path
                // branches below; otherwise each branch does a plain compare and write.
                bool pathHasUsername = !string.IsNullOrEmpty(attribute.Value) && attribute.Value.Contains("{username}");

                //GET ADMIN USER AND PW FOR IMPERSONATION 
                string adminUsr = _utilities.DecryptString(_settings.CurrentValue.ActiveDirectory.Username);
                // Decrypted again for each attribute; the pair feeds LogonUser in the rename
                // routes.
                string adminPW = _utilities.DecryptString(_settings.CurrentValue.ActiveDirectory.Password);

                // homeDirectory is written through the principal's HomeDirectory and saved; a
                // blank generated value falls to the final else and goes through UpdateAttribute
                // instead.
                if (attribute.Attribute == "homeDirectory" && !string.IsNullOrEmpty(attribute.Value))
                {
                    _logging.Log(Level.Debug, string.Format("Checking homeDirectory..."), syncJob.LogFile);
                    try
                    {
                        // A null tempCur makes the next line throw, which this branch's outer
                        // catch logs.
                        if (usernameChanged && pathHasUsername)
                        {
                            _logging.Log(Level.Debug, string.Format("Username was changed and homeDirectory contains {username} field."), syncJob.LogFile);
                            // Nothing happens when the stored path already equals the generated
                            // one, ignoring case.
                            if (!tempCur.Value.Equals(attribute.Value, StringComparison.OrdinalIgnoreCase))
                            {
                                _logging.Log(Level.Info, string.Format("  -Updating User Attribute: {0} | '{1}' => '{2}'", attribute.Attribute, tempCur.Value, attribute.Value), syncJob.LogFile);
                                //Get path to username
                                string pathToUsername = tempCur.Value;
                                // newPath is assigned only inside the branch below, which is the
                                // only place it is read.
                                string newPath;
                                int idxOfU = pathToUsername.IndexOf(thisADUsername, StringComparison.OrdinalIgnoreCase);
                                // A match at index 0 is treated like no match, so a path that
                                // starts with the name is not renamed.
                                if (idxOfU > 0)
                                {
                                    // idxOfU now points just past the match (17 in the example).
                                    idxOfU += thisADUsername.Length;
                                    pathToUsername = pathToUsername.Remove(idxOfU, (pathToUsername.Length - idxOfU));
                                    newPath = pathToUsername.Remove((pathToUsername.Length - thisADUsername.Length)) + user.Username.ToLower();

                                    // Rename Physical Folder
                                    bool impSucc = LogonUser(adminUsr, _settings.CurrentValue.ActiveDirectory.DomainName, adminPW, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, out SafeAccessTokenHandle safeAccessTokenHandle);
                                    using SafeAccessTokenHandle logonToken = safeAccessTokenHandle; // released when this block ends
                                    // A failed logon is only logged; execution still reaches
                                    // RunImpersonated with the returned handle, and any exception
                                    // from there lands in the branch's outer catch.
                                    if (!impSucc)
                                    {
                                        // Read right after the false return, since another Win32
                                        // call could overwrite the last error.
                                        int intError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                                        _logging.Log(Level.Error, string.Format("An Error Occurred While Impersonating Admin Account. Win32 Error Code: {0}", intError.ToString()), syncJob.LogFile);
                                    }
                                    // The existence checks and the move run under the admin token,
                                    // so the share permissions of the process identity do not
                                    // apply.
                                    WindowsIdentity.RunImpersonated(safeAccessTokenHandle, () => {
                                        // When both folders exist, nothing is moved and the
                                        // warnings list both paths.
                                        if (System.IO.Directory.Exists(pathToUsername) && System.IO.Directory.Exists(newPath))
                                        {
                                            _logging.Log(Level.Warning, "Cannot rename users home directory path (to username) as the resulting new path already exists.", syncJob.LogFile);
                                            _logging.Log(Level.Warning, string.Format("Current Path: {0}", pathToUsername), syncJob.LogFile);
                                            _logging.Log(Level.Warning, string.Format("New Path:     {0}", newPath), syncJob.LogFile);
                                            // Returns from the lambda only; the AD update after it
                                            // still runs.
                                            return;
                                        }

                                        //Now complete the move
                                        if (System.IO.Directory.Exists(pathToUsername) && !System.IO.Directory.Exists(newPath))
                                        {
                                            _logging.Log(Level.Info, string.Format("  -Renaming Current Path: {0}", pathToUsername), syncJob.LogFile);
                                            _logging.Log(Level.Info, string.Format("                New Path: {0}", newPath), syncJob.LogFile);

                                            try
                                            {
                                                // In audit mode the rename is logged but not done,
                                                // so the success check after it reports only a
                                                // folder that already existed.
                                                if (!_settings.CurrentValue.Service.AuditMode)
                                                {
                                                    System.IO.Directory.Move(pathToUsername, newPath);
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                _logging.Log(Level.Error, string.Format("An Error Occurred While Renaming Path. Message: {0}", ex.Message), syncJob.LogFile);
                                            }
                                            // Success is judged by the new folder existing, not by
                                            // the move's return.
                                            if (System.IO.Directory.Exists(newPath))
                                            {
                                                _logging.Log(Level.Info, "  -Home Directory path (to username) renamed successfully.", syncJob.LogFile);
                                            }
                                        }
                                    });
                                    // End Impersonate User Drive Check

                                    string userHomePathValue = pathToUsername.Replace(thisADUsername, user.Username.ToLower());
                                    // Replace is ordinal and case-sensitive, while IndexOf ignored
                                    // case. A name matched only by ignoring case leaves the path
                                    // unchanged and triggers this warning, but the AD value is
                                    // still updated.
                                    if (string.IsNullOrWhiteSpace(tempCur.Value) || !userHomePathValue.Equals(attribute.Value, StringComparison.OrdinalIgnoreCase))
                                    {
                                        _logging.Log(Level.Warning, string.Format("The changed Home Directory path containing the username does not match the Home Directory Setting. The AD User property will be updated, but the physical path may now be invalid."), syncJob.LogFile);
                                    }

                                    //Update AD User Username Change
                                    _logging.Log(Level.Info, string.Format("  -Updating User property: homeDirectory |  {0}  =>  {1}", tempCur.Value, attribute.Value), syncJob.LogFile);
                                    // The attribute is written after the folder step, whether or
                                    // not the folder move took place.
                                    try
                                    {
                                        if (!_settings.CurrentValue.Service.AuditMode)
                                        {
                                            // HomeDirectory and Save write through the principal,
                                            // separately from the commits on thisADUser.
                                            thisADUPrincipal.HomeDirectory = attribute.Value;
                                            thisADUPrincipal.Save();
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        _logging.Log(Level.Error, string.Format("An Error Occurred While Updating User Attribute. Message: {0}", ex.Message), syncJob.LogFile);
                                    }
                                }
                                else
                                {
                                    // No rename and no AD update happen in this branch; only the
                                    // two warnings are logged.
                                    _logging.Log(Level.Warning, string.Format("Could not resolve username ({0}) in Home Directory path in order to rename for updated username.", thisADUsername), syncJob.LogFile);
                                    _logging.Log(Level.Warning, string.Format("Home Directory path in AD:  {0}", pathToUsername), syncJob.LogFile);
                                }
                            }
                        }
                        else
                        {
                            //Check Value/Update
                            if (!tempCur.Value.Equals(attribute.Value, StringComparison.OrdinalIgnoreCase))
                            {
                                // Without a username change, a different path is written straight
                                // away and no folder is touched.
                                _logging.Log(Level.Info, string.Format("  -Updating User property: homeDirectory |  {0}  =>  {1}", tempCur.Value, attribute.Value), syncJob.LogFile);
                                try
                                {
                                    if (!_settings.CurrentValue.Service.AuditMode)
                                    {
                                        // A null tempCur.Value makes the Equals call above throw,
                                        // and the catch below on the branch logs it.
                                        thisADUPrincipal.HomeDirectory = attribute.Value;
                                        thisADUPrincipal.Save();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    _logging.Log(Level.Error, string.Format("An Error Occurred While Setting Property. Message: {0}", ex.Message), syncJob.LogFile);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logging.Log(Level.Error, string.Format("An Error Occurred While Checking homeDirectory. Message: {0}", ex.Message), syncJob.LogFile);
                    }
                }

                else if (attribute.Attribute == "homeDrive" && !string.IsNullOrEmpty(attribute.Value))
                {


                    // Drive letters need no folder work; an empty current value also counts as a
                    // change.
                    try
                    {
                        // Comparison ignores case, so "h:" and "H:" count as equal.
                        if (string.IsNullOrEmpty(tempCur.Value) || !tempCur.Value.Equals(attribute.Value, StringComparison.OrdinalIgnoreCase))
                        {
                            _logging.Log(Level.Info, string.Format("  -Updating User property: homeDrive |  {0}  =>  {1}", tempCur.Value, attribute.Value), syncJob.LogFile);
                            try
                            {
                                if (!_settings.CurrentValue.Service.AuditMode)
                                {
                                    // Written through the principal's HomeDrive and saved at once.
                                    thisADUPrincipal.HomeDrive = attribute.Value;
                                    thisADUPrincipal.Save();
                                }
                            }
                            catch (Exception ex)
                            {
                                _logging.Log(Level.Error, string.Format("An Error Occurred While Setting Property. Message: {0}", ex.Message), syncJob.LogFile);
                            }

                        }
                    }
                    catch (Exception ex)
                    {
                        _logging.Log(Level.Error, string.Format("An Error Occurred While Checking homeDrive. Message: {0}", ex.Message), syncJob.LogFile);
                    }
                }

                else if (attribute.Attribute == "profilePath" && !string.IsNullOrEmpty(attribute.Value))
                {
                    // Same rename route as homeDirectory, with two extra steps: the versioned
                    // profile folders are renamed too, and the value is written on the
                    // DirectoryEntry.
                    try
                    {
                        // Needs both a changed sAMAccountName and a generated path containing the
                        // literal text {username}.
                        if (usernameChanged && pathHasUsername)
                        {
                            _logging.Log(Level.Debug, string.Format("Username was changed and profilePath contains {username} field."), syncJob.LogFile);
                            if (!tempCur.Value.Equals(attribute.Value, StringComparison.OrdinalIgnoreCase))
                            {
                                _logging.Log(Level.Info, string.Format("  -Updating User Attribute: {0} | '{1}' => '{2}'", attribute.Attribute, tempCur.Value, attribute.Value), syncJob.LogFile);
                                //Get Current Profile Path
                                string pathToUsername = tempCur.Value;
                                string newPath;
                                int idxOfU = pathToUsername.IndexOf(thisADUsername, StringComparison.OrdinalIgnoreCase);
                                // As in the homeDirectory branch, a match at index 0 is treated as
                                // not found.
                                if (idxOfU > 0)
                                {
                                    idxOfU += thisADUsername.Length;
                                    pathToUsername = pathToUsername.Remove(idxOfU, (pathToUsername.Length - idxOfU));
                                    newPath = pathToUsername.Remove((pathToUsername.Length - thisADUsername.Length)) + user.Username.ToLower();

                                    // A fresh token is taken for this attribute; the using line
                                    // below releases it when the block ends.
                                    bool impSucc = LogonUser(adminUsr, _settings.CurrentValue.ActiveDirectory.DomainName, adminPW, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, out SafeAccessTokenHandle safeAccessTokenHandle);
                                    using SafeAccessTokenHandle logonToken = safeAccessTokenHandle; // released when this block ends
                                    // A failed logon is logged only; the impersonated calls below
                                    // still run and their exceptions go to the outer catch.
                                    if (!impSucc)
                                    {
                                        int intError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                                        _logging.Log(Level.Error, string.Format("An Error Occurred While Impersonating Admin Account. Win32 Error Code: {0}", intError.ToString()), syncJob.LogFile);
                                    }
                                    // Same guard as for homeDirectory: the rename is refused when
                                    // the target folder already exists.
                                    WindowsIdentity.RunImpersonated(safeAccessTokenHandle, () =>
                                    {
                                        if (System.IO.Directory.Exists(pathToUsername) && System.IO.Directory.Exists(newPath))
                                        {
                                            _logging.Log(Level.Warning, "Cannot rename users Profile Path (to username) as the resulting new path already exists.", syncJob.LogFile);
                                            _logging.Log(Level.Warning, string.Format("Current Path: {0}", pathToUsername), syncJob.LogFile);
                                            _logging.Log(Level.Warning, string.Format("New Path:     {0}", newPath), syncJob.LogFile);
                                            return;
                                        }

                                        // In audit mode the rename is logged but no folder is
                                        // moved.
                                        if (System.IO.Directory.Exists(pathToUsername) && !System.IO.Directory.Exists(newPath))
                                        {
                                            _logging.Log(Level.Info, string.Format("  -Renaming Current Path: {0}", pathToUsername), syncJob.LogFile);
                                            _logging.Log(Level.Info, string.Format("                New Path: {0}", newPath), syncJob.LogFile);
                                            try
                                            {
                                                if (!_settings.CurrentValue.Service.AuditMode)
                                                {
                                                    System.IO.Directory.Move(pathToUsername, newPath);
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                _logging.Log(Level.Error, string.Format("An Error Occurred While Renaming Path. Message: {0}", ex.Message), syncJob.LogFile);
                                            }
                                            if (System.IO.Directory.Exists(newPath))
                                            {
                                                _logging.Log(Level.Info, "  -Profile Path (to username) renamed successfully.", syncJob.LogFile);
                                            }
                                        }
                                    });

                                    //Add rename for .V2, .V3, .V4, .V5, .V6.V7, and .V8 profile paths
                                    if (tempCur.Value.EndsWith(thisADUsername, StringComparison.OrdinalIgnoreCase))
                                    {
                                        // Runs only when the stored path ends with thisADUsername,
                                        // so folders named name.V2 to name.V8 sit beside the main
                                        // one.
                                        WindowsIdentity.RunImpersonated(safeAccessTokenHandle, () => {

                                            // Each suffix is tried on its own; a conflict on one
                                            // logs a warning and moves on to the next, unlike the
                                            // main folder, where a conflict ends the lambda.
                                            List<string> suffixes = new List<string>() { ".V2", ".V3", ".V4", ".V5", ".V6", ".V7", ".V8" };
                                            foreach (string suffix in suffixes)
                                            {
                                                if (System.IO.Directory.Exists(pathToUsername + suffix) && System.IO.Directory.Exists(newPath + suffix))
                                                {
                                                    _logging.Log(Level.Warning, "Cannot rename users Profile Path (to username) as the resulting new path already exists.", syncJob.LogFile);
                                                    _logging.Log(Level.Warning, string.Format("Current Path: {0}", pathToUsername + suffix), syncJob.LogFile);
                                                    _logging.Log(Level.Warning, string.Format("New Path:     {0}", newPath + suffix), syncJob.LogFile);
                                                }
                                                else if (System.IO.Directory.Exists(pathToUsername + suffix) && !System.IO.Directory.Exists(newPath + suffix))
                                                {
                                                    _logging.Log(Level.Info, string.Format("  -Renaming Current Path: {0}", (pathToUsername + suffix)), syncJob.LogFile);
                                                    _logging.Log(Level.Info, string.Format("                New Path: {0}", (newPath + suffix)), syncJob.LogFile);
                                                    try
                                                    {
                                                        if (!_settings.CurrentValue.Service.AuditMode)
                                                        {
                                                            // Moves run only outside audit mode; a failed move
                                                            // is logged and the loop continues.
                                                            System.IO.Directory.Move(pathToUsername + suffix, newPath + suffix);
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        _logging.Log(Level.Error, string.Format("An Error Occurred While Renaming Path. Message: {0}", ex.Message), syncJob.LogFile);
                                                    }
                                                    if (System.IO.Directory.Exists(newPath + suffix))
                                                    {
                                                        _logging.Log(Level.Info, string.Format("  -Profile Path '{0}' renamed successfully.", suffix), syncJob.LogFile);
                                                    }
                                                }
                                            }
                                        });
                                    }
                                    //Check if properties setting was updated accordingly
                                    string userProfilePathValue = pathToUsername.Replace(thisADUsername, user.Username.ToLower());
                                    // This comparison uses the current culture, ignoring case,
                                    // while the branch entry used an ordinal comparison.
                                    if (string.IsNullOrWhiteSpace(tempCur.Value) || !userProfilePathValue.Equals(attribute.Value, StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        _logging.Log(Level.Warning, string.Format("The changed Profile Path containing the username does not match the Profile Path Setting. The AD User property will be updated, but the physical path may now be invalid."), syncJob.LogFile);
                                    }

                                    _logging.Log(Level.Info, string.Format("  -Updating User property: profilePath |  {0}  =>  {1}", tempCur.Value, attribute.Value), syncJob.LogFile);
                                    try
                                    {
                                        if (!_settings.CurrentValue.Service.AuditMode)
                                        {
                                            // profilePath is set on the DirectoryEntry and
                                            // committed at once, not through the principal.
                                            thisADUser.Properties["profilePath"].Value = attribute.Value;
                                            thisADUser.CommitChanges();
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        _logging.Log(Level.Error, string.Format("An Error Occurred While Updating User Attribute. Message: {0}", ex.Message), syncJob.LogFile);
                                    }
                                }
                                else
                                {
                                    _logging.Log(Level.Warning, string.Format("Could not resolve username ({0}) in profilePath in order to rename for updated username.", thisADUsername), syncJob.LogFile);
                                    _logging.Log(Level.Warning, string.Format("profilePath in AD:  {0}", pathToUsername), syncJob.LogFile);
                                }
                            }
                        }
                        else
                        {
                            // A null current value throws inside this Equals call and is logged by
                            // the outer catch.
                            if (!tempCur.Value.Equals(attribute.Value, StringComparison.OrdinalIgnoreCase))
                            {
                                _logging.Log(Level.Info, string.Format("  -Updating User property: profilePath |  {0}  =>  {1}", tempCur.Value, attribute.Value), syncJob.LogFile);
                                try
                                {
                                    if (!_settings.CurrentValue.Service.AuditMode)
                                    {
                                        // Committed at once, so a later failure in this method
                                        // does not undo it.
                                        thisADUser.Properties["profilePath"].Value = attribute.Value;
                                        thisADUser.CommitChanges();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    _logging.Log(Level.Error, string.Format("An Error Occurred While Setting Property. Message: {0}", ex.Message), syncJob.LogFile);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logging.Log(Level.Error, string.Format("An Error Occurred While Checking profilePath. Message: {0}", ex.Message), syncJob.LogFile);
                    }
                }

                else if (attribute.Attribute == "TerminalServicesHomeDirectory" && !string.IsNullOrEmpty(attribute.Value))
                {
                    // Same rename route as profilePath, minus the versioned folders; the value is
                    // read and written through ADSI's InvokeGet and InvokeSet.
                    try
                    {
                        // Needs both a changed username and the literal {username} text in the
                        // generated value.
                        if (usernameChanged && pathHasUsername)
                        {
                            _logging.Log(Level.Debug, string.Format("Username was changed and TerminalServicesHomeDirectory contains {username} field."), syncJob.LogFile);
                            if (!tempCur.Value.Equals(attribute.Value, StringComparison.OrdinalIgnoreCase))
                            {
                                _logging.Log(Level.Info, string.Format("  -Updating User Attribute: {0} | '{1}' => '{2}'", attribute.Attribute, tempCur.Value, attribute.Value), syncJob.LogFile);
                                //Get path to username
                                string pathToUsername = tempCur.Value;
                                string newPath;
                                // The match and the cut work as in the homeDirectory example.
                                int idxOfU = pathToUsername.IndexOf(thisADUsername, StringComparison.OrdinalIgnoreCase);
                                if (idxOfU > 0)
                                {
                                    idxOfU += thisADUsername.Length;
                                    pathToUsername = pathToUsername.Remove(idxOfU, (pathToUsername.Length - idxOfU));
                                    newPath = pathToUsername.Remove((pathToUsername.Length - thisADUsername.Length)) + user.Username.ToLower();

                                    // Rename Physical Folder
                                    bool impSucc = LogonUser(adminUsr, _settings.CurrentValue.ActiveDirectory.DomainName, adminPW, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, out SafeAccessTokenHandle safeAccessTokenHandle);
                                    using SafeAccessTokenHandle logonToken = safeAccessTokenHandle; // released when this block ends
                                    // A failed logon is logged and execution continues, as in the
                                    // other path branches.
                                    if (!impSucc)
                                    {
                                        int intError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                                        _logging.Log(Level.Error, string.Format("An Error Occurred While Impersonating Admin Account. Win32 Error Code: {0}", intError.ToString()), syncJob.LogFile);
                                    }
                                    // A folder conflict ends only the lambda; the AD update below
                                    // still runs.
                                    WindowsIdentity.RunImpersonated(safeAccessTokenHandle, () => {
                                        if (System.IO.Directory.Exists(pathToUsername) && System.IO.Directory.Exists(newPath))
                                        {
                                            _logging.Log(Level.Warning, "Cannot rename users TerminalServicesHomeDirectory path (to username) as the resulting new path already exists.", syncJob.LogFile);
                                            _logging.Log(Level.Warning, string.Format("Current Path: {0}", pathToUsername), syncJob.LogFile);
                                            _logging.Log(Level.Warning, string.Format("New Path:     {0}", newPath), syncJob.LogFile);
                                            return;
                                        }

                                        //Now complete the move
                                        if (System.IO.Directory.Exists(pathToUsername) && !System.IO.Directory.Exists(newPath))
                                        {
                                            _logging.Log(Level.Info, string.Format("  -Renaming Current Path: {0}", pathToUsername), syncJob.LogFile);
                                            _logging.Log(Level.Info, string.Format("                New Path: {0}", newPath), syncJob.LogFile);

                                            try
                                            {
                                                if (!_settings.CurrentValue.Service.AuditMode)
                                                {
                                                    System.IO.Directory.Move(pathToUsername, newPath);
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                _logging.Log(Level.Error, string.Format("An Error Occurred While Renaming Path. Message: {0}", ex.Message), syncJob.LogFile);
                                            }
                                            if (System.IO.Directory.Exists(newPath))
                                            {
                                                _logging.Log(Level.Info, "  -TerminalServicesHomeDirectory path (to username) renamed successfully.", syncJob.LogFile);
                                            }
                                        }
                                    });
                                    // End Impersonate User Drive Check

                                    string userHomePathValue = pathToUsername.Replace(thisADUsername, user.Username.ToLower());
                                    // This comparison uses the current culture, ignoring case,
                                    // unlike the homeDirectory branch.
                                    if (string.IsNullOrWhiteSpace(tempCur.Value) || !userHomePathValue.Equals(attribute.Value, StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        _logging.Log(Level.Warning, string.Format("The changed TerminalServicesHomeDirectory path containing the username does not match the TerminalServicesHomeDirectory Setting. The AD User property will be updated, but the physical path may now be invalid."), syncJob.LogFile);
                                    }

                                    //Update AD User Username Change
                                    _logging.Log(Level.Info, string.Format("  -Updating User property: TerminalServicesHomeDirectory |  {0}  =>  {1}", tempCur.Value, attribute.Value), syncJob.LogFile);
                                    try
                                    {
                                        if (!_settings.CurrentValue.Service.AuditMode)
                                        {
                                            // InvokeSet goes through the ADSI interface, because
                                            // Terminal Services settings are not plain LDAP
                                            // attributes; CommitChanges then saves them.
                                            thisADUser.InvokeSet("TerminalServicesHomeDirectory", attribute.Value);
                                            thisADUser.CommitChanges();
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        _logging.Log(Level.Error, string.Format("An Error Occurred While Updating User Attribute. Message: {0}", ex.Message), syncJob.LogFile);
                                    }
                                }
                                else
                                {
                                    _logging.Log(Level.Warning, string.Format("Could not resolve username ({0}) in TerminalServicesHomeDirectory path in order to rename for updated username.", thisADUsername), syncJob.LogFile);
                                    _logging.Log(Level.Warning, string.Format("TerminalServicesHomeDirectory path in AD:  {0}", pathToUsername), syncJob.LogFile);
                                }
                            }
                        }
                        else
                        {
                            //Check Value/Update
                            if (!tempCur.Value.Equals(attribute.Value, StringComparison.OrdinalIgnoreCase))
                            {
                                _logging.Log(Level.Info, string.Format("  -Updating User property: TerminalServicesHomeDirectory |  {0}  =>  {1}", tempCur.Value, attribute.Value), syncJob.LogFile);
                                try
                                {
                                    if (!_settings.CurrentValue.Service.AuditMode)
                                    {
                                        // Without a username change, the value is written as-is,
                                        // with no folder work.
                                        thisADUser.InvokeSet("TerminalServicesHomeDirectory", attribute.Value);
                                        thisADUser.CommitChanges();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    _logging.Log(Level.Error, string.Format("An Error Occurred While Setting Property. Message: {0}", ex.Message), syncJob.LogFile);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logging.Log(Level.Error, string.Format("An Error Occurred While Checking TerminalServicesHomeDirectory. Message: {0}", ex.Message), syncJob.LogFile);
                    }
                }

                else if (attribute.Attribute == "TerminalServicesHomeDrive" && !string.IsNullOrEmpty(attribute.Value))
                {
                    // No folder work; only the letter is compared and written through InvokeSet.
                    try
                    {
                        // An empty current value always counts as a change; otherwise the
                        // comparison ignores case under the current culture.
                        if (string.IsNullOrEmpty(tempCur.Value) || !tempCur.Value.Equals(attribute.Value, StringComparison.CurrentCultureIgnoreCase))
                        {
                            _logging.Log(Level.Info, string.Format("  -Updating User property: TerminalServicesHomeDrive |  {0}  =>  {1}", tempCur.Value, attribute.Value), syncJob.LogFile);
                            try
                            {
                                if (!_settings.CurrentValue.Service.AuditMode)
                                {
                                    // Committed straight after InvokeSet, like the other Terminal
                                    // Services writes.
                                    thisADUser.InvokeSet("TerminalServicesHomeDrive", attribute.Value);
                                    thisADUser.CommitChanges();
                                }
                            }
                            catch (Exception ex)
                            {
                                _logging.Log(Level.Error, string.Format("An Error Occurred While Setting Property. Message: {0}", ex.Message), syncJob.LogFile);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logging.Log(Level.Error, string.Format("An Error Occurred While Checking TS Home Drive. Message: {0}", ex.Message), syncJob.LogFile);
                    }
                }

                else if (attribute.Attribute == "TerminalServicesProfilePath" && !string.IsNullOrEmpty(attribute.Value))
                {
                    // Same route as profilePath, including the .V2 to .V8 folders, with ADSI
                    // writes.
                    try
                    {
                        // Needs both a changed username and the literal {username} text in the
                        // generated value.
                        if (usernameChanged && pathHasUsername)
                        {
                            _logging.Log(Level.Debug, string.Format("Username was changed and TerminalServicesProfilePath contains {username} field."), syncJob.LogFile);
                            if (!tempCur.Value.Equals(attribute.Value, StringComparison.OrdinalIgnoreCase))
                            {
                                _logging.Log(Level.Info, string.Format("  -Updating User Attribute: {0} | '{1}' => '{2}'", attribute.Attribute, tempCur.Value, attribute.Value), syncJob.LogFile);
                                //Get Current Profile Path
                                string pathToUsername = tempCur.Value;
                                string newPath;
                                // The match and the cut work as in the profilePath example.
                                int idxOfU = pathToUsername.IndexOf(thisADUsername, StringComparison.OrdinalIgnoreCase);
                                if (idxOfU > 0)
                                {
                                    idxOfU += thisADUsername.Length;
                                    pathToUsername = pathToUsername.Remove(idxOfU, (pathToUsername.Length - idxOfU));
                                    newPath = pathToUsername.Remove((pathToUsername.Length - thisADUsername.Length)) + user.Username.ToLower();

                                    // A fresh token is taken for this attribute and released by
                                    // the using line below.
                                    bool impSucc = LogonUser(adminUsr, _settings.CurrentValue.ActiveDirectory.DomainName, adminPW, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, out SafeAccessTokenHandle safeAccessTokenHandle);
                                    using SafeAccessTokenHandle logonToken = safeAccessTokenHandle; // released when this block ends
                                    if (!impSucc)
                                    {
                                        int intError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                                        _logging.Log(Level.Error, string.Format("An Error Occurred While Impersonating Admin Account. Win32 Error Code: {0}", intError.ToString()), syncJob.LogFile);
                                    }
                                    // The existence checks and the move run under the admin token.
                                    WindowsIdentity.RunImpersonated(safeAccessTokenHandle, () =>
                                    {
                                        if (System.IO.Directory.Exists(pathToUsername) && System.IO.Directory.Exists(newPath))
                                        {
                                            _logging.Log(Level.Warning, "Cannot rename users TS Profile Path (to username) as the resulting new path already exists.", syncJob.LogFile);
                                            _logging.Log(Level.Warning, string.Format("Current Path: {0}", pathToUsername), syncJob.LogFile);
                                            _logging.Log(Level.Warning, string.Format("New Path:     {0}", newPath), syncJob.LogFile);
                                            return;
                                        }

                                        if (System.IO.Directory.Exists(pathToUsername) && !System.IO.Directory.Exists(newPath))
                                        {
                                            _logging.Log(Level.Info, string.Format("  -Renaming Current Path: {0}", pathToUsername), syncJob.LogFile);
                                            _logging.Log(Level.Info, string.Format("                New Path: {0}", newPath), syncJob.LogFile);
                                            try
                                            {
                                                if (!_settings.CurrentValue.Service.AuditMode)
                                                {
                                                    System.IO.Directory.Move(pathToUsername, newPath);
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                _logging.Log(Level.Error, string.Format("An Error Occurred While Renaming Path. Message: {0}", ex.Message), syncJob.LogFile);
                                            }
                                            if (System.IO.Directory.Exists(newPath))
                                            {
                                                _logging.Log(Level.Info, "  -TS Profile Path (to username) renamed successfully.", syncJob.LogFile);
                                            }
                                        }
                                    });

                                    //Add rename for .V2, .V3, .V4, .V5, .V6.V7, and .V8 profile paths
                                    if (tempCur.Value.EndsWith(thisADUsername, StringComparison.OrdinalIgnoreCase))
                                    {
                                        // Runs only when the stored path ends with thisADUsername,
                                        // as for profilePath.
                                        WindowsIdentity.RunImpersonated(safeAccessTokenHandle, () => {

                                            // The suffixes match those in the profilePath branch.
                                            List<string> suffixes = new List<string>() { ".V2", ".V3", ".V4", ".V5", ".V6", ".V7", ".V8" };
                                            foreach (string suffix in suffixes)
                                            {
                                                // A conflict on one suffix is logged, and the loop
                                                // carries on with the next.
                                                if (System.IO.Directory.Exists(pathToUsername + suffix) && System.IO.Directory.Exists(newPath + suffix))
                                                {
                                                    _logging.Log(Level.Warning, "Cannot rename users TS Profile Path (to username) as the resulting new path already exists.", syncJob.LogFile);
                                                    _logging.Log(Level.Warning, string.Format("Current Path: {0}", pathToUsername + suffix), syncJob.LogFile);
                                                    _logging.Log(Level.Warning, string.Format("New Path:     {0}", newPath + suffix), syncJob.LogFile);
                                                }
                                                else if (System.IO.Directory.Exists(pathToUsername + suffix) && !System.IO.Directory.Exists(newPath + suffix))
                                                {
                                                    _logging.Log(Level.Info, string.Format("  -Renaming Current Path: {0}", (pathToUsername + suffix)), syncJob.LogFile);
                                                    _logging.Log(Level.Info, string.Format("                New Path: {0}", (newPath + suffix)), syncJob.LogFile);
                                                    try
                                                    {
                                                        if (!_settings.CurrentValue.Service.AuditMode)
                                                        {
                                                            System.IO.Directory.Move(pathToUsername + suffix, newPath + suffix);
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        _logging.Log(Level.Error, string.Format("An Error Occurred While Renaming Path. Message: {0}", ex.Message), syncJob.LogFile);
                                                    }
                                                    if (System.IO.Directory.Exists(newPath + suffix))
                                                    {
                                                        _logging.Log(Level.Info, string.Format("  -TS Profile Path '{0}' renamed successfully.", suffix), syncJob.LogFile);
                                                    }
                                                }
                                            }
                                        });
                                    }
                                    //Check if properties setting was updated accordingly
                                    string userProfilePathValue = pathToUsername.Replace(thisADUsername, user.Username.ToLower());
                                    // A mismatch is only a warning; the AD value below is written
                                    // either way.
                                    if (string.IsNullOrWhiteSpace(tempCur.Value) || !userProfilePathValue.Equals(attribute.Value, StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        _logging.Log(Level.Warning, string.Format("The changed TS Profile Path containing the username does not match the TS Profile Path Setting. The AD User property will be updated, but the physical path may now be invalid."), syncJob.LogFile);
                                    }

                                    _logging.Log(Level.Info, string.Format("  -Updating User property: TerminalServicesProfilePath |  {0}  =>  {1}", tempCur.Value, attribute.Value), syncJob.LogFile);
                                    try
                                    {
                                        if (!_settings.CurrentValue.Service.AuditMode)
                                        {
                                            // Written through ADSI and committed at once.
                                            thisADUser.InvokeSet("TerminalServicesProfilePath", attribute.Value);
                                            thisADUser.CommitChanges();
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        _logging.Log(Level.Error, string.Format("An Error Occurred While Updating User Attribute. Message: {0}", ex.Message), syncJob.LogFile);
                                    }
                                }
                                else
                                {
                                    _logging.Log(Level.Warning, string.Format("Could not resolve username ({0}) in TerminalServicesProfilePath in order to rename for updated username.", thisADUsername), syncJob.LogFile);
                                    _logging.Log(Level.Warning, string.Format("TerminalServicesProfilePath in AD:  {0}", pathToUsername), syncJob.LogFile);
                                }
                            }
                        }
                        else if (!tempCur.Value.Equals(attribute.Value, StringComparison.OrdinalIgnoreCase))
                        {
                            // The path differs but the rename route does not apply, so only the AD
                            // value changes.
                            _logging.Log(Level.Info, string.Format("  -Updating User property: TerminalServicesProfilePath |  {0}  =>  {1}", tempCur.Value, attribute.Value), syncJob.LogFile);
                            try
                            {
                                if (!_settings.CurrentValue.Service.AuditMode)
                                {
                                    // Committed at once, with no folder work.
                                    thisADUser.InvokeSet("TerminalServicesProfilePath", attribute.Value);
                                    thisADUser.CommitChanges();
                                }
                            }
                            catch (Exception ex)
                            {
                                _logging.Log(Level.Error, string.Format("An Error Occurred While Setting Property. Message: {0}", ex.Message), syncJob.LogFile);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logging.Log(Level.Error, string.Format("An Error Occurred While Checking TerminalServicesProfilePath. Message: {0}", ex.Message), syncJob.LogFile);
                    }
                }

                else if (user.UserType == UserType.Staff && attribute.Attribute == "manager")
                {
                    // Only staff take this route; a student with manager configured falls to the
                    // generic else and gets the raw generated value.
                    _logging.Log(Level.Debug, string.Format("Set AD Account 'manager' attribute."), syncJob.LogFile);
                    // The generated value is treated as the manager's identifier, not as a DN.
                    if(!string.IsNullOrEmpty(attribute.Value))
                    {
                        //Get UserDN of new manager
                        string? newManager;
                        // The identifier fills both Username and StaffCode, so GetUserDN tries
                        // sAMAccountName first, then employeeID, and then sAMAccountName again.
                        // Example: "ABC" is looked up as sAMAccountName=ABC, then employeeID=ABC.
                        User tempUserModel = new User
                        {
                            UserType = UserType.Staff,
                            Username = attribute.Value,
                            StaffCode = attribute.Value
                        };
                        // This lookup runs in the Staff Base OU, so the manager must be a staff
                        // account found there.
                        newManager = GetUserDN(tempUserModel, syncJob);
                        // An unresolved manager leaves the attribute unchanged; it is not cleared.
                        if(!string.IsNullOrEmpty(newManager))
                        {
                            try
                            {
                                // The resolved DN is compared with the stored DN as ordinal
                                // strings, so a DN differing only in case is rewritten. A null
                                // tempCur throws here and the catch logs it.
                                UpdateAttribute(thisADUser, attribute.Attribute, tempCur.Value, newManager, syncJob);
                            }
                            catch (Exception ex)
                            {
                                _logging.Log(Level.Error, string.Format("An Error Occurred While Checking User Attribute '{0}'. Message: {1}", attribute.Attribute, ex.Message), syncJob.LogFile);
                            }
                        }
                    }
                    else if(!string.IsNullOrEmpty(tempCur.Value))
                    {
                        // An empty generated value clears a manager that is set, through
                        // UpdateAttribute's "<clear>" token.
                        try
                        {
                            // "<clear>" makes UpdateAttribute clear the attribute instead of
                            // writing the literal text.
                            UpdateAttribute(thisADUser, attribute.Attribute, tempCur.Value, "<clear>", syncJob);
                        }
                        catch (Exception ex)
                        {
                            _logging.Log(Level.Error, string.Format("An Error Occurred While Clearing User Attribute '{0}'. Message: {1}", attribute.Attribute, ex.Message), syncJob.LogFile);
                        }
                    }
                }

                else
                {
                    // Any other attribute is compared and written through UpdateAttribute.
                    try
                    {
                        // A null tempCur, from a failed read, makes tempCur.Value throw; the catch
                        // logs it and the loop continues.
                        UpdateAttribute(thisADUser, attribute.Attribute, tempCur.Value, attribute.Value, syncJob);
                    }
                    catch (Exception ex)
                    {
                        _logging.Log(Level.Error, string.Format("An Error Occurred While Checking User Attribute '{0}'. Message: {1}", attribute.Attribute, ex.Message), syncJob.LogFile);
                    }
                }
            }
            #endregion

            //Commit Changes to AD Object
            try
            {
                // Flushes anything still staged on the entry; most writes above have already
                // committed.
                _logging.Log(Level.Debug, string.Format("Committing Changes to DirectoryEntry object"), syncJob.LogFile);
                if (!_settings.CurrentValue.Service.AuditMode)
                {
                    thisADUser.CommitChanges();
                }
                // Closed here, yet the same object is used again further down when the DN cannot
                // be re-resolved.
                thisADUser.Close();
                if (!_settings.CurrentValue.Service.AuditMode)
                {
                    // Saves principal-level changes, such as Enabled from the enable check, that
                    // were not saved along the way.
                    thisADUPrincipal.Save();
                }

            }
            catch (Exception ex)
            {
                _logging.Log(Level.Error, string.Format("An Error Occurred While Committing Changes to the User object. Message: {0}", ex.Message), syncJob.LogFile);
            }
            
            
            // The cn rename changes the DN and a sAMAccountName change alters one lookup key, so
            // the DN is found again from the sync user.
            _logging.Log(Level.Debug, string.Format("Re-establishing User DN"), syncJob.LogFile);
            // The lookup uses the new sAMAccountName through the username stage, or the IDs, which
            // do not change.
            userDN = GetUserDN(user, syncJob);
            _logging.Log(Level.Debug, string.Format("Re-aquire User AD Object"), syncJob.LogFile);
            // With no DN, the method logs and continues with the old principal and entry and an
            // empty userDN.
            if(string.IsNullOrEmpty(userDN))
            {
                _logging.Log(Level.Error, "Failed to get user DN after updating user properties.", syncJob.LogFile);
            }
            else
            {
                //Set AD User to new Object after committing changes
                try
                {
                    // The context is still the one rooted at the user type's Base OU.
                    thisADUPrincipal = UserPrincipal.FindByIdentity(principalContext, identityType, userDN);
                    // The move below acts on this freshly bound entry, so it sees the post-rename
                    // DN.
                    thisADUser = (DirectoryEntry)thisADUPrincipal.GetUnderlyingObject();
                }
                catch (Exception ex)
                {
                    _logging.Log(Level.Error, string.Format("An Error Occurred While obtaining user AD object after updating user properties."), syncJob.LogFile);
                    _logging.Log(Level.Error, string.Format("Exception Message: {0}", ex.Message), syncJob.LogFile);
                    return;
                }
            }
           

            //Remove User from Old OU and Move User Account to New OU

            #region OU CHECK

            _logging.Log(Level.Debug, string.Format("OU Check point 1"), syncJob.LogFile);
            // yearOUType is only set for students.
            string yearOUType = string.Empty;
            string newOU = string.Empty;
            string feedPAOU = string.Empty;
            // userMoved drives the five-second pause at the end; it stays false in audit mode and
            // when no move is needed.
            bool userMoved = false;
            try
            {
                // GetUserOU returns an empty string on failure, and an empty current OU never
                // equals newOU.
                feedPAOU = GetUserOU(userDN, syncJob);

                // Students go to the OU configured for "Year N"; for example YearLevel 9 gives
                // "Year 9".
                if (user.UserType == UserType.Student)
                {
                    yearOUType = "Year " + user.YearLevel.ToString();
                    // When no OU matches that label, newOU stays empty and the else branch logs an
                    // error without moving the account.
                    newOU = _settings.CurrentValue.Students.GetOU(yearOUType);

                }
                else if (user.UserType == UserType.Staff)
                {
                    // By default staff stay in their current OU, so a staff account is only moved
                    // when a classification match names another OU.
                    newOU = feedPAOU;

                    // With only one staff OU configured there is nothing to choose, and the
                    // account stays where it is.
                    if (_settings.CurrentValue.Staff.OUs.Count > 1)
                    {
                        string searchType = string.Empty;
                        // Only the first case sets searchType; for the other two SMS members it
                        // stays empty and staff remain in their current OU.
                        switch (_settings.CurrentValue.Service.SMS)
                        {
                            case Data.Settings.SMS.KAMAR:
                                // The classification extended field is matched to an OU entry's
                                // Type; FirstOrDefault takes the first such field.
                                searchType = user.ExtendedFields.Where(x => x.Field.Equals("classification", StringComparison.OrdinalIgnoreCase)).FirstOrDefault()?.Value;
                                break;
                            case Data.Settings.SMS.HELIX:
                                break;
                            case Data.Settings.SMS.WONDE:
                                break;
                        }
                        _logging.Log(Level.Debug, string.Format("Staff OU Search Type: {0}", searchType), syncJob.LogFile);
                        // A missing classification keeps the current OU.
                        if(!string.IsNullOrEmpty(searchType))
                        {
                            // The first OU whose Type equals the classification, ignoring case,
                            // wins.
                            foreach(OUEntry ou in _settings.CurrentValue.Staff.OUs)
                            {
                                if(ou.Type.Equals(searchType, StringComparison.OrdinalIgnoreCase))
                                {
                                    newOU = ou.DN.ToString();
                                    break;
                                }
                            }
                        }
                    }
                    
                }

                _logging.Log(Level.Debug, string.Format("OU Check point 2"), syncJob.LogFile);
                _logging.Log(Level.Debug, string.Format("OU newOU = {0}", newOU), syncJob.LogFile);
                // Stays empty for students with no matching year OU, or for staff when the current
                // OU could not be read.
                if (!string.IsNullOrEmpty(newOU))
                {
                    try
                    {
                        // GetDirectoryEntry does not bind, so a bad OU path only fails at MoveTo.
                        using (DirectoryEntry newOUEntry = GetDirectoryEntry(newOU))
                        {

                            //Check if we are moving user from Leavers and enable their account
                            string Leavers = userType.GetOU("leaver");
                            // Moving out of the Leaver OU re-enables the account and clears its
                            // comment, undoing what ProcessLeaverAccount and SetExpiryDate left
                            // there.
                            bool enableMovedUser = false;
                            // The leaver test is an ordinal, case-sensitive string comparison,
                            // while the move test below ignores case.
                            if(feedPAOU == Leavers && newOU != Leavers)
                            {
                                enableMovedUser = true;
                            }

                            //Move User Object
                            _logging.Log(Level.Debug, string.Format("OU Check point 3 - Moving object to different OU"), syncJob.LogFile);
                            // When the computed OU already equals the current one, no move happens
                            // and userMoved stays false.
                            if (!feedPAOU.Equals(newOU, StringComparison.CurrentCultureIgnoreCase))
                            {
                                // Reached only when the current and target OUs differ, ignoring
                                // case.
                                _logging.Log(Level.Info, string.Format("  -Moving User Account to correct OU: {0}  =>  {1}", feedPAOU, newOU), syncJob.LogFile);
                                try
                                {
                                    if (!_settings.CurrentValue.Service.AuditMode)
                                    {
                                        // The re-enable and the comment clear run only when
                                        // leaving the Leaver OU, and not in audit mode.
                                        if (enableMovedUser)
                                        {
                                            // Enabled is stored on the principal and reaches AD at
                                            // the Save further down, not at this CommitChanges.
                                            thisADUPrincipal.Enabled = true;
                                            thisADUser.Properties["comment"].Clear();
                                            thisADUser.CommitChanges();
                                        }
                                        //Move User Account
                                        thisADUser.MoveTo(newOUEntry);
                                        // The commit after MoveTo saves the entry in its new
                                        // location.
                                        thisADUser.CommitChanges();
                                        // Set only after the move succeeds outside audit mode.
                                        userMoved = true;
                                    }
                                }
                                catch (UnauthorizedAccessException)
                                {
                                    _logging.Log(Level.Error, string.Format("Access Denied moving user account."), syncJob.LogFile);
                                    userMoved = false;
                                }
                                catch (Exception ex)
                                {
                                    _logging.Log(Level.Error, string.Format("An Error Occurred While Moving User Object. Message: {0}", ex.Message), syncJob.LogFile);
                                    userMoved = false;
                                }
                            }

                        }
                    }
                    catch (Exception ex)
                    {
                        _logging.Log(Level.Error, string.Format("An Error Occurred While Connecting to OU. Message: {0}", ex.Message), syncJob.LogFile);
                        userMoved = false;
                    }
                }
                else
                {
                    // Without a target OU, no move happens and the account stays where it is.
                    _logging.Log(Level.Error, string.Format("Correct OU for user could not be determined, please check settings."), syncJob.LogFile);
                }
            }
            catch (Exception ex)
            {
                _logging.Log(Level.Error, string.Format("An Error Occurred While Processing OU. Message: {0}", ex.Message), syncJob.LogFile);
            }
            #endregion

            //Commit Changes to Move User to New OU
            _logging.Log(Level.Debug, string.Format("Updating user AD Object."), syncJob.LogFile);
            // Final commit and save, including the Enabled flag set during a move out of the
            // Leaver OU.
            if (!_settings.CurrentValue.Service.AuditMode)
            {
                try
                {
                    // Runs even when no change is pending; a failure is logged only.
                    thisADUser.CommitChanges();
                    // Save writes principal properties; nothing here re-reads the object after the
                    // move.
                    thisADUPrincipal.Save();
                }
                catch (Exception ex)
                {
                    _logging.Log(Level.Error, string.Format("An Error Occurred While Saving User Object. Message: {0}", ex.Message), syncJob.LogFile);
                }
            }
            
            //Dispose of User DirectoryEntry
            _logging.Log(Level.Debug, string.Format("Dispose of user AD Object."), syncJob.LogFile);
            // Releases the entry and the principal; the PrincipalContext created above is not
            // disposed of here.
            try
            {
                thisADUser.Close();
                thisADUser.Dispose();
                thisADUPrincipal.Dispose();
            }
            catch (Exception ex)
            {
                _logging.Log(Level.Error, string.Format("An Error Occurred While Closing Connection to User Object. Message: {0}", ex.Message), syncJob.LogFile);
            }

            //Sleep after moving user
            if (userMoved)
            {
                // Blocks the calling thread for five seconds after a move, so the caller's next
                // directory call comes no sooner than that.
                Thread.Sleep(5000);
            }

        }
        else
        {
            // Reached when the principal was not found or attribute processing is off; both cases
            // only log and return.
            if (thisADUPrincipal == null)
            {
                _logging.Log(Level.Error, string.Format("Find User by DN Returned a Null Object."), syncJob.LogFile);
                return;
            }
            else if (!userType.ProcessAttributes)
            {
                _logging.Log(Level.Debug, string.Format("  -Processing of User Attributes is Disabled"), syncJob.LogFile);
                return;
            }
        }
#pragma warning restore CA1416 // Validate platform compatibility
    }

    /// <summary>
    /// Compares one attribute and writes the sync value when it differs. A null or empty SyncValue
    /// is logged as a configuration gap and ignored. "&lt;blank&gt;" is a no-op, and
    /// "&lt;clear&gt;" clears only a value that is set. cn is applied through Rename; any other
    /// attribute is set directly. Each write is committed on its own, and exceptions are caught and
    /// logged here, so callers seldom see them.
    /// </summary>
    public void UpdateAttribute(DirectoryEntry ADUserobj, string Attribute, string ADValue, string SyncValue, SyncJob syncJob)
    {
        // Both values are logged at debug level before any decision, including when the call ends
        // up as a no-op.
        _logging.Log(Level.Debug, string.Format("Call to UpdateAttribute() - Attribute: {0} | ADValue: {1} | SyncValue: {2}", Attribute, ADValue, SyncValue), syncJob.LogFile);
        // An empty generated value never clears anything; clearing needs the explicit "<clear>"
        // token.
        if (!string.IsNullOrEmpty(SyncValue))
        {
            
            // Example: ADValue "" with "<clear>" returns; ADValue "x" with "<clear>" clears;
            // "<blank>" returns in every case.
            if ((string.IsNullOrEmpty(ADValue) && SyncValue == "<clear>") || SyncValue == "<blank>")
            {
                return;
            }
            // Ordinal, case-sensitive comparison: "Smith" against "SMITH" counts as a change and
            // is rewritten.
            if (ADValue != SyncValue)
            {
                _logging.Log(Level.Info, string.Format("  -Updating User Attribute: {0} | '{1}' => '{2}'", Attribute, ADValue, SyncValue), syncJob.LogFile);
                try
                {
                    // Audit runs log the intended change and write nothing.
                    if (!_settings.CurrentValue.Service.AuditMode)
                    {
                        // Only "<clear>" can reach this point, since "<blank>" returned earlier.
                        if (SyncValue == "<clear>" || SyncValue == "<blank>")
                        {
                            // Clear removes every value of the attribute, including all values of
                            // a multi-valued one.
                            ADUserobj.Properties[Attribute].Clear();

                        }
                        else
                        {
                            // cn is the user's relative name, so it cannot be set as an ordinary
                            // property and is changed through Rename, which also changes the DN.
                            if (Attribute == "cn")
                            {
                                //Renaming Users Common Name
                                try
                                {
                                    // A clash with an existing name in the same container throws
                                    // DirectoryServicesCOMException, which the handler below
                                    // catches.
                                    ADUserobj.Rename("CN=" + SyncValue);
                                }
                                catch (DirectoryServicesCOMException ex)
                                {
                                    // The two literals are the unsigned and the signed form of one
                                    // 32-bit value (4294967296 − 2147019886 = 2147947410); this
                                    // case is logged as a warning instead of an error.
                                    if (ex.ErrorCode == 2147947410 || ex.ErrorCode == -2147019886) //Cannot rename cn as another User with the same container name cn already exists.
                                    {
                                        _logging.Log(Level.Warning, string.Format("  -A User With The Same Container Name (cn) already exists. Cannot Rename Users 'cn' Attribute.", ex.ErrorCode.ToString(), ex.Message), syncJob.LogFile);
                                    }
                                    else
                                    {
                                        _logging.Log(Level.Error, string.Format("DirectoryServicesCOMException: {0}  | Message: {1}", ex.ErrorCode.ToString(), ex.Message), syncJob.LogFile);
                                    }
                                }
                            }
                            else
                            {
                                //Assign Value to AD Attribute
                                ADUserobj.Properties[Attribute].Value = SyncValue;
                            }
                        }
                        // Each call commits on its own, so earlier attributes stay saved when a
                        // later one fails.
                        ADUserobj.CommitChanges();
                    }
                }
                catch (DirectoryServicesCOMException ex)
                {
                    _logging.Log(Level.Error, string.Format("DirectoryServicesCOMException: {0}  | Message: {1}", ex.ErrorCode.ToString(), ex.Message), syncJob.LogFile);
                }
                catch (Exception ex)
                {
                    _logging.Log(Level.Error, string.Format("An Error Occurred While Updating User Attribute. Message: {0}", ex.Message), syncJob.LogFile);
                }
            }

        }
        else
        {
            // A null or empty generated value lands here; a blank template in the configuration
            // produces exactly that.
            _logging.Log(Level.Debug, string.Format("  -The Configuration for Attribute '{0}' Returned an Empty String. Please Check Configuration.", Attribute), syncJob.LogFile);
        }
    }

    /// <summary>
    /// Returns the DN of the container holding the user, or an empty string on any failure.
    /// Example: "CN=User1,OU=Year 9,OU=Students,DC=school,DC=local" gives "OU=Year
    /// 9,OU=Students,DC=school,DC=local".
    /// </summary>
    public string GetUserOU(string userDN, SyncJob syncJob)
    {
        try
        {
            // Uses the domain-wide context, so the user can be anywhere in the domain; a null
            // context ends in the catch.
            PrincipalContext principalContext = GetPrincipalContext();
            IdentityType identityType = IdentityType.DistinguishedName;
            // A user that is not found makes the next line throw NullReferenceException, which the
            // catch turns into an empty string.
            UserPrincipal thisADUPrincipal = UserPrincipal.FindByIdentity(principalContext, identityType, userDN);
            DirectoryEntry thisADUser = thisADUPrincipal.GetUnderlyingObject() as DirectoryEntry;
            // Parent is the container one level up from the user's entry.
            DirectoryEntry thisADUParent = thisADUser.Parent;
            // The catch also covers a parent without distinguishedName.
            return thisADUParent.Properties["distinguishedName"].Value.ToString();
        }
        catch (Exception ex)
        {
            // Failures are logged under the job, and the empty return is what UpdateUserProperties
            // and ProcessLeaverAccount compare against.
            _logging.Log(Level.Error, string.Format("Failed to get Users OU: {0}", ex.Message), syncJob.LogFile);
            return string.Empty;
        }
    }

    /// <summary>
    /// Returns the sAMAccountName of every object with objectClass=user under baseOU. Computer
    /// objects also carry that class and are included. Returns null when the entry cannot be built
    /// or bound. With filterIgnore set, objects whose comment is "ignore" (trimmed, any case) are
    /// skipped. A directory COM error during enumeration ends the loop, is logged, and returns what
    /// was collected so far.
    /// </summary>
    public List<string> GetUsersfromOU(string baseOU, System.DirectoryServices.SearchScope scope, SyncJob syncJob, bool filterIgnore = false)
    {
        // Populate the Results List
        List<string> AdUsernameResultList = new List<string>();

        //Retrieve DirectoryEntry object for LDAP search
        DirectoryEntry ouOU;
        // GetDirectoryEntry returns null only when credentials are missing or construction failed;
        // it logs that case itself.
        ouOU = GetDirectoryEntry(baseOU);
        // A null entry returns null, the same result as a bind failure below, so callers cannot
        // tell the two apart.
        if(ouOU == null)
        {
            return null;
        }
        try
        {
            // Binds now, so a bad OU path fails here and is reported with the OU name.
            ouOU.RefreshCache();
        }
        catch (Exception ex)
        {
            _logging.Log(Level.Error, string.Format("Failed to bind to OU {0}: {1}", baseOU, ex.Message), syncJob.LogFile);
            // A bind failure returns null, while a search failure below returns the empty list.
            return null;
        }

        //Search From Base DirectoryEntry for User Objects
        DirectorySearcher entrySearch;
        SearchResultCollection entrySearchResults;
        try
        {

            //Setup Search
            entrySearch = new DirectorySearcher(ouOU);
            // Restricts what the search returns, although the loop reads through a DirectoryEntry
            // bound per result.
            entrySearch.PropertiesToLoad.Add("sAMAccountName");
            entrySearch.PropertiesToLoad.Add("comment");
            // objectClass=user matches every account object, so the list can hold sAMAccountNames
            // of computer accounts too.
            entrySearch.Filter = "(objectClass=user)";
            entrySearch.SearchScope = scope;
            //Perform search
            entrySearchResults = entrySearch.FindAll();
        }
        catch (Exception ex)
        {
            _logging.Log(Level.Error, string.Format("Failed to search AD: {0}", ex.Message), syncJob.LogFile);
            // A search failure returns an empty list rather than null.
            return AdUsernameResultList;
        }

        //Loop Through Search Results
        try
        {
            // Count runs the search, so server errors here are caught by the handlers below.
            if (entrySearchResults.Count > 0)
            {
                int i = 0;
                foreach (SearchResult possibleUser in entrySearchResults)
                {
                    // Each result is bound to its own entry, costing one directory read per
                    // object.
                    DirectoryEntry adUser = possibleUser.GetDirectoryEntry();

                    // Without filterIgnore, every result is added whatever its comment says.
                    if (filterIgnore)
                    {
                        // An account without a comment is kept.
                        if (adUser.Properties["comment"].Value != null)
                        {
                            // Example: " IGNORE " becomes "ignore" and the account is skipped;
                            // "ignore me" is kept.
                            var comment = adUser.Properties["comment"].Value.ToString().Trim().ToLower();
                            if (comment != "ignore")
                            {
                                // An object without sAMAccountName makes .Value.ToString() throw;
                                // the handlers below end the loop and return the names gathered so
                                // far.
                                AdUsernameResultList.Add(adUser.Properties["sAMAccountName"].Value.ToString());
                            }
                        }
                        else
                        {
                            AdUsernameResultList.Add(adUser.Properties["sAMAccountName"].Value.ToString());
                        }
                    }
                    else
                    {
                        AdUsernameResultList.Add(adUser.Properties["sAMAccountName"].Value.ToString());
                    }


                    i = i + 1;
                }
            }
            else
            {
                _logging.Log(Level.Debug, string.Format("No users were found in OU: {0}", baseOU), syncJob.LogFile);
            }


        }
        catch (DirectoryServicesCOMException ex)
        {
            // After this handler, control reaches the final return with the partial list.
            _logging.Log(Level.Error, string.Format("Enumerating through user objects failed: {0}", ex.Message), syncJob.LogFile);
        }
        catch (Exception ex)
        {
            _logging.Log(Level.Error, string.Format("Enumerating through user objects failed: {0}", ex.Message), syncJob.LogFile);
            // Any other exception also returns the partial list.
            return AdUsernameResultList;
        }

        return AdUsernameResultList;
    }

    /// <summary>
    /// Collects account names that the caller treats as exceptions for a user type. Entries
    /// starting with "OU=" expand to the sAMAccountNames of objects directly inside that OU; any
    /// other entry is taken as a name. A user type that is neither student nor staff yields an
    /// empty list.
    /// </summary>
    public List<string> GetUserExceptions(UserType? userType, SyncJob syncJob)
    {
        //Get Users UserObject
        List<UserObject.AccountException> accntExcep = new List<UserObject.AccountException>();
        // userType is nullable; null or any other value leaves accntExcep empty.
        if (userType == UserType.Student)
        {
            accntExcep = _settings.CurrentValue.Students.AccountExceptions;
        }
        else if (userType == UserType.Staff)
        {
            accntExcep = _settings.CurrentValue.Staff.AccountExceptions;
        }

        //Generate Exception List
        List<string> exceptionList = new List<string>();
        // Duplicates from several sources are removed at the end with the default comparer, which
        // is case-sensitive, so "Admin1" and "admin1" both remain.
        foreach(UserObject.AccountException ex in accntExcep)
        {
            // The "OU=" prefix is tested ignoring case; an OU entry uses OneLevel, so nested OUs
            // are not included.
            if(ex.Exception.StartsWith("OU=", StringComparison.OrdinalIgnoreCase))
            {
                // ignore-comment filtering is not requested, so accounts marked "ignore" are still
                // exceptions.
                List<string> OUExceptions = GetUsersfromOU(ex.Exception, System.DirectoryServices.SearchScope.OneLevel, syncJob);
                if(OUExceptions != null)
                {
                    exceptionList.AddRange(OUExceptions);
                }
            }
            else
            {
                // Plain entries are taken as sAMAccountNames and are not checked against AD.
                exceptionList.Add(ex.Exception);
            }
        }
        //Make sure list returns unique user account values.
        return exceptionList.Distinct().ToList();
    }

    /// <summary>
    /// Returns the DNs of groups whose name matches searchValue; query-by-example accepts *
    /// wildcards, for example "Year*". It returns null on any exception. The context is built
    /// without explicit credentials, so the search runs as the process identity, not the configured
    /// admin.
    /// </summary>
    public List<string> GetGroupsSearch(string searchValue)
    {
        try
        {
            // Only the domain name is given, with no container and no credentials.
            PrincipalContext principalContext = new PrincipalContext(ContextType.Domain, _settings.CurrentValue.ActiveDirectory.DomainName);
            // Name on a query-by-example principal becomes the name filter of the search.
            GroupPrincipal groupPrincipal = new GroupPrincipal(principalContext)
            {
                Name = searchValue,
            };
            PrincipalSearcher searcher = new PrincipalSearcher(groupPrincipal);
            // OfType drops any non-group principals, and the query runs when ToList enumerates it.
            List<string> results = searcher.FindAll()
                                           .OfType<GroupPrincipal>()
                                           .Select(principal => principal.DistinguishedName)
                                           .ToList();
            return results;
        }
        catch (Exception ex)
        {

            _logging.Log(Level.Error, string.Format("An Error Occurred while searching for groups with name '{0}'. Message: {1}", searchValue, ex.Message));
            // The null return is passed on to GetUserGroupsFromSettings, which handles it in one
            // branch only.
            return null;
        }
    }

    /// <summary>
    /// Adds userDn to the group's member attribute and commits at once. UpdateUserGroups calls it
    /// only for groups the user is not already in, and only outside audit mode.
    /// </summary>
    public void AddUserToGroup(string userDn, string groupDn, SyncJob syncJob)
    {
        try
        {
            // A null entry, from missing credentials, takes the warning branch below.
            DirectoryEntry dirEntry = GetDirectoryEntry(groupDn);
            if (dirEntry != null)
            {
                // The DN is added to the member values staged on the group entry.
                dirEntry.Properties["member"].Add(userDn);
                // The first server contact for this entry, so a wrong group DN or missing rights
                // surface here as DirectoryServicesCOMException.
                dirEntry.CommitChanges();
                dirEntry.Close();
            }
            else
            {
                _logging.Log(Level.Warning, string.Format("   **Unable to add user to group. Failed to obtain Directory Entry."), syncJob.LogFile);
            }
        }
        catch (DirectoryServicesCOMException ex)
        {
            _logging.Log(Level.Error, string.Format("An Error Occurred while Adding User Account To Group (DirectoryServicesCOMException). Message: {0}", ex.Message), syncJob.LogFile);
        }
        catch (Exception ex)
        {
            _logging.Log(Level.Error, string.Format("An Error Occurred while Adding User Account To Group. Message: {0}", ex.Message), syncJob.LogFile);
        }
    }

    /// <summary>
    /// Removes userDn from the group's member attribute and commits. Only
    /// DirectoryServicesCOMException is caught here; any other exception reaches the caller.
    /// </summary>
    public void RemoveUserFromGroup(string userDn, string groupDn, SyncJob syncJob)
    {
        try
        {
            // There is no null check, so a null entry throws NullReferenceException out to the
            // caller.
            DirectoryEntry dirEntry = GetDirectoryEntry(groupDn);
            // Removing a DN that is not a member stages no change for that value.
            dirEntry.Properties["member"].Remove(userDn);
            dirEntry.CommitChanges();
            dirEntry.Close();
        }
        catch (DirectoryServicesCOMException ex)
        {
            _logging.Log(Level.Error, string.Format("An Error Occurred while Removing User Account From Group. Message: {0}", ex.Message), syncJob.LogFile);
        }
    }

    /// <summary>
    /// Reconciles a user's group membership with what the settings and sync data call for. The DN
    /// is resolved with retries, then the target list is built. Leavers get the default and leaver
    /// groups; other users get their sync groups plus the configured default, common, year, boarder
    /// and new-user groups. The current groups are read from AD, and differences are added or
    /// removed by exact DN, sparing configured exception groups. For staff, the method then sets
    /// managedBy on the staff-as-manager groups.
    /// </summary>
    public void UpdateUserGroups(User user, List<Group> syncDataGroups, SyncJob syncJob)
    {

        //Get User Type Base OU
        UserObject userType = new UserObject();
        // userDN starts empty so a user type that finds nothing in any attempt ends in the early
        // return.
        string userDN = string.Empty;
        // ExceptionGroups holds DNs that are never removed, even when they are missing from the
        // target list.
        List<string> preexceptionGroups = new List<string>();
        if (user.UserType == UserType.Staff)
        {
            userType = _settings.CurrentValue.Staff;
            preexceptionGroups = _settings.CurrentValue.Staff.ExceptionGroups;
        }
        else if (user.UserType == UserType.Student)
        {
            userType = _settings.CurrentValue.Students;
            preexceptionGroups = _settings.CurrentValue.Students.ExceptionGroups;
        }

        //Try on getting user DN for 60 seconds
        _logging.Log(Level.Debug, string.Format("Obtaining User DN... (time out at 60 sec)"), syncJob.LogFile);
        // Up to six attempts, with a ten-second sleep after every failure, including the last, so
        // a missing user costs about sixty seconds.
        for (int i = 0; i < 6; i++)
        {
            userDN = GetUserDN(user, syncJob);
            if (!string.IsNullOrEmpty(userDN))
            {
                break;
            }
            // The sleep gives a newly created or moved account time to show up before the next
            // attempt.
            Thread.Sleep(10 * 1000);
        }
        // Logged even when empty, just before the early exit.
        _logging.Log(Level.Debug, string.Format("User DN: {0}", userDN), syncJob.LogFile);

        // An empty string, or a null from GetUserDN's exception paths, stops here.
        if (string.IsNullOrEmpty(userDN))
        {
            _logging.Log(Level.Warning, string.Format("Failed to get userDN. Exiting UpdateUserGroups Function."), syncJob.LogFile);
            return;
        }

        //Get Groups of Sync User Object
        List<Group> adGroups = new List<Group>();

        // Populate Generated User Groups List
        List<string> feedPAGroups = new List<string>();

        //Populate Staff As Manager Groups List
        List<string> staffManagerGroups = new List<string>();

        #region GROUP PROCESSING

        //-Get Default Groups from AD Settings
        ADGroup.GroupType defaultGroupType = default;
        // default(ADGroup.GroupType) is the enum member with value zero; its groups are added for
        // every user, leavers included.
        List<string> defaultGroups = GetUserGroupsFromSettings(defaultGroupType, (UserType)user.UserType, syncJob);
        if (defaultGroups != null)
        {
            if(defaultGroups.Count > 0)
            {
                feedPAGroups.AddRange(defaultGroups);
            }
        }


        // With leaver group removal on, only the default and leaver groups remain in the target
        // list, so all other memberships are removed below unless they are exception groups.
        if (user.IsLeaver && userType.Leavers.RemoveGroups)
        {
            //----Processing Leavers Group List
            if (userType.ADGroups.Leaver)
            {
                //Add Leaver Groups
                _logging.Log(Level.Debug, string.Format("Checking for Leaver groups."), syncJob.LogFile);
                ADGroup.GroupType ADGroupTypeLeaver = ADGroup.GroupType.Leaver;
                // Leaver groups come from the user type's settings; this branch needs both
                // RemoveGroups and ADGroups.Leaver.
                List<string> leaverGroups = GetUserGroupsFromSettings(ADGroupTypeLeaver, (UserType)user.UserType, syncJob);
                if (leaverGroups != null)
                {
                    if (leaverGroups.Count > 0)
                    {
                        feedPAGroups.AddRange(leaverGroups);
                    }
                }
            }

        }
        else
        {

            //Add Users Sync File Groups to the Group List
            //----Generated Group List
            _logging.Log(Level.Debug, string.Format("Getting group objects for users list of groups."), syncJob.LogFile);
            // user.Groups holds sync group IDs, which are mapped to full Group objects below.
            foreach (string group in user.Groups)
            {
                //Fetch Group Property Value from SchoolData List
                Group? tempGroup = syncDataGroups.Where(x => x.Id == group).FirstOrDefault();
                // IDs are matched exactly; an ID missing from syncDataGroups is skipped silently.
                if(tempGroup != null)
                {
                    adGroups.Add(tempGroup);
                }
            }

            //-Add Common User Groups
            if (userType.ADGroups.Common)
            {
                // Common groups apply to every non-leaver of this user type when the flag is on.
                _logging.Log(Level.Debug, string.Format("Checking for Common Groups."), syncJob.LogFile);
                ADGroup.GroupType ADGroupType = ADGroup.GroupType.Common;
                List<string> commonGroups = GetUserGroupsFromSettings(ADGroupType, (UserType)user.UserType, syncJob);
                if (commonGroups != null)
                {
                    if (commonGroups.Count > 0)
                    {
                        feedPAGroups.AddRange(commonGroups);
                    }
                }
            }


            //-Add User Year Level Groups to User Group List
            if (user.YearLevel != null && userType.ADGroups.Year)
            {
                // YearLevel is formatted with no space, so 9 gives the enum name "Year9".
                _logging.Log(Level.Debug, string.Format("Checking for Year groups"), syncJob.LogFile);
                string yearLevelEnum = "Year" + user.YearLevel.ToString();
                // Enum.Parse throws ArgumentException when no member has that name, and nothing in
                // this method catches it.
                ADGroup.GroupType ADGroupType = (ADGroup.GroupType)Enum.Parse(typeof(ADGroup.GroupType), yearLevelEnum);
                List<string> yearGroups = GetUserGroupsFromSettings(ADGroupType, (UserType)user.UserType, syncJob);
                if (yearGroups != null)
                {
                    if (yearGroups.Count > 0)
                    {
                        feedPAGroups.AddRange(yearGroups);
                    }
                }
            }
            //-Add Boarding User Group to User Group List
            if (user.IsBoarder && userType.ADGroups.Boarder)
            {
                // Boarder groups need both the user's boarder flag and the user type's boarder
                // option.
                _logging.Log(Level.Debug, string.Format("User is Boarder, checking for boarder groups."), syncJob.LogFile);
                ADGroup.GroupType ADGroupType = ADGroup.GroupType.Boarder;
                List<string> boarderGroups = GetUserGroupsFromSettings(ADGroupType, (UserType)user.UserType, syncJob);
                if (boarderGroups != null)
                {
                    if (boarderGroups.Count > 0)
                    {
                        feedPAGroups.AddRange(boarderGroups);
                    }
                }
            }
            //-Add New User Groups
            if (user.IsNewUser && userType.ADGroups.NewUser)
            {
                // New-user groups need both the user's new flag and the user type's option.
                _logging.Log(Level.Debug, string.Format("User is New, checking for new user groups."), syncJob.LogFile);

                ADGroup.GroupType ADGroupType = ADGroup.GroupType.NewUser;
                List<string> newUserGroups = GetUserGroupsFromSettings(ADGroupType, (UserType)user.UserType, syncJob);
                if (newUserGroups != null)
                {
                    if (newUserGroups.Count > 0)
                    {
                        feedPAGroups.AddRange(newUserGroups);
                    }
                }
            }


            // this is a simple aggregation of the SMS groups 
            _logging.Log(Level.Debug, string.Format("Checking SMS Groups to process for user."), syncJob.LogFile);
            _logging.Log(Level.Debug, string.Format(" User Type:  {0}", user.UserType.ToString()), syncJob.LogFile);
            // Group types for other SMS values are filtered out by the Where in the loop.
            if (_settings.CurrentValue.Groups.Count() > 0)
            {
                // Only group types configured for the current SMS are considered.
                foreach (var groupType in _settings.CurrentValue.Groups.Where(x => x.SMS == _settings.CurrentValue.Service.SMS))
                {
                    _logging.Log(Level.Debug, string.Format(" Group Type: [{0}] {1}", groupType.Type, groupType.FriendlyName), syncJob.LogFile);
                    // A type with Process off is skipped entirely, so its groups are neither added
                    // nor protected from removal.
                    if (groupType.Process)
                    {
                        _logging.Log(Level.Debug, string.Format("  Process Staff:     {0}", groupType.ProcessStaff.ToString()), syncJob.LogFile);
                        _logging.Log(Level.Debug, string.Format("   Staff as Manager: {0}", groupType.StaffAsManager.ToString()), syncJob.LogFile);
                        _logging.Log(Level.Debug, string.Format("  Process Students:  {0}", groupType.ProcessStudents.ToString()), syncJob.LogFile);
                        // A student is skipped when ProcessStudents is off; a staff member when
                        // ProcessStaff is off. Any other user type matches neither test and is
                        // always skipped.
                        if (!(user.UserType == UserType.Staff && groupType.ProcessStaff) && !(user.UserType == UserType.Student && groupType.ProcessStudents))
                        {
                            //Skip group if user is staff, and process staff is false. skip if user is student and process students is false.
                            continue;
                        }

                        //Filter groups by type
                        List<Group> groupsByType = adGroups.Where(x => x.Type.ToLower() == groupType.Type.ToLower()).ToList();
                        // The Type comparison ignores case, in line with the definition lookups
                        // elsewhere.
                        if(groupsByType != null && groupsByType.Count > 0)
                        {
                            _logging.Log(Level.Debug, string.Format("  User SMS Groups by this Type:  {0}", groupsByType.Count), syncJob.LogFile);
                            foreach (var adGroup in groupsByType)
                            {
                                //Check for Synced Group in AD
                                string? adCheckGroup = GetGroupDN(adGroup, syncJob);
                                // Each group is resolved with its own GetGroupDN search; groups
                                // that do not exist in AD are left out.
                                if (!string.IsNullOrEmpty(adCheckGroup))
                                {
                                    _logging.Log(Level.Debug, string.Format("   -Group dn:  {0}", adCheckGroup), syncJob.LogFile);

                                    // StaffAsManager groups are not added to the membership
                                    // target, so a staff user who is a member of one has that
                                    // membership removed below.
                                    if (user.UserType == UserType.Staff && groupType.StaffAsManager)
                                    {
                                        staffManagerGroups.Add(adCheckGroup);
                                        _logging.Log(Level.Debug, string.Format("    -Adding to Staff As Manager group list"), syncJob.LogFile);
                                    }
                                    else
                                    {
                                        // Sync-data groups are added by their real DN, so the
                                        // comparison with AD membership works on DNs throughout.
                                        feedPAGroups.Add(adCheckGroup);
                                        _logging.Log(Level.Debug, string.Format("    -Adding to Users group list"), syncJob.LogFile);
                                    }
                                }
                            }
                            
                        }

                    }
                }

            }
            else
            {
                _logging.Log(Level.Debug, string.Format("No SMS Groups Configured."), syncJob.LogFile);
            }
        }
        #endregion

        // Set AD Groups Account object common params
        _logging.Log(Level.Debug, string.Format("Getting userPrincipal Object."), syncJob.LogFile);
        // Domain-wide context, so the user and their groups can be anywhere in the domain.
        PrincipalContext principalContext = GetPrincipalContext();

        // The DN lookup below uses the value resolved at the top of the method.
        IdentityType identityType = IdentityType.DistinguishedName;

        // A null context skips all changes and ends with a warning.
        if (principalContext != null)
        {
            //Get AD User
            UserPrincipal thisADUPrincipal = UserPrincipal.FindByIdentity(principalContext, identityType, userDN);

            // Populate AD Groups Account current Group membership
            List<string> acctGroupsCur = new List<string>();

            // Populate current AD Group Account groups
            if (thisADUPrincipal != null)
            {
                try
                {
                    _logging.Log(Level.Debug, string.Format("Getting AD Users Groups."), syncJob.LogFile);
                    // GetGroups lists the groups the account belongs to, as seen through this
                    // context.
                    PrincipalSearchResult<Principal> groups = thisADUPrincipal.GetGroups(principalContext);
                    // Only the DNs are kept, so membership is compared as plain strings.
                    acctGroupsCur = groups.Select(x => x.DistinguishedName).ToList();
                    _logging.Log(Level.Debug, string.Format("AD Groups Returned: {0}", acctGroupsCur.Count()), syncJob.LogFile);
                }
                catch (DirectoryServicesCOMException ex)
                {
                    _logging.Log(Level.Error, string.Format("An Error Occurred While Generating List of AD Groups for User. Message: {0}", ex.Message), syncJob.LogFile);
                    return;
                }
                catch (Exception ex)
                {
                    _logging.Log(Level.Error, string.Format("An Error Occurred While Generating List of AD Groups for User. Message: {0}", ex.Message), syncJob.LogFile);
                    return;
                }
            }
            else
            {
                // No group changes are made when the user cannot be bound by DN.
                _logging.Log(Level.Error, string.Format("Failed to obtain userPrincipal object. Cannot continue processing Groups."), syncJob.LogFile);
                return;
            }

            // Create array populations for current and new group data
            List<string> addGroups = new List<string>();
            List<string> delGroups = new List<string>();

            // Compare User Group Arrays
            _logging.Log(Level.Debug, string.Format("Generating Groups To Add and Remove."), syncJob.LogFile);
            // The current and target lists are logged in full at debug level before the diff is
            // made.
            if (acctGroupsCur.Count > 0)
            {
                foreach (var item in acctGroupsCur)
                {
                    _logging.Log(Level.Debug, string.Format("  -AD Group: {0}", item), syncJob.LogFile);
                }
            }
            if (feedPAGroups.Count > 0)
            {
                foreach (var item in feedPAGroups)
                {
                    _logging.Log(Level.Debug, string.Format("  -User Group: {0}", item), syncJob.LogFile);
                }
            }

            // Except compares ordinal and case-sensitive and removes duplicates. Example: target
            // {A,B} and current {B,C} give add {A} and remove {C}. A configured DN cased
            // differently from AD's is both added and removed.
            addGroups = feedPAGroups.Except(acctGroupsCur).ToList();
            // Groups the user is in that no setting or sync data calls for end up here.
            delGroups = acctGroupsCur.Except(feedPAGroups).ToList();

            //Remove the pre-generated groups from the delGroups list
            delGroups.RemoveAll(l => preexceptionGroups.Contains(l));

            //Add User to Groups
            _logging.Log(Level.Debug, string.Format("Processing Groups To Add."), syncJob.LogFile);
            // Each addition commits on its own, so one failing group does not stop the rest.
            foreach (string group in addGroups)
            {
                _logging.Log(Level.Info, string.Format("    -Adding user to Group: {0}", group), syncJob.LogFile);
                // Audit runs only log the group.
                if (!_settings.CurrentValue.Service.AuditMode)
                {
                    AddUserToGroup(userDN, group, syncJob);
                }
            }

            //Remove User from Groups
            _logging.Log(Level.Debug, string.Format("Processing Groups to Remove."), syncJob.LogFile);
            // Exception groups were already dropped from this list, so they are never removed.
            foreach (string group in delGroups)
            {
                _logging.Log(Level.Info, string.Format("    -Removing user from Group: {0}", group), syncJob.LogFile);
                if (!_settings.CurrentValue.Service.AuditMode)
                {
                    RemoveUserFromGroup(userDN, group, syncJob);
                }
            }

            //Add User as Manager To Groups, if user is staff member
            if (user.UserType == UserType.Staff && staffManagerGroups.Count > 0)
            {
                // Only managedBy is set here; membership in these groups is not added.
                _logging.Log(Level.Debug, string.Format("Processing Staff As Manager Groups..."), syncJob.LogFile);
                foreach (string managedGroupDN in staffManagerGroups)
                {
                    _logging.Log(Level.Debug, string.Format("    -Manager Group: {0}", managedGroupDN), syncJob.LogFile);
                    // The entry is only read here; the write goes through AddManagerToGroup, which
                    // binds again.
                    DirectoryEntry de = GetDirectoryEntry(managedGroupDN);
                    if(de != null)
                    {
                        string existingManager = string.Empty;
                        // An empty managedBy is read as an empty string, which never equals a DN,
                        // so the user is then set as manager.
                        if (de.Properties["managedBy"].Value != null)
                        {
                            existingManager = de.Properties["managedBy"].Value.ToString();
                            _logging.Log(Level.Debug, string.Format("    -Current Manager: {0}", existingManager), syncJob.LogFile);
                        }
                        // Closed after reading; the value already read is all the comparison
                        // needs.
                        de.Close();
                        _logging.Log(Level.Debug, string.Format("    -User DN: {0}", userDN), syncJob.LogFile);
                        // Ignores case, so a DN that differs only in letter case is not rewritten.
                        if(!existingManager.Equals(userDN, StringComparison.OrdinalIgnoreCase))
                        {
                            _logging.Log(Level.Info, string.Format("    -Adding as Manager of Group: {0}", managedGroupDN), syncJob.LogFile);
                            if (!_settings.CurrentValue.Service.AuditMode)
                            {
                                // The new manager replaces any existing one, because managedBy
                                // holds a single DN.
                                AddManagerToGroup(userDN, managedGroupDN, syncJob);
                            }
                        }
                    }
                    else
                    {
                        _logging.Log(Level.Debug, string.Format("Directory Entry returned null for group: {0}", managedGroupDN), syncJob.LogFile);
                    }
                }
            }
        }
        else
        {
            _logging.Log(Level.Warning, string.Format("Processing of user groups failed to obtain PrincipalContext on user."), syncJob.LogFile);
            return;
        }
    }

    /// <summary>
    /// Sets the group's managedBy to userDn and commits. A null entry causes a
    /// NullReferenceException, which the general handler logs.
    /// </summary>
    public void AddManagerToGroup(string userDn, string groupDn, SyncJob syncJob)
    {
        try
        {
            // GetDirectoryEntry may return null when credentials are missing.
            DirectoryEntry dirEntry = GetDirectoryEntry(groupDn);
            // Assigning Value replaces any previous manager.
            dirEntry.Properties["managedBy"].Value = userDn;
            dirEntry.CommitChanges();
            dirEntry.Close();
        }
        catch (DirectoryServicesCOMException ex)
        {
            _logging.Log(Level.Error, string.Format("An Error Occurred while Adding User as Manager To Group (DirectoryServicesCOMException). Message: {0}", ex.Message), syncJob.LogFile);
        }
        catch (Exception ex)
        {
            _logging.Log(Level.Error, string.Format("An Error Occurred while Adding User as Manager To Group. Message: {0}", ex.Message), syncJob.LogFile);
        }
    }

    /// <summary>
    /// Writes sExpiryDate as-is into the user's comment attribute. No format check and no
    /// audit-mode check are done here, so callers decide both. UpdateUserProperties clears this
    /// attribute when the account leaves the Leaver OU.
    /// </summary>
    public void SetExpiryDate(string userDN, string sExpiryDate, SyncJob syncJob)
    {
        try
        {
            string thisADUName = _utilities.DecryptString(_settings.CurrentValue.ActiveDirectory.Username);
            string thisADPword = _utilities.DecryptString(_settings.CurrentValue.ActiveDirectory.Password);
            // A new domain-wide context is built directly here; it is not checked for empty
            // credentials.
            PrincipalContext principalContext = new PrincipalContext(ContextType.Domain,
                _settings.CurrentValue.ActiveDirectory.DomainName,
                thisADUName,
                thisADPword);

            IdentityType identity = IdentityType.DistinguishedName;
            // A user that is not found skips the write silently.
            UserPrincipal thisADUPrincipal = UserPrincipal.FindByIdentity(principalContext, identity, userDN);
            if (thisADUPrincipal != null)
            {
                DirectoryEntry thisADUser = thisADUPrincipal.GetUnderlyingObject() as System.DirectoryServices.DirectoryEntry;
                // Any previous comment is overwritten.
                thisADUser.Properties["comment"].Value = sExpiryDate;
                thisADUser.CommitChanges();
            }
        }
        catch (Exception ex)
        {
            _logging.Log(Level.Error, string.Format("An Error Occurred While Setting Attribute 'comment'. Message: {0}", ex.Message), syncJob.LogFile);
        }
    }

    /// <summary>
    /// Marks a user as a leaver: it may disable the account, sets a fixed description and moves the
    /// account into the Leaver OU. The user is looked up inside the user type's Base OU, and
    /// Leavers.Process must be on. After a move it pauses five seconds. Audit mode suppresses the
    /// disable, the description change and the move.
    /// </summary>
    public void ProcessLeaverAccount(User user, string userDN, SyncJob syncJob)
    {

        //Get User Type Base OU
        UserObject userType = new UserObject();
        // The description is a fixed label per user type and stays empty for other user types.
        string adDescription = string.Empty;
        if (user.UserType == UserType.Staff)
        {
            userType = _settings.CurrentValue.Staff;
            adDescription = "STAFF LEAVER";
        }
        else if (user.UserType == UserType.Student)
        {
            userType = _settings.CurrentValue.Students;
            adDescription = "STUDENT LEAVER";
        }


        // Either OU may be empty; an empty Base OU stops the method below, while an empty Leaver
        // OU only logs a warning at the end.
        string leaverOU = userType.GetOU("Leaver");
        string baseOU = userType.GetOU("Base");
        // Read before the Base OU check; an empty result never equals the Leaver OU, so a move is
        // then attempted.
        string adUserOU = GetUserOU(userDN, syncJob);

        // The Base OU is required, because the context below is rooted there.
        if (string.IsNullOrEmpty(baseOU))
        {
            _logging.Log(Level.Warning, string.Format("Returned Leaver Base OU is null. Cannot complete Processing Leaver Settings. Please check your settings."), syncJob.LogFile);
            return;
        }

        //GET CONNECTION AUTH
        string thisADUName = _utilities.DecryptString(_settings.CurrentValue.ActiveDirectory.Username);
        string thisADPword = _utilities.DecryptString(_settings.CurrentValue.ActiveDirectory.Password);

        //Setup PrincipalContext
        PrincipalContext principalContext = new PrincipalContext(ContextType.Domain,
            _settings.CurrentValue.ActiveDirectory.DomainName,
            baseOU,
            thisADUName,
            thisADPword);


        //Find the Builtin User Class and Set the Identity Type
        IdentityType identityType = IdentityType.DistinguishedName;

        //Search for the User with UserPrincipal.FindByIdentity() static method and get the Underlying DirectoryEntry out of it.
        UserPrincipal thisADUPrincipal = UserPrincipal.FindByIdentity(principalContext, identityType, userDN);
        // The user must be inside the Base OU; otherwise FindByIdentity returns null and the
        // method does nothing.
        if (thisADUPrincipal != null && userType.Leavers.Process)
        {
            DirectoryEntry thisADUser = (DirectoryEntry)thisADUPrincipal.GetUnderlyingObject();

            //Check if disable account immediately option is enabled
            if (userType.Leavers.DisableAccountImmediately)
            {
                // An unset Enabled counts as enabled, so the account is disabled in that case too.
                if (thisADUPrincipal.Enabled.GetValueOrDefault(true))
                {
                    _logging.Log(Level.Info, string.Format("  -Disabling user account."), syncJob.LogFile);
                    if (!_settings.CurrentValue.Service.AuditMode)
                    {
                        thisADUPrincipal.Enabled = false;
                    }
                }
            }

            //Update Description Attribute
            if (thisADUPrincipal.Description != adDescription)
            {
                // The description is compared exactly and overwritten when it differs.
                _logging.Log(Level.Info, string.Format("  -Changing account description to '{0}'.", adDescription), syncJob.LogFile);
                if (!_settings.CurrentValue.Service.AuditMode)
                {
                    thisADUPrincipal.Description = adDescription;
                }
            }
            // Save runs in every mode; in audit mode nothing was assigned before it.
            thisADUPrincipal.Save();

            //Move leaver account to leavers OU before setting an expiry date
            bool t = false;
            // An empty Leaver OU skips the move, and a warning is logged at the end.
            if (!string.IsNullOrEmpty(leaverOU))
            {
                // GetDirectoryEntry does not bind, so a bad OU path only fails at MoveTo.
                DirectoryEntry leaveOU = GetDirectoryEntry(leaverOU);
                // The comparison ignores case under the current culture.
                if (!adUserOU.Equals(leaverOU, StringComparison.CurrentCultureIgnoreCase))
                {
                    _logging.Log(Level.Info, string.Format("  -Moving User Account to Leavers OU: {0}", leaverOU), syncJob.LogFile);
                    try
                    {
                        if (!_settings.CurrentValue.Service.AuditMode)
                        {
                            // MoveTo is not followed by CommitChanges here; a failure is logged
                            // and t stays false.
                            thisADUser.MoveTo(leaveOU);
                            t = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logging.Log(Level.Error, string.Format("An Error Occurred While Moving User Object. Message: {0}", ex.Message), syncJob.LogFile);
                        t = false;
                    }
                }


                // t is true only after a real move, so audit runs never pause.
                if (t)
                {
                    _logging.Log(Level.Debug, string.Format("User Moved to Leavers OU."), syncJob.LogFile);
                    _logging.Log(Level.Debug, string.Format("Waiting 5 seconds before re-acquiring user object."), syncJob.LogFile);
                    // Blocks the calling thread for five seconds after the move.
                    Thread.Sleep(5 * 1000);
                }
            }
            else
            {
                _logging.Log(Level.Warning, string.Format("Returned Leaver OU is null. Cannot complete Leaver OU check. Please check your settings."), syncJob.LogFile);
            }
        }
    }

    /// <summary>
    /// Creates an AD account for a sync user and returns its DN, or an empty string when it cannot.
    /// The target OU is picked first, then the password and the sAMAccountName, givenName, sn and
    /// userPrincipalName templates are required. After creation the CN is renamed and the DN
    /// re-resolved. Optionally the mailbox is pre-staged and a welcome email is sent. In audit mode
    /// it logs and returns an empty string.
    /// </summary>
    public string CreateUserAccount(User user, SyncJob syncJob)
    {
        //Get User Type Base OU
        UserObject userType = new UserObject();
        if (user.UserType == UserType.Staff)
        {
            userType = _settings.CurrentValue.Staff;
        }
        else if (user.UserType == UserType.Student)
        {
            userType = _settings.CurrentValue.Students;
        }

        // The Base OU is the fallback target when no more specific OU is found.
        string userTypeBaseOU = userType.GetOU("Base");
        
        try
        {
            // Students get the OU labelled "year N"; staff get the Base OU or one chosen by
            // classification; any other type gets the Base OU.
            string newUserOU = string.Empty;

            if (user.UserType == UserType.Student)
            {
                // Example: YearLevel 9 asks for the OU labelled "year 9".
                newUserOU = userType.GetOU("year " + user.YearLevel.ToString());
            }
            else if (user.UserType == UserType.Staff)
            {
                newUserOU = userTypeBaseOU;

                // The staff choice matches UpdateUserProperties, so a new account lands where
                // later runs expect it.
                if (_settings.CurrentValue.Staff.OUs.Count > 1)
                {
                    string searchType = string.Empty;
                    switch (_settings.CurrentValue.Service.SMS)
                    {
                        case Data.Settings.SMS.KAMAR:
                            // Only this SMS member supplies a classification; for the others staff
                            // always start in the Base OU.
                            searchType = user.ExtendedFields.Where(x => x.Field.Equals("classification", StringComparison.OrdinalIgnoreCase)).FirstOrDefault()?.Value;
                            break;
                        case Data.Settings.SMS.HELIX:
                            break;
                        case Data.Settings.SMS.WONDE:
                            break;
                    }

                    if (!string.IsNullOrEmpty(searchType))
                    {
                        foreach (OUEntry ou in _settings.CurrentValue.Staff.OUs)
                        {
                            if (ou.Type.Equals(searchType, StringComparison.OrdinalIgnoreCase))
                            {
                                newUserOU = ou.DN;
                                break;
                            }
                        }
                    }
                }
            }
            else
            {
                newUserOU = userTypeBaseOU;
            }

            // An empty target falls back to the Base OU; with both empty the method gives up.
            if (string.IsNullOrEmpty(newUserOU) && !string.IsNullOrEmpty(userTypeBaseOU))
            {
                _logging.Log(Level.Warning, string.Format("Users OU Could not be determined. Defaulting to Base OU."), syncJob.LogFile);
                newUserOU = userTypeBaseOU;
            }
            else if (string.IsNullOrEmpty(newUserOU) && string.IsNullOrEmpty(userTypeBaseOU))
            {
                _logging.Log(Level.Warning, string.Format("Users OU Could not be determined. Could not default to Base OU as it is not defined."), syncJob.LogFile);
                _logging.Log(Level.Warning, string.Format("Cannot proceed with account creation."), syncJob.LogFile);
                return string.Empty;
            }


            // The password is required, because it is passed to the new principal below.
            if (string.IsNullOrEmpty(user.Password))
            {
                _logging.Log(Level.Warning, string.Format("Users Password could not be determined. Cannot proceed with creating account."), syncJob.LogFile);
                return string.Empty;
            }

            //Check if all required attributes are defined
            
            //sAMAccountName Check
            string? fmtUsername;
            // The template comes from the first configured entry named sAMAccountName, ignoring
            // case.
            string? username_raw = userType.ADAttributes.Where(x => x.Attribute.Equals("sAMAccountName", StringComparison.OrdinalIgnoreCase)).FirstOrDefault()?.Value;
            // A missing template gives null, and whatever FormatString returns for it is treated
            // as missing when empty.
            fmtUsername = _utilities.FormatString(user, username_raw, syncJob);
            if(!string.IsNullOrEmpty(fmtUsername))
            {
                // AD limits sAMAccountName to 20 characters, so the name is cut;
                // "alexandria.montgomery" becomes "alexandria.montgomer".
                if(fmtUsername.Length > 20)
                {
                    _logging.Log(Level.Warning, string.Format("sAMAccountName: '{0}' is longer than the 20 character limit in AD and will be truncated.", fmtUsername), syncJob.LogFile);
                    fmtUsername = fmtUsername.Substring(0, 20);
                }
                else
                {
                    _logging.Log(Level.Debug, string.Format("sAMAccountName: {0}", fmtUsername), syncJob.LogFile);
                }
            }
            else
            {
                _logging.Log(Level.Warning, string.Format("AD attribute 'sAMAccountName' has not been defined in the settings. Please check."), syncJob.LogFile);
                _logging.Log(Level.Warning, string.Format("Cannot proceed with creating account."), syncJob.LogFile);
                return string.Empty;
            }

            //givenName Check
            string? fmtGivenName;
            // givenName is required too; an empty result aborts before anything is written.
            string? givenName_raw = userType.ADAttributes.Where(x => x.Attribute.Equals("givenName", StringComparison.OrdinalIgnoreCase)).FirstOrDefault()?.Value;
            fmtGivenName = _utilities.FormatString(user, givenName_raw, syncJob);
            if (!string.IsNullOrEmpty(fmtGivenName))
            {
                _logging.Log(Level.Debug, string.Format("givenName: {0}", fmtGivenName), syncJob.LogFile);
            }
            else
            {
                _logging.Log(Level.Warning, string.Format("AD attribute 'givenName' has not been defined in the settings. Please check."), syncJob.LogFile);
                _logging.Log(Level.Warning, string.Format("Cannot proceed with creating account."), syncJob.LogFile);
                return string.Empty;
            }

            //sn Check
            string? fmtSn;
            // sn is required in the same way.
            string? sn_raw = userType.ADAttributes.Where(x => x.Attribute.Equals("sn", StringComparison.OrdinalIgnoreCase)).FirstOrDefault()?.Value;
            fmtSn = _utilities.FormatString(user, sn_raw, syncJob);
            if (!string.IsNullOrEmpty(fmtSn))
            {
                _logging.Log(Level.Debug, string.Format("sn: {0}", fmtSn), syncJob.LogFile);
            }
            else
            {
                _logging.Log(Level.Warning, string.Format("AD attribute 'sn' has not been defined in the settings. Please check."), syncJob.LogFile);
                _logging.Log(Level.Warning, string.Format("Cannot proceed with creating account."), syncJob.LogFile);
                return string.Empty;
            }

            //userPrincipalName Check
            string? fmtUPN;
            // userPrincipalName is required in the same way.
            string? UPN_raw = userType.ADAttributes.Where(x => x.Attribute.Equals("userPrincipalName", StringComparison.OrdinalIgnoreCase)).FirstOrDefault()?.Value;
            fmtUPN = _utilities.FormatString(user, UPN_raw, syncJob);
            if (!string.IsNullOrEmpty(fmtUPN))
            {
                _logging.Log(Level.Debug, string.Format("userPrincipalName: {0}", fmtUPN), syncJob.LogFile);
            }
            else
            {
                _logging.Log(Level.Warning, string.Format("AD attribute 'userPrincipalName' has not been defined in the settings. Please check."), syncJob.LogFile);
                _logging.Log(Level.Warning, string.Format("Cannot proceed with creating account."), syncJob.LogFile);
                return string.Empty;
            }

            // Logged in both modes, so audit runs still list the accounts that would be created.
            _logging.Log(Level.Info, string.Format("  -Creating User object in AD: {0}", fmtUsername), syncJob.LogFile);
            _logging.Log(Level.Debug, string.Format("Username: {0} | OU: {1} | Name: {2} {3} | ID: {4}", fmtUsername, newUserOU, fmtGivenName, fmtSn, user.SMSId), syncJob.LogFile);
            // In audit mode control skips to the final return of string.Empty, so callers receive
            // no DN.
            if (!_settings.CurrentValue.Service.AuditMode)
            {
                try
                {
                    //GET CONNECTION AUTH
                    string thisADUName = _utilities.DecryptString(_settings.CurrentValue.ActiveDirectory.Username);
                    string thisADPword = _utilities.DecryptString(_settings.CurrentValue.ActiveDirectory.Password);

                    //Setup PrincipalContext
                    PrincipalContext principalContext = new PrincipalContext(ContextType.Domain,
                        _settings.CurrentValue.ActiveDirectory.DomainName,
                        newUserOU,
                        thisADUName,
                        thisADPword);

                    // The final true creates the account enabled, with the sync password set at
                    // Save.
                    UserPrincipal thisUser = new UserPrincipal(principalContext, fmtUsername, user.Password, true)
                    {
                        EmployeeId = user.SMSId,
                        GivenName = fmtGivenName,
                        Surname = fmtSn,
                        UserPrincipalName = fmtUPN
                    };


                    //Main User Account Creation
                    string? formatedEmail = string.Empty;
                    try
                    {
                        // mail is optional; when its template is missing or formats to empty, no
                        // address is set and the later pre-staging and email steps are skipped.
                        string? mail_raw = userType.ADAttributes.Where(x => x.Attribute.Equals("mail", StringComparison.OrdinalIgnoreCase)).FirstOrDefault()?.Value;

                        //Format Email
                        if (!string.IsNullOrEmpty(mail_raw))
                        {
                            formatedEmail = _utilities.FormatString(user, mail_raw, syncJob);
                            _logging.Log(Level.Debug, string.Format("mail: {0}", formatedEmail), syncJob.LogFile);
                            if(!string.IsNullOrEmpty(formatedEmail))
                            {
                                thisUser.EmailAddress = formatedEmail;
                            }
                        }
                        else
                        {
                            _logging.Log(Level.Debug, string.Format("AD attribute 'mail' has not been defined in the settings. Please check."), syncJob.LogFile);
                        }

                        //Check New User Password Settings
                        if (userType.NewAccounts.AllowReversiblePasswordEncryption)
                        {
                            // Each NewAccounts flag only turns a setting on; a false flag leaves
                            // the principal's default.
                            thisUser.AllowReversiblePasswordEncryption = true;
                        }
                        if (userType.NewAccounts.CannotChangePassword)
                        {
                            thisUser.UserCannotChangePassword = true;
                        }
                        if (userType.NewAccounts.PasswordNeverExpires)
                        {
                            thisUser.PasswordNeverExpires = true;
                        }
                        // A forced change at next logon applies only when the user may change the
                        // password and it is not set to never expire, since those settings
                        // conflict.
                        if (userType.NewAccounts.ChangePasswordNextLogon && !userType.NewAccounts.CannotChangePassword && !thisUser.PasswordNeverExpires)
                        {
                            // ExpirePasswordNow marks the password as expired, so the user must
                            // change it at first logon.
                            thisUser.ExpirePasswordNow();
                        }

                        //Format Description attribute
                        string? fmtDescription = _utilities.FormatString(user, "solvoRia Created: {timestamp}", syncJob);
                        // The description comes from a fixed template with a {timestamp}
                        // placeholder.
                        thisUser.Description = fmtDescription;

                        // The single server write that creates the account with every property set
                        // above.
                        thisUser.Save();
                        _logging.Log(Level.Info, string.Format("  -User AD account created."), syncJob.LogFile);
                    }
                    catch (Exception ex)
                    {
                        _logging.Log(Level.Error, string.Format("An error occurred while creating base user account in AD. Message: {0}", ex.Message), syncJob.LogFile);
                        // A failed Save disposes of the principal and returns an empty string, so
                        // later steps never see a half-created account.
                        thisUser.Dispose();
                        return string.Empty;
                    }

                    //Format and Assign Common Name
                    string? fmtCN;
                    // cn is applied after creation by renaming, because the account is first
                    // created with a different relative name.
                    string? cn_raw = userType.ADAttributes.Where(x => x.Attribute.Equals("cn", StringComparison.OrdinalIgnoreCase)).FirstOrDefault()?.Value;
                    fmtCN = _utilities.FormatString(user, cn_raw, syncJob);
                    if (!string.IsNullOrEmpty(fmtCN))
                    {
                        _logging.Log(Level.Debug, string.Format("cn: {0}", fmtCN), syncJob.LogFile);
                        try
                        {
                            // The underlying entry is what supports Rename.
                            DirectoryEntry? entry = (DirectoryEntry)thisUser.GetUnderlyingObject();
                            // A CN clash is logged and the account keeps its creation name.
                            entry.Rename("CN=" + fmtCN);
                            entry.CommitChanges();
                            entry.Close();
                            entry.Dispose();
                        }
                        catch (Exception ex)
                        {
                            _logging.Log(Level.Error, string.Format("An error occurred while updating 'cn' attribute on AD user account. Message: {0}", ex.Message), syncJob.LogFile);
                        }
                    }
                    else
                    {
                        _logging.Log(Level.Debug, string.Format("AD attribute 'cn' has not been defined in the settings. Please check."), syncJob.LogFile);
                    }

                    //Re-Establish userDN
                    string? userDN = GetUserDN(user, syncJob);
                    // The DN is re-resolved through GetUserDN, because the CN rename changed it.
                    _logging.Log(Level.Debug, string.Format("distinguishedName: {0}", userDN), syncJob.LogFile);

                    //Pre-stage Google Workspace account
                    if(userType.NewAccounts.PreStageGoogle)
                    {
                        // Pre-staging needs both the PreStageGoogle flag and a formatted email
                        // address.
                        if(!string.IsNullOrEmpty(formatedEmail))
                        {
                            _logging.Log(Level.Info, string.Format("  -Creating user account in Google Workspace: {0}", formatedEmail), syncJob.LogFile);
                            // The result of the pre-staging call is not checked here.
                            _googleService.AddUser(fmtGivenName, fmtSn, formatedEmail, user.Password, syncJob.LogFile);
                        }
                        
                    }

                    #region EMAIL USER WELCOME MESSAGE
                    // Runs whenever an account was created, even when no email is sent, and blocks
                    // the thread for five seconds.
                    Thread.Sleep(5000);
                    // The welcome email is tied to pre-staging: PreStageGoogle, EmailNewAccounts
                    // and an address are all required.
                    if (userType.NewAccounts.PreStageGoogle && userType.NewAccounts.EmailNewAccounts && !string.IsNullOrEmpty(formatedEmail))
                    {
                        StringBuilder sb = new StringBuilder();
                        //Process eMail Template
                        sb.Append(_utilities.FormatString(user, userType.NewAccounts.EmailBody, syncJob));

                        _logging.Log(Level.Info, string.Format("  -Emailing Welcome Message To User..."), syncJob.LogFile);
                        if(!_settings.CurrentValue.Service.AuditMode)
                        {
                            // The body is the EmailBody template formatted for this user; the last
                            // argument is passed as null.
                            string eResult = _emailService.SendEmail(formatedEmail, userType.NewAccounts.EmailSubject, sb.ToString(), null);
                            // SendEmail reports success with the exact string "Email Sent"; any
                            // other string is logged as the error.
                            if (eResult == "Email Sent")
                            {
                                _logging.Log(Level.Info, string.Format("  -Welcome Email Sent Successfully."), syncJob.LogFile);
                            }
                            else
                            {
                                _logging.Log(Level.Error, string.Format("  -Error Sending Welcome Email: " + eResult), syncJob.LogFile);
                            }
                        }
                    }
                    else if(userType.NewAccounts.PreStageGoogle && userType.NewAccounts.EmailNewAccounts && string.IsNullOrEmpty(formatedEmail))
                    {
                        //Warn about pre-staging google
                        _logging.Log(Level.Warning, string.Format("  -Cannot email welcome message as user has no email address."), syncJob.LogFile);
                    }
                    #endregion

                    // May be empty or null when GetUserDN could not find the new account, even
                    // though it was created.
                    return userDN;
                }
                catch (Exception ex)
                {
                    _logging.Log(Level.Error, string.Format("An error occurred while establishing user account in AD. Message: {0}", ex.Message), syncJob.LogFile);
                }
            }
            // Reached in audit mode, or after the inner catch logged a creation error.
            return string.Empty;
        }
        catch (UnauthorizedAccessException)
        {
            _logging.Log(Level.Error, string.Format("An error occurred while creating user account in AD: Access Denied"), syncJob.LogFile);
            return string.Empty;
        }
        catch (Exception ex)
        {
            _logging.Log(Level.Error, string.Format("An error occurred while creating user account in AD. Message: {0}", ex.Message), syncJob.LogFile);
            return string.Empty;
        }
    }

    /// <summary>
    /// Checks that the configured admin account exists and is a direct member of a group named
    /// "Domain Admins". It returns an empty string on success and a message otherwise. It contains
    /// no await, so it runs synchronously on the caller's thread and returns a completed task.
    /// </summary>
    public async Task<string> CheckADConnection()
    {
        _logging.Log(Level.Info, string.Format("Checking AD Connection..."));

        string returnString;

        // The credential check repeats here, so a clear message can be returned before any
        // connection is tried.
        string thisADUName = _utilities.DecryptString(_settings.CurrentValue.ActiveDirectory.Username);
        string thisADPword = _utilities.DecryptString(_settings.CurrentValue.ActiveDirectory.Password);
        if (string.IsNullOrEmpty(thisADUName) || string.IsNullOrEmpty(thisADPword))
        {
            _logging.Log(Level.Error, string.Format("AD Username or Password is not set in the settings. Cannot continue checking AD connection."));
            return "Username or Password is not set.";
        }

        // A null context, already logged by GetPrincipalContext, produces the connection-failed
        // message at the end.
        PrincipalContext principalContext = GetPrincipalContext();
        // The configured username is looked up as a sAMAccountName.
        IdentityType identityType = IdentityType.SamAccountName;
        if(principalContext != null)
        {
            UserPrincipal thisADUPrincipal;
            try
            {
                // Any exception from the lookup is reported as wrong credentials, because this is
                // the first call that binds.
                thisADUPrincipal = UserPrincipal.FindByIdentity(principalContext, identityType, thisADUName);
            }
            catch (Exception ex)
            {
                _logging.Log(Level.Error, string.Format("An error occurred while trying to find user in AD. Message: {0}", ex.Message));
                // The message returned covers every lookup failure, not just credential errors.
                return "Username or Password is incorrect.";
            }

            
            if (thisADUPrincipal != null)
            {
                _logging.Log(Level.Info, string.Format("Successfully obtained user object '{0}' from AD.", thisADUPrincipal.Name));
                try
                {
                    _logging.Log(Level.Info, string.Format( "Getting AD Groups of {0}", thisADUName));
                    PrincipalSearchResult<Principal> groups = thisADUPrincipal.GetGroups(principalContext);
                    // The group name is matched exactly, so only membership in a group named
                    // "Domain Admins" passes.
                    var domainAdmins = groups.Where(x => x.Name == "Domain Admins").FirstOrDefault();
                    if(domainAdmins != null)
                    {
                        _logging.Log(Level.Info, string.Format("User belongs to the Domain Admins group."));
                        // An empty string is the success value; any other text describes the
                        // failure.
                        return string.Empty;
                    }
                    else
                    {
                        _logging.Log(Level.Warning, string.Format("User does not belong to the Domain Admins group. This is required in order for solvoRia to successfully manage AD user and group objects."));
                        return "User does not belong to the Domain Admins group.";
                    }

                }
                catch (DirectoryServicesCOMException)
                {
                    return "Unknown error has occurred. Please try again.";
                }
                catch (Exception ex)
                {
                    _logging.Log(Level.Error, string.Format("An Error Occurred While Generating List of AD Groups for User. Message: {0}", ex.Message));
                    return "Exception error: " + ex.Message;
                }
            }
            else
            {
                _logging.Log(Level.Error, string.Format("Failed to obtain userPrincipal object."));
                return "Failed to find user object in AD.";
            }
        }
        else
        {
            // The logged details are in the daily log that GetPrincipalContext wrote.
            returnString = "Connection to AD failed. Please check daily log file.";
        }
        return returnString;
    }

    /// <summary>
    /// Lists organizational units and containers under the domain root, or under directory when it
    /// is given, with system containers filtered out. Each item's depth is the number of DN parts
    /// below the root. On any error it returns what it gathered so far, and with no domain name it
    /// returns an empty list.
    /// </summary>
    public List<DirectoryObject> GetAllOUs(string directory)
    {
        List<DirectoryObject> returnList = new List<DirectoryObject>();

        // Without a domain name no root DN can be built.
        if (string.IsNullOrEmpty(_settings.CurrentValue.ActiveDirectory.DomainName))
        {
            return returnList;
        }

        try
        {
            // The domain's dotted name becomes a DN root: "school.local" gives
            // "DC=school,DC=local".
            string[] tempDomainArr = _settings.CurrentValue.ActiveDirectory.DomainName.Split('.');
            string hostDomain = string.Empty;
            foreach (string s in tempDomainArr)
            {
                // Each label adds "DC=label," and the trailing comma is removed after the loop.
                hostDomain = hostDomain + "DC=" + s + ",";
            }
            // Removes the single trailing comma.
            hostDomain = hostDomain.Remove(hostDomain.Length - 1, 1);

            // Any non-null directory, even an empty string, replaces the computed root.
            if(directory != null)
            {
                // depth is then counted relative to this DN instead of the domain root.
                hostDomain = directory;
            }

            using (DirectoryEntry domainRoot = GetDirectoryEntry(hostDomain))
            {
                using (DirectorySearcher orgUnitSearcher = new DirectorySearcher(domainRoot))
                {
                    // Subtree includes the base object, so a root that is itself an OU or
                    // container appears in the list.
                    orgUnitSearcher.SearchScope = SearchScope.Subtree;
                    orgUnitSearcher.PropertiesToLoad.Add("name");
                    orgUnitSearcher.PropertiesToLoad.Add("distinguishedName");
                    // Both OUs and plain containers are returned.
                    orgUnitSearcher.Filter = "(|(objectClass=organizationalUnit)(objectClass=container))";
                    SearchResultCollection ouList = orgUnitSearcher.FindAll();

                    foreach (SearchResult ou in ouList)
                    {
                        // The name property, despite the variable's name, holds the short name.
                        string distinguishedName = ou.Properties["name"][0].ToString();
                        string fullDistinguishedName = ou.Properties["distinguishedName"][0].ToString();

                        // Lets remove these 'system OUs'
                        if (!fullDistinguishedName.Contains("CN=System") &&
                            !fullDistinguishedName.Contains("CN=ForeignSecurityPrincipals") &&
                            !fullDistinguishedName.Contains("CN=Managed Service Accounts") &&
                            !fullDistinguishedName.Contains("CN=Program Data") &&
                            !fullDistinguishedName.Contains("CN=Keys"))
                        {
                            // Example: "OU=Year 9,OU=Students,DC=school,DC=local" with root
                            // "DC=school,DC=local" leaves "OU=Year 9,OU=Students", which gives
                            // depth 2. The root object itself is not trimmed, so it counts all of
                            // its own parts.
                            string relativeDN = fullDistinguishedName.Replace("," + hostDomain, string.Empty);
                            // Splitting on commas counts one part per relative name.
                            string[] depthString = relativeDN.Split(',');
                            int depth = depthString.Count();
                            returnList.Add(new DirectoryObject
                            {
                                DN = fullDistinguishedName,
                                Name = distinguishedName,
                                depth = depthString.Count(),
                            });
                        }
                    }


                }
            }


        }
        catch (Exception ex)
        {
            _logging.Log(Level.Error, string.Format("GetAllOUs: " + ex.Message));
            // Entries gathered before the error are kept in the returned list.
            return returnList;
        }

        return returnList;
    }

    /// <summary>
    /// Lists groups under the domain root, or under directory when it is given, skipping any that
    /// sit in the same system containers as GetAllOUs. Each item's depth is the number of DN parts
    /// below the root, and partial results are returned on error.
    /// </summary>
    public List<DirectoryObject> GetAllGroups(string directory)
    {
        List<DirectoryObject> returnList = new List<DirectoryObject>();

        if (string.IsNullOrEmpty(_settings.CurrentValue.ActiveDirectory.DomainName))
        {
            return returnList;
        }

        try
        {
            string[] tempDomainArr = _settings.CurrentValue.ActiveDirectory.DomainName.Split('.');
            string hostDomain = string.Empty;
            foreach (string s in tempDomainArr)
            {
                hostDomain = hostDomain + "DC=" + s + ",";
            }
            // Builds the same root DN as GetAllOUs, for example "DC=school,DC=local".
            hostDomain = hostDomain.Remove(hostDomain.Length - 1, 1);

            if (directory != null)
            {
                hostDomain = directory;
            }

            using (DirectoryEntry domainRoot = GetDirectoryEntry(hostDomain))
            {
                using (DirectorySearcher orgUnitSearcher = new DirectorySearcher(domainRoot))
                {
                    orgUnitSearcher.SearchScope = SearchScope.Subtree;
                    orgUnitSearcher.PropertiesToLoad.Add("name");
                    orgUnitSearcher.PropertiesToLoad.Add("distinguishedName");
                    // Matches every object of class group in the subtree.
                    orgUnitSearcher.Filter = "(objectClass=group)";
                    SearchResultCollection ouList = orgUnitSearcher.FindAll();

                    foreach (SearchResult ou in ouList)
                    {
                        string distinguishedName = ou.Properties["name"][0].ToString();
                        string fullDistinguishedName = ou.Properties["distinguishedName"][0].ToString();

                        // Lets remove these 'system OUs'
                        if (!fullDistinguishedName.Contains("CN=System") &&
                            !fullDistinguishedName.Contains("CN=ForeignSecurityPrincipals") &&
                            !fullDistinguishedName.Contains("CN=Managed Service Accounts") &&
                            !fullDistinguishedName.Contains("CN=Program Data") &&
                            !fullDistinguishedName.Contains("CN=Keys"))
                        {
                            // Example: "CN=Art,OU=Groups,DC=school,DC=local" gives
                            // "CN=Art,OU=Groups" and depth 2.
                            string relativeDN = fullDistinguishedName.Replace("," + hostDomain, string.Empty);
                            string[] depthString = relativeDN.Split(',');
                            int depth = depthString.Count();
                            returnList.Add(new DirectoryObject
                            {
                                DN = fullDistinguishedName,
                                Name = distinguishedName,
                                depth = depthString.Count(),
                            });
                        }
                    }


                }
            }


        }
        catch (Exception ex)
        {
            _logging.Log(Level.Error, string.Format("GetAllGroups: " + ex.Message));
            return returnList;
        }

        return returnList;
    }

    /// <summary>
    /// Deletes the user at userDN. There is no audit-mode check here, and the lookup runs outside
    /// the try, so lookup errors reach the caller while deletion errors are logged.
    /// </summary>
    public void DeleteADAccount(string userDN, SyncJob syncJob)
    {
        PrincipalContext principalContext = GetPrincipalContext();
        IdentityType identityType = IdentityType.DistinguishedName;
        // A DN that is not found is ignored without a log line.
        UserPrincipal thisADUPrincipal = UserPrincipal.FindByIdentity(principalContext, identityType, userDN);
        if (thisADUPrincipal != null)
        {
            try
            {
                // Delete removes the account from the directory at once.
                thisADUPrincipal.Delete();
            }
            catch (Exception ex)
            {
                _logging.Log(Level.Error, string.Format("An Error Occurred While Deleting AD Account '{0}'. Message: {1}", thisADUPrincipal.SamAccountName, ex.Message), syncJob.LogFile);
            }
        }
    }

    /// <summary>
    /// Disables the user at userDN when it is enabled or unset, saving through the principal and
    /// honouring Service.AuditMode. The lookup runs outside the try, so its errors reach the
    /// caller.
    /// </summary>
    public void DisableADAccount(string userDN, SyncJob syncJob)
    {
        PrincipalContext principalContext = GetPrincipalContext();
        IdentityType identityType = IdentityType.DistinguishedName;
        UserPrincipal thisADUPrincipal = UserPrincipal.FindByIdentity(principalContext, identityType, userDN);
        if (thisADUPrincipal != null)
        {
            // An unset Enabled counts as enabled, so it is disabled too.
            if (thisADUPrincipal.Enabled.GetValueOrDefault(true))
            {
                _logging.Log(Level.Info, string.Format("  -Disabling AD Account."), syncJob.LogFile);
                // In audit mode only the log line is written.
                if (!_settings.CurrentValue.Service.AuditMode)
                {
                    try
                    {
                        thisADUPrincipal.Enabled = false;
                        thisADUPrincipal.Save();
                    }
                    catch (Exception ex)
                    {
                        _logging.Log(Level.Error, string.Format("An Error Occurred While Disabling AD Account '{0}'. Message: {1}", thisADUPrincipal.SamAccountName, ex.Message), syncJob.LogFile);
                    }
                }
            }
            else
            {
                _logging.Log(Level.Info, string.Format("  -AD Account is Disabled."), syncJob.LogFile);
            }
        }
    }

    /// <summary>
    /// Collects the user's home, profile and Terminal Services folder paths as key/value pairs,
    /// using the keys "homedir", "profiledir", "tsprofiledir" and "tshomedir". An attribute that is
    /// missing or unreadable is left out, so the list may be partial or empty.
    /// </summary>
    public List<KeyValuePair<string, string>> GetUserDirs(string userDN, SyncJob syncJob)
    {
        //Get Dirs
        List<KeyValuePair<string, string>> userDirs = new List<KeyValuePair<string, string>>();
        try
        {
            PrincipalContext principalContext = GetPrincipalContext();
            IdentityType identityType = IdentityType.DistinguishedName;
            UserPrincipal thisADUPrincipal = UserPrincipal.FindByIdentity(principalContext, identityType, userDN);
            if (thisADUPrincipal != null)
            {
                // The using block disposes of the underlying entry when done.
                using (DirectoryEntry thisADUser = thisADUPrincipal.GetUnderlyingObject() as System.DirectoryServices.DirectoryEntry)
                {
                    if (thisADUser.Properties["homeDirectory"].Value != null)
                    {
                        userDirs.Add(new KeyValuePair<string, string>("homedir", thisADUser.Properties["homeDirectory"].Value.ToString()));
                    }
                    if (thisADUser.Properties["profilePath"].Value != null)
                    {
                        userDirs.Add(new KeyValuePair<string, string>("profiledir", thisADUser.Properties["profilePath"].Value.ToString()));
                    }
                    // Each Terminal Services read has its own empty catch, so a failure there
                    // drops only that key.
                    try
                    {
                        // InvokeGet reads through ADSI; the value is fetched a second time for the
                        // ToString below.
                        if (thisADUser.InvokeGet("TerminalServicesProfilePath") != null)
                        {
                            userDirs.Add(new KeyValuePair<string, string>("tsprofiledir", thisADUser.InvokeGet("TerminalServicesProfilePath").ToString()));
                        }
                    }
                    catch (Exception) { }
                    try
                    {
                        if (thisADUser.InvokeGet("TerminalServicesHomeDirectory") != null)
                        {
                            userDirs.Add(new KeyValuePair<string, string>("tshomedir", thisADUser.InvokeGet("TerminalServicesHomeDirectory").ToString()));
                        }
                    }
                    catch (Exception) { }
                }
            }
        }
        catch (Exception ex)
        {
            _logging.Log(Level.Error, string.Format("Error While Getting Home Directory, Profile Path, and TS Profile Path Attributes. Message {0}", ex.Message), syncJob.LogFile);
        }

        return userDirs;
    }

    /// <summary>
    /// Returns the fixed list of LDAP attribute names offered for configuration, each with a
    /// display label, in display order. UpdateUserProperties gives path attributes and manager
    /// their own handling; the rest go through UpdateAttribute.
    /// </summary>
    public List<AttributeObject> GetAttributeList()
    {
        List<AttributeObject> retList = new List<AttributeObject>();

        // Attribute names are passed to AD as written here; cn is applied by renaming.
        retList.Add(new AttributeObject { Attribute = "cn", FriendlyName = "Container Name/Common Name" });
        retList.Add(new AttributeObject { Attribute = "givenName", FriendlyName = "First Name" });
        retList.Add(new AttributeObject { Attribute = "initials", FriendlyName = "Initials" });
        retList.Add(new AttributeObject { Attribute = "sn", FriendlyName = "Last Name" });
        retList.Add(new AttributeObject { Attribute = "middleName", FriendlyName = "Other Name" });
        retList.Add(new AttributeObject { Attribute = "displayName", FriendlyName = "Display Name" });
        retList.Add(new AttributeObject { Attribute = "mail", FriendlyName = "Email Address" });
        retList.Add(new AttributeObject { Attribute = "userPrincipalName", FriendlyName = "User Principal Name (username@domain)" });
        retList.Add(new AttributeObject { Attribute = "sAMAccountName", FriendlyName = "Username" });
        retList.Add(new AttributeObject { Attribute = "description", FriendlyName = "Description" });
        retList.Add(new AttributeObject { Attribute = "title", FriendlyName = "Job Title" });
        retList.Add(new AttributeObject { Attribute = "company", FriendlyName = "Company" });
        retList.Add(new AttributeObject { Attribute = "department", FriendlyName = "Department Field" });
        retList.Add(new AttributeObject { Attribute = "division", FriendlyName = "Division" });
        retList.Add(new AttributeObject { Attribute = "profilePath", FriendlyName = "Profile Path" });
        retList.Add(new AttributeObject { Attribute = "scriptPath", FriendlyName = "Logon Script Path" });
        retList.Add(new AttributeObject { Attribute = "homeDirectory", FriendlyName = "Home Directory Path" });
        retList.Add(new AttributeObject { Attribute = "homeDrive", FriendlyName = "Home Drive Letter (H:, U:, Z:, etc..)" });
        retList.Add(new AttributeObject { Attribute = "homePhone", FriendlyName = "Home Phone Number" });
        retList.Add(new AttributeObject { Attribute = "pager", FriendlyName = "Pager Number" });
        retList.Add(new AttributeObject { Attribute = "Mobile", FriendlyName = "Mobile number" });
        retList.Add(new AttributeObject { Attribute = "facsimileTelephoneNumber", FriendlyName = "Fax Number" });
        retList.Add(new AttributeObject { Attribute = "ipPhone", FriendlyName = "IP Phone" });
        retList.Add(new AttributeObject { Attribute = "physicalDeliveryOfficeName", FriendlyName = "Office" });
        retList.Add(new AttributeObject { Attribute = "telephoneNumber", FriendlyName = "Telephone Number" });
        retList.Add(new AttributeObject { Attribute = "wWWHomePage", FriendlyName = "Web Page URL" });
        retList.Add(new AttributeObject { Attribute = "streetAddress", FriendlyName = "Street Address" });
        retList.Add(new AttributeObject { Attribute = "postOfficeBox", FriendlyName = "PO Box" });
        retList.Add(new AttributeObject { Attribute = "l", FriendlyName = "City" });
        retList.Add(new AttributeObject { Attribute = "St", FriendlyName = "State/Province" });
        retList.Add(new AttributeObject { Attribute = "postalCode", FriendlyName = "Postal Code" });
        retList.Add(new AttributeObject { Attribute = "co", FriendlyName = "Country" });
        retList.Add(new AttributeObject { Attribute = "employeeNumber", FriendlyName = "Employee Number" });
        retList.Add(new AttributeObject { Attribute = "employeeType", FriendlyName = "Employee Type" });
        // manager expects a staff identifier in the template, which UpdateUserProperties resolves
        // to a DN.
        retList.Add(new AttributeObject { Attribute = "manager", FriendlyName = "Manager Field (see documentation for use)" });
        return retList;
    }

    /// <summary>
    /// Returns the group DNs configured for one group type and user type. Most types return their
    /// configured DNs. Asking for Exception also adds, for ExceptionOU entries, the groups directly
    /// inside that OU, and for ExceptionWildCard entries, the groups whose name matches. Another
    /// user type yields an empty list, and duplicates are not removed.
    /// </summary>
    public List<string> GetUserGroupsFromSettings(ADGroup.GroupType grouptype, UserType userType, SyncJob syncJob)
    {
        List<ADGroup.Group> userGroups = new List<ADGroup.Group>();
        List<string> findGroups = new List<string>();

        // Any user type other than student or staff leaves userGroups empty.
        if (userType == UserType.Student)
        {
            userGroups = _settings.CurrentValue.Students.ADGroups.Groups;
        }
        else if (userType == UserType.Staff)
        {
            userGroups = _settings.CurrentValue.Staff.ADGroups.Groups;
        }
        //Find specifc type of groups from users settings
        foreach (ADGroup.Group g in userGroups)
        {
            // Entries of the requested type are handled first; the else-if branches only add
            // expansions when Exception is requested.
            if (g.Type == grouptype)
            {
                // An Exception entry is searched when its value contains *, and is otherwise taken
                // as a DN.
                if(grouptype == ADGroup.GroupType.Exception)
                {
                    //Perform search
                    if (g.Dn.Contains("*"))
                    {
                        // A value with * is used as a group name pattern, so it must match names
                        // rather than a full DN.
                        List<string> matchingGroups = GetGroupsSearch(g.Dn);
                        // A failed search adds nothing.
                        findGroups.AddRange(matchingGroups ?? new List<string>());
                    }
                    else
                    {
                        // Without a wildcard the value is taken as a DN as-is.
                        findGroups.Add(g.Dn);
                    }
                }
                else
                {
                    findGroups.Add(g.Dn);
                }
            }
            //Check for Exception via OU if check is for Exceptions or wildcard
            else if (grouptype == ADGroup.GroupType.Exception && g.Type == ADGroup.GroupType.ExceptionOU)
            {
                // Only groups directly inside the OU are included, with no info filter.
                List<ADGroupObject> matchingGroups = GetGroupsfromOU(g.Dn, SearchScope.OneLevel, syncJob, null);
                if (matchingGroups != null)
                {
                    foreach (ADGroupObject group in matchingGroups)
                    {
                        findGroups.Add(group.DN);
                    }
                }
            }
            else if(grouptype == ADGroup.GroupType.Exception && g.Type == ADGroup.GroupType.ExceptionWildCard)
            {
                //Perform search
                List<string> matchingGroups = GetGroupsSearch(g.Dn);
                // Unlike the branch above, a null result from the search is passed to AddRange
                // without a fallback.
                findGroups.AddRange(matchingGroups);
            }
        }

        // Callers add these DNs to their own lists; duplicates here turn into duplicate targets
        // there.
        return findGroups;
    }
    #endregion

    #region OBJECTS

    /// <summary>
    /// Plain data copied from a group's directory entry by GetGroupsfromOU; RemoveGroups uses DN
    /// and GetUserGroupsFromSettings collects the DNs.
    /// </summary>
    public class ADGroupObject
    {
        public ADGroupObject() { }

        public string Name { get; set; }

        public string Description { get; set; }

        public string Info { get; set; }

        public string Email { get; set; }

        public string DN { get; set; }
    }

    /// <summary>
    /// One OU, container or group returned by GetAllOUs or GetAllGroups.
    /// </summary>
    public class DirectoryObject
    {
        public DirectoryObject() { }


        public string Name { get; set; }

        public string DN { get; set; }

        /// <summary>
        /// Number of comma-separated DN parts below the search root; 2 for "OU=Year 9,OU=Students"
        /// under the domain root.
        /// </summary>
        public int depth { get; set; }
    }

    /// <summary>
    /// Pairs an LDAP attribute name with its display label for GetAttributeList.
    /// </summary>
    public class AttributeObject
    {
        public AttributeObject() { }

        public string Attribute { get; set; }

        public string FriendlyName { get; set; }
    }
    #endregion

}
