/*
 * Looks up users, groups and group membership in on-premises Active Directory. The domains,
 * optional containers and credentials come from the ADDomain, ADContainer, ADUsername and
 * ADPassword app settings, and each instance reads them once. Three kinds of connection are built
 * from those settings and held in static fields that every instance shares: DirectoryEntry objects
 * for raw LDAP searches in UserRoles, PrincipalContext objects for the account-management lookups,
 * and ADOperator objects for GetGroupUsers. The static constructor registers the AutoMapper maps
 * that turn directory objects into AzureUser and AzureGroup. GetUser and UserRoles run through the
 * cache manager, keyed by the upn.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text;
using Landpy.ActiveDirectory.Core;
using Landpy.ActiveDirectory.Core.Filter.Expression;
using Landpy.ActiveDirectory.Entity.Object;
using Landpy.ActiveDirectory.Entity.Query;
using Briretro.BLL.Objects;
using Briretro.IL;
using AutoMapper; 
using Briretro.BLL.IoC;

namespace Briretro.BLL.Managers
{
  public class OnPremAdManager : IADManager
  {
    private readonly ICacheManager _cacheManager;
    private readonly IAppSettingsManager _appSettingsManager;
    private readonly ILogger _logger;
    /// <summary>
    /// Static, so the first instance to read DomainConnections fixes the list for every later
    /// instance, and the setter replaces it for all of them. Unlike the contexts list, it is built
    /// without a lock.
    /// </summary>
    private static List<DirectoryEntry> _DomainConnections = null;
    public List<DirectoryEntry> DomainConnections
    {
      get
      {
        // When no domain is configured, nothing is built and the getter returns null. Each later
        // read tries again.
        if (_DomainConnections == null && AdDomain.Any())
        {
          var connections = new List<DirectoryEntry>();
          foreach (var domain in AdDomain)
          {
            // A blank username makes the entry use the running process's own credentials.
            // Otherwise the configured username and password are passed.
            if (string.IsNullOrWhiteSpace(AdUsername))
              connections.Add(new DirectoryEntry("LDAP://" + domain));
            else
              connections.Add(new DirectoryEntry("LDAP://" + domain, AdUsername, AdPassword));
          }
          _DomainConnections = connections;
        }
        return _DomainConnections;
      }
      set
      {
        _DomainConnections = value;
      }
    }
    /// <summary>
    /// Shared by all instances. An empty list rather than null is the "not built yet" marker.
    /// </summary>
    private static List<PrincipalContext> _contexts = new List<PrincipalContext>();
    private static readonly object _contextsLock = new object();
    public List<PrincipalContext> ServerContexts
    {
      get
      {
        // The lock keeps two threads that both see an empty list on first use from each building
        // and assigning their own list.
        lock (_contextsLock)
        {
          if (!_contexts.Any() && AdDomain.Any())
          {
            _contexts = new List<PrincipalContext>();
            for (int i = 0; i < AdDomain.Count; i++)
            {
              var domain = AdDomain[i];
              // Containers pair with domains by position. With ADDomain "a.local;b.local" and
              // ADContainer "OU=X,DC=a,DC=local", a.local is searched under OU=X and b.local from
              // its root. Empty entries are dropped on split, so ";OU=Y" pairs OU=Y with the first
              // domain.
              var container = AdContainer.Count > i ? AdContainer[i] : "";

              if (string.IsNullOrWhiteSpace(AdUsername))
              {
                _contexts.Add(string.IsNullOrEmpty(container) ? new PrincipalContext(ContextType.Domain, domain) : new PrincipalContext(ContextType.Domain, domain, container));
              }
              else
              {
                _contexts.Add(string.IsNullOrEmpty(container) ? new PrincipalContext(ContextType.Domain, domain, AdUsername, AdPassword) : new PrincipalContext(ContextType.Domain, domain, container, AdUsername, AdPassword));
              }
            }
          }
        }
        // Returned outside the lock. With no domains configured this is an empty list, and every
        // read retries the build.
        return _contexts;
      }
    }

    private static List<IADOperator> _operators = null;
    public List<IADOperator> Operators
    {
      get
      {
        // Like DomainConnections, this has no lock and stays null when no domain is configured.
        // One operator is made per domain, all with the same credentials.
        if (_operators == null && AdDomain.Any())
        {
          _operators = new List<IADOperator>();
          foreach (var domain in AdDomain)
          {
            _operators.Add(new ADOperator(AdUsername, AdPassword, domain));
          }
        }
        return _operators;
      }
    }

    private List<string> _adDomain = null;
    public List<string> AdDomain
    {
      // Splits on ';' and drops empty entries, so "corp.local;;eu.corp.local" gives two domains. A
      // missing setting gives an empty list. The result is kept for the life of the instance.
      get { return _adDomain ?? (_adDomain = _appSettingsManager.GetAppSetting("ADDomain")?.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).ToList() ?? new List<string>()); }
    }
    private string _adUsername = null;
    public string AdUsername
    {
      get
      {
        // A missing setting becomes "", which the IsNullOrWhiteSpace checks treat as "no explicit
        // credentials".
        return _adUsername ?? (_adUsername = _appSettingsManager.GetAppSetting("ADUsername") ?? "");
      }
    }
    private string _adPassword = null;
    public string AdPassword
    {
      get { return _adPassword ?? (_adPassword = _appSettingsManager.GetAppSetting("ADPassword") ?? ""); }
    }
    private List<string> _adContainer = null;
    public List<string> AdContainer { get { return _adContainer ?? (_adContainer = _appSettingsManager.GetAppSetting("ADContainer")?.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).ToList() ?? new List<string>()); } }

    public OnPremAdManager(IAppSettingsManager appSettingsManager, ILogger logger, ICacheManager cacheManager)
    {
      _appSettingsManager = appSettingsManager;
      _logger = logger;
      _cacheManager = cacheManager;
    }

    /// <summary>
    /// Runs once per process before the type is first used. The toggle values read here therefore
    /// fix the PrincipalName mapping until restart.
    /// </summary>
    static OnPremAdManager()
    {
      // DisplayName falls back to Name. Email and Enabled are read only when the principal is a
      // UserPrincipal, and default to "" and true.
      IMappingExpression<System.DirectoryServices.AccountManagement.Principal, AzureUser> userPrincipalMapping = Mapper.CreateMap<System.DirectoryServices.AccountManagement.Principal, AzureUser>()
        .ForMember(dest => dest.Id, opt => opt.MapFrom(src => src.Guid))
        .ForMember(dest => dest.DisplayName, opt => opt.MapFrom(src => !String.IsNullOrEmpty(src.DisplayName) ? src.DisplayName : src.Name))
        .ForMember(dest => dest.Email, opt => opt.MapFrom(src => (src is UserPrincipal ? (((UserPrincipal)src).EmailAddress) ?? "" : "")))
        .ForMember(dest => dest.Enabled, opt => opt.MapFrom(src => src is UserPrincipal ? (((UserPrincipal)src).Enabled) ?? true : true));

      // Resolved through the static Ioc container, so the container must be set up before anything
      // touches this class.
      bool isOndemandFeatureActive = IoC.Ioc.Resolve<IFeatureToggleManager>().IsActive("UseSidForPrincipalNameLookup");
      bool isTrustUserContextLookupActive = IoC.Ioc.Resolve<IFeatureToggleManager>().IsActive("TrustUserContextForLookup");

      // TrustUserContextForLookup wins whenever it is on. UseSidForPrincipalNameLookup only
      // matters while the other toggle is off. With both off, the distinguished-name route is
      // used.
      if (isOndemandFeatureActive && !isTrustUserContextLookupActive)
      {
        userPrincipalMapping.ForMember(dest => dest.PrincipalName, opt => opt.MapFrom(src => GetPrincipalName(src.Sid)));
      }
      else if (isTrustUserContextLookupActive)
      {
        userPrincipalMapping.ForMember(dest => dest.PrincipalName, opt => opt.MapFrom(src => GetPrincipalName(src.Context.Name, src.SamAccountName)));
      }
      else
      {
        // Null is passed for the msDS principal name, so this route always parses the
        // distinguished name. It turns to SID translation only if parsing throws.
        userPrincipalMapping.ForMember(dest => dest.PrincipalName, opt => opt.MapFrom(src => GetPrincipalName(src.DistinguishedName, src.SamAccountName, src.Sid.ToString(), null)));
      }

      Mapper.CreateMap<GroupPrincipal, AzureGroup>()
        .ForMember(dest => dest.DisplayName, opt => opt.MapFrom(src => !String.IsNullOrEmpty(src.DisplayName) ? src.DisplayName : src.Name))
        .ForMember(dest => dest.Id, opt => opt.MapFrom(src => src.Guid ?? Guid.Empty));
      Mapper.CreateMap<GroupObject, AzureGroup>()
        .ForMember(dest => dest.DisplayName, opt => opt.MapFrom(src => !String.IsNullOrEmpty(src.DisplayName) ? src.DisplayName : src.Name))
        .ForMember(dest => dest.Id, opt => opt.MapFrom(src => src.ObjectGuid));
      // Every member is ignored first, so any AzureUser member not listed below keeps its default.
      // Enabled is always true and Department always null for these users.
      var userMapping = Mapper.CreateMap<UserObject, AzureUser>();
      userMapping.ForAllMembers(a => a.Ignore());
      userMapping
        .ForMember(dest => dest.Id, opt => opt.MapFrom(src => src.ObjectGuid))
        .ForMember(dest => dest.DisplayName, opt => opt.MapFrom(src => !String.IsNullOrEmpty(src.DisplayName) ? src.DisplayName : src.Name))
        .ForMember(dest => dest.Email, opt => opt.MapFrom(src => String.IsNullOrEmpty(src.Email) ? null : src.Email))
        .ForMember(dest => dest.Enabled, opt => opt.MapFrom(src => true))
        .ForMember(dest => dest.Department, opt => opt.UseValue((string) null));

      // Only the SID-only branch differs for UserObject. Both other branches prefer
      // msDS-PrincipalName and fall back to the distinguished-name parse.
      if (isOndemandFeatureActive && !isTrustUserContextLookupActive)
      {
        userMapping.ForMember(dest => dest.PrincipalName, opt => opt.MapFrom(src => GetPrincipalName(src.ObjectSid)));
      }
      else if (isTrustUserContextLookupActive)
      {
        userMapping.ForMember(dest => dest.PrincipalName, opt => opt.MapFrom(src => GetPrincipalName(src.DistinguishedName, src.SAMAccountName, src.ObjectSid, src.MsDS_PrincipalName)));
      }
      else
      {
        userMapping.ForMember(dest => dest.PrincipalName, opt => opt.MapFrom(src => GetPrincipalName(src.DistinguishedName, src.SAMAccountName, src.ObjectSid, src.MsDS_PrincipalName)));
      }
    }


    private static string GetPrincipalName(string sid)
    {
      // Throws if the text is not a valid SID string. For example, a null SID from the mapping
      // reaches here unchanged.
      return GetPrincipalName(new SecurityIdentifier(sid));
    }

    private static string GetPrincipalName(SecurityIdentifier sid)
    {
      // Asks Windows to resolve the SID to a DOMAIN\name account. This throws when the SID cannot
      // be mapped.
      return sid.Translate(typeof(NTAccount)).Value;
    }

    private static string GetPrincipalName(string sDistinguishedName, string sSamAccountName, string sSid, string sMsDsPrincipalName)
    {
      // A non-empty msDS-PrincipalName is returned unchanged, and the distinguished name is then
      // never parsed.
      if (!string.IsNullOrEmpty(sMsDsPrincipalName)) { return sMsDsPrincipalName;}
      try
      {
        string contextName = sDistinguishedName;
        // Keeps the first domain component. "CN=Ann,OU=Staff,DC=corp,DC=local" with "ann" becomes
        // "corp,DC=local", then "corp", then "CORP\ann". With no "DC=", IndexOf gives -1 and the
        // cut starts at index 2.
        contextName = contextName.Substring(contextName.IndexOf("DC=") + 3);
        if (contextName.Contains(","))
        {
          contextName = contextName.Substring(0, contextName.IndexOf(","));
        }
        return contextName.ToUpper() + @"\" + sSamAccountName;
      }
      catch (Exception ex)
      {
        // Any failure in the parse, such as a null distinguished name, falls back to SID
        // translation. That fallback can itself throw.
        Ioc.Resolve<ILogger>().Error("Failure to get principal", ex);
        return GetPrincipalName(sSid);
      }
    }

    private static string GetPrincipalName(string contextContainer, string sSamAccountName)
    {
      // Logs at Info for every mapped principal. "corp" and "ann" give "CORP\ann".
      Ioc.Resolve<ILogger>().Info($"principal found for {sSamAccountName} with domain {contextContainer.ToUpper()}");
      return contextContainer.ToUpper() + @"\" + sSamAccountName;
    }

    /// <summary>
    /// A lazy iterator, so nothing is queried until enumerated. Each group id is looked up in every
    /// domain, and one AzureGroup is yielded for each domain where it exists.
    /// </summary>
    public IEnumerable<AzureGroup> GetGroupUsers(IEnumerable<Guid> groupIds)
    {
      foreach (var groupId in groupIds)
      {
        foreach (var @operator in Operators)
        {
          GroupObject group = null;
          List<ADObject> users;
          try
          {
            // If the GUID belongs to something other than a group, the cast throws. The exception
            // is logged and that domain is skipped.
            group = (GroupObject)ADObject.FindOneByObjectGUID(@operator, groupId);
            if (group == null){ continue;}
            // The matching-rule OID is the LDAP in-chain rule, so members of nested groups are
            // returned too, not just direct members.
            users = ADObjectQuery.List(@operator, new And(new Is("memberOf:1.2.840.113556.1.4.1941:", group.DistinguishedName), new IsUser())).ToList();
          }
          catch (Exception ex)
          {
            _logger.Error("Error getting group users for group " + (group?.DistinguishedName ?? groupId.ToString()) + " in domain " + @operator.GetOperatorInfo().OperateDomainName, ex);
            continue;
          }
          var azureGroup = Mapper.Map<AzureGroup>(group);
          // Results that are not UserObject are dropped, and users are sorted by the PrincipalName
          // produced by the static mapping.
          azureGroup.Users = users.Where(m=>m is UserObject).Select(m => Mapper.Map<AzureUser>((UserObject)m)).OrderBy(u => u.PrincipalName).ToList();
          yield return azureGroup;
        }
      }
    }

    /// <summary>
    /// Lazy. A login found in several domains yields one entry per domain, and a login found
    /// nowhere yields nothing. Lookup exceptions are not caught here.
    /// </summary>
    public IEnumerable<UserDetails> GetUsers(IEnumerable<string> loginNames)
    {
      foreach (var loginName in loginNames)
      {
        foreach (var ctx in ServerContexts)
        {
          var adUser = UserPrincipal.FindByIdentity(ctx, loginName);
          if (adUser != null)
          {
            // A missing Guid becomes Guid.Empty. domainAndSamAccount uses the context name, e.g.
            // "corp.local\ann".
            yield return new UserDetails()
            {
              displayName = adUser.DisplayName,
              userPrincipalName = adUser.UserPrincipalName,
              domainAndSamAccount = ctx.Name + @"\" + adUser.SamAccountName,
              mail = adUser.EmailAddress,
              objectId = adUser.Guid ?? new Guid()
            };
          }
        }
      }
    }

    public bool VerifyConnection(out string message)
    {
      try
      {
        foreach (var ctx in ServerContexts)
        {
          // Reading ConnectedServer forces a bind to each context. The first failure ends the loop
          // and its message is returned. With no domains configured, the result is true.
          var serverName = ctx.ConnectedServer;
          _logger.Info("Verifying the context " + ctx.Name + " connection to " + serverName);
        }
        message = "";
        return true;
      }
      catch (Exception ex)
      {
        _logger.Error("Failure verifying connection", ex);
        message = ex.Message;
        return false;
      }
    }

    public IEnumerable<UserDetails> GetAllUsers()
    {
      var toReturn = new List<UserDetails>();
      try
      {
        foreach (var ctx in ServerContexts)
        {
          // An empty UserPrincipal used as a query example matches every user in the context, or
          // in its container when one is set.
          PrincipalSearcher searcher = new PrincipalSearcher(new UserPrincipal(ctx));
          foreach (var result in searcher.FindAll())
          {
            // Accounts lacking either a UPN or a display name are left out.
            if (result.UserPrincipalName != null && result.DisplayName != null)
            {
              // FindAll yields Principal, so EmailAddress and Enabled are reached by reflection
              // and dynamic. When the runtime type lacks them, mail becomes null and
              // accountEnabled becomes true.
              dynamic dynamicResult = result;
              toReturn.Add(new UserDetails()
              {
                displayName = result.DisplayName,
                userPrincipalName = result.UserPrincipalName,
                domainAndSamAccount = ctx.Name + @"\" + result.SamAccountName,
                objectId = result.Guid ?? new Guid(),
                mail = dynamicResult.GetType().GetProperty("EmailAddress") != null ? dynamicResult.EmailAddress : null,
                accountEnabled = dynamicResult.GetType().GetProperty("Enabled") != null ? dynamicResult.Enabled : true
              });
            }
          }
        }
      }
      catch (Exception ex)
      {
        _logger.Error("Could not get all users an error occurred", ex);
        // Unlike the other lookups, any failure is rethrown, so callers get either every user or
        // an exception.
        throw;
      }
      return toReturn;
    }

    public Briretro.BLL.Objects.AzureUser GetUser(string upn)
    {
      // Cached under "GetUser:" plus the upn. A failing or empty domain is logged and the next one
      // is tried.
      return _cacheManager.ExecuteCached(() =>
      {
        var toReturn = new List<Objects.AzureUser>();
        foreach (var ctx in ServerContexts)
        {
          try
          {
            var user = UserPrincipal.FindByIdentity(ctx, upn);

            if (user != null)
            {
              lock (toReturn)
              {
                toReturn.Add(Mapper.Map<Objects.AzureUser>(user));
              }
            }
            else
            {
              _logger.Warn("No user " + upn + " found in " + ctx.Name);
            }
          }
          catch (Exception exception)
          {
            _logger.Error("Failure in Getting user " + upn, exception);
          }
        }

        // Null when no domain knows the upn.
        return !toReturn.Any() ? null : toReturn[0]; // assumes that we will only ever have the same user in each domain. If a user is in multiple it will only find the first.
      }, CacheDuration.Long, CacheDuration.Medium, "GetUser:" + upn);
    }

    private string subStrBeforeDot(string contextName)
    {
      // "corp.local" becomes "corp". A name without a dot comes back unchanged.
      return contextName.IndexOf('.') >= 0 ? contextName.Substring(0, contextName.IndexOf('.')) : contextName;
    }

    /// <summary>
    /// Groups are taken from the first domain where the user is found. The Count check makes later
    /// domains add nothing.
    /// </summary>
    public IEnumerable<string> GetUsersGroupDisplayName(string upn)
    {
      var toReturn = new List<string>();
      foreach (var ctx in ServerContexts)
      {
        try {
          var contextName = subStrBeforeDot(ctx.Name);
          var user = UserPrincipal.FindByIdentity(ctx, upn);
          if (user != null)
          {
            lock (toReturn)
            {
              if (toReturn.Count == 0)
              {
                // Groups without a display name are labelled with the short domain name, e.g.
                // "corp\Staff". GetGroups is enumerated immediately by AddRange, inside the try.
                toReturn.AddRange(user.GetGroups().Select(g => !string.IsNullOrEmpty(g.DisplayName) ? g.DisplayName : contextName + "\\" + g.Name ));
              }

            }
          }
        } 
        catch (Exception ex)
        {
          // The exception itself is not passed to the logger, only the upn and context.
          _logger.Error("Failed to get display name for " + upn + " under context " + ctx.Name);
        }
      }
      return toReturn;
    }
    
    public IEnumerable<Briretro.BLL.Objects.AzureGroup> SearchGroups(string searchTerm)
    {
      var prinipals = new List<System.DirectoryServices.AccountManagement.Principal>();
      foreach (var ctx in ServerContexts)
      {
        try
        {
          List<GroupPrincipal> searchGroups = new List<GroupPrincipal>();
          // Three prefix searches per domain, on display name, name and UPN, each limited to
          // security groups. A group can match more than one of them.
          searchGroups.Add(new GroupPrincipal(ctx) { DisplayName = searchTerm + "*", IsSecurityGroup = true});
          searchGroups.Add(new GroupPrincipal(ctx) { Name = searchTerm + "*", IsSecurityGroup = true });
          searchGroups.Add(new GroupPrincipal(ctx) { UserPrincipalName = searchTerm + "*", IsSecurityGroup = true });
          foreach (var searchUser in searchGroups)
          {
            lock (prinipals)
            {
              prinipals.AddRange(new PrincipalSearcher(searchUser).FindAll());
            }
          }
        }
        catch (Exception ex)
        {
          _logger.Error("Encountered exception searching for groups with term " + searchTerm, ex);
        }
      }
      // Duplicates from the overlapping searches are removed by SID, keeping the first. Mapping is
      // deferred until the result is enumerated.
      return prinipals.GroupBy(x => x.Sid).Select(x => x.First()).Select(Mapper.Map<Briretro.BLL.Objects.AzureGroup>);
    }

    public IEnumerable<Briretro.BLL.Objects.AzureUser> SearchUsers(string searchTerm)
    {
      var prinipals = new List<System.DirectoryServices.AccountManagement.Principal>();
      foreach (var ctx in ServerContexts)
      {
        try
        {
          List<UserPrincipal> searchUsers = new List<UserPrincipal>();
          // Four prefix searches per domain, on display name, UPN, email and surname, each limited
          // to enabled accounts. The term "Smi" finds "Ann Smith" through the surname search.
          searchUsers.Add(new UserPrincipal(ctx) { DisplayName = searchTerm + "*", Enabled = true });
          searchUsers.Add(new UserPrincipal(ctx) { UserPrincipalName = searchTerm + "*", Enabled = true });
          searchUsers.Add(new UserPrincipal(ctx) { EmailAddress = searchTerm + "*", Enabled = true });
          searchUsers.Add(new UserPrincipal(ctx) { Surname = searchTerm + "*", Enabled = true });
          foreach (var searchUser in searchUsers)
          {
            lock (prinipals)
            {
              prinipals.AddRange(new PrincipalSearcher(searchUser).FindAll());
            }
          }
        }
        catch (Exception ex)
        {
          _logger.Error("Encountered exception searching for users with term " + searchTerm, ex);
        }
      }
      // Deduplicated by distinguished name rather than SID. The PrincipalName of each result comes
      // from the toggle-dependent mapping.
      return prinipals.GroupBy(x => x.DistinguishedName).Select(x => x.First()).Select(Mapper.Map<Briretro.BLL.Objects.AzureUser>);
    }

    public bool UserIsInRole(string upn, IEnumerable<Guid> groupIds)
    {
      // Roles are fetched once, using the cached UserRoles, and the check stops at the first
      // matching id. An empty groupIds gives false.
      var userRoles = UserRoles(upn).ToList();
      foreach (var groupId in groupIds)
      {
        if (userRoles.Contains(groupId))
        {
          return true;
        }
      }
      return false;
    }
    public bool UserIsInRole(string upn, Guid groupId)
    {
      return UserIsInRole(upn, new List<Guid> { groupId });
    }

    public IEnumerable<Guid> UserRoles(string upn)
    {
      // Cached under "UserRolesCache:" plus the upn. Errors in one domain are logged and the rest
      // still contribute, so a partial list can be cached.
      return _cacheManager.ExecuteCached(() =>
      {
        var toReturn = new List<Guid>();
        foreach (var directoryEntry in DomainConnections)
        {
          string username = upn.Contains("@") ? upn.Substring(0, upn.IndexOf("@")) :
              upn.Contains("\\") ? upn.Substring(upn.IndexOf("\\") + 1) : upn;

          // Create a DirectorySearcher object to search the Active Directory
          using (var searcher = new DirectorySearcher())
          {
            searcher.SearchRoot = directoryEntry;
            searcher.Filter = "(samAccountName=" + EscapeLdapFilterValue(username) + ")";
            searcher.PropertiesToLoad.Add("displayName");

            // Execute the search and get the user's DirectoryEntry
            try
            {
              var result = searcher.FindOne();
              if (result != null)
              {
                using (var userDirectoryEntry = result.GetDirectoryEntry())
                {
                  // tokenGroups is a computed attribute that must be requested explicitly. It
                  // holds the SIDs of all security groups the user belongs to, including nested
                  // ones.
                  userDirectoryEntry.RefreshCache(new[] { "tokenGroups" });

                  // Get the token groups for the user
                  foreach (byte[] tokenGroup in userDirectoryEntry.Properties["tokenGroups"])
                  {
                    SecurityIdentifier groupSid = new SecurityIdentifier(tokenGroup, 0);

                    using (var groupSearcher = new DirectorySearcher())
                    {
                      groupSearcher.SearchRoot = directoryEntry;
                      // The SID goes into the filter in its S-1-… text form. A SID with no object
                      // under this domain's root is skipped.
                      groupSearcher.Filter = "(objectSid=" + groupSid.Value + ")";
                      groupSearcher.PropertiesToLoad.Add("objectGUID");
                      var groupResult = groupSearcher.FindOne();
                      if (groupResult != null)
                      {
                        // objectGUID holds 16 raw bytes, which become the Guid that UserIsInRole
                        // compares against.
                        toReturn.Add(new Guid((byte[])groupResult.Properties["objectGUID"][0]));
                      }
                    }
                  }
                }
              }
            }
            catch (Exception ex)
            {
              _logger.Error("Error gettings userRoles for " + upn + " in " + directoryEntry.Name, ex);
            }
          }
        }
        return toReturn;
      }, CacheDuration.Long, CacheDuration.Medium, "UserRolesCache:" + upn);
    }

    /// <summary>
    /// Each of \, *, (, ) and NUL is replaced by a backslash and two hex digits, so "a*b" becomes
    /// "a\2ab". Working one character at a time means an inserted backslash is never escaped again.
    /// </summary>
    private static string EscapeLdapFilterValue(string value)
    {
      var escaped = new StringBuilder();
      foreach (var ch in value)
      {
        switch (ch)
        {
          case '\\': escaped.Append(@"\5c"); break;
          case '*': escaped.Append(@"\2a"); break;
          case '(': escaped.Append(@"\28"); break;
          case ')': escaped.Append(@"\29"); break;
          case '\0': escaped.Append(@"\00"); break;
          default: escaped.Append(ch); break;
        }
      }
      return escaped.ToString();
    }
  }
}
