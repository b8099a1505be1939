using AutoMapper;
using Landpy.ActiveDirectory.Core;
using Landpy.ActiveDirectory.Core.Filter.Expression;
using Landpy.ActiveDirectory.Entity.Query;
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Security.Principal;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using Briretro.IL;

namespace Briretro.BLL.Managers
{
    public class OnPremAdManagerSecond : IADManager
    {
        private readonly ICacheManager _cacheManager;
        private readonly IAppSettingsManager _appSettingsManager;
        private readonly ILogger _logger;

        //List of AD domains
        private List<string> ADDomain = new List<string>();

        private string ADUsername = ""; //Username to connect to AD
        private string ADPassword = ""; //Password to connect to AD

        /// <summary>
        /// Contexts configured in web.config
        /// </summary>
        private List<PrincipalContext> _contexts;

        public List<PrincipalContext> Contexts
        {
            get
            {
                // The contexts are built once on first read and reused after that. With no
                // configured domain the getter returns null. Assigning null through the setter
                // makes the next read rebuild them from configuration.
                if (_contexts == null && ADDomain.Any())
                {
                    _contexts = new List<PrincipalContext>();
                    foreach (var ADDomainItem in ADDomain)
                    {
                        // With a blank username the context binds with the credentials of the
                        // running process. Otherwise it uses the configured account for every
                        // domain.
                        if (string.IsNullOrWhiteSpace(ADUsername))
                            _contexts.Add(new PrincipalContext(ContextType.Domain, ADDomainItem));
                        else
                            _contexts.Add(new PrincipalContext(ContextType.Domain, ADDomainItem, ADUsername, ADPassword));
                    }
                }
                return _contexts;
            }
            set { _contexts = value; }
        }

        #region Constructor and Mapping
        public OnPremAdManagerSecond(IAppSettingsManager appSettingsManager, ICacheManager cacheManager, ILogger logger
            )
        {
            _appSettingsManager = appSettingsManager;
            _cacheManager = cacheManager;
            _logger = logger;

            // The setting holds domains separated by semicolons, and empty entries are dropped, so
            // "corp;;emea;" gives ["corp", "emea"]. Whitespace around names is kept.
            ADDomain = appSettingsManager.GetAppSetting("ADDomain").Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).ToList(); ;
            ADUsername = appSettingsManager.GetAppSetting("ADUsername");
            ADPassword = appSettingsManager.GetAppSetting("ADPassword");
        }

        /// <summary>
        /// The static constructor registers the AutoMapper maps once per AppDomain, before any
        /// instance or mapping call in this class can run.
        /// </summary>
        static OnPremAdManagerSecond()
        {
            // Mapper to map AD objects to AzureUser objects
            Mapper.CreateMap<Principal, AzureUser>()
                .ForMember(dest => dest.Id, opt => opt.MapFrom(src => src.Guid))
                .ForMember(dest => dest.DisplayName, opt =>
                    opt.MapFrom(src => !string.IsNullOrEmpty(src.DisplayName) ? src.DisplayName : src.Name))
                .ForMember(dest => dest.Email, opt =>
                    opt.MapFrom(src => src is UserPrincipal ? ((UserPrincipal)src).EmailAddress : ""))
                .ForMember(dest => dest.PrincipalName, opt => opt.MapFrom(src => GetPrincipalName(src.Sid)))
                .ForMember(dest => dest.Enabled, opt =>
                    opt.MapFrom(src => src is UserPrincipal
                        ? ((UserPrincipal)src).Enabled
                        : true));


            // Mapper to map AD objects to AzureGroup objects
            Mapper.CreateMap<GroupPrincipal, AzureGroup>()
                .ForMember(dest => dest.DisplayName, opt =>
                    opt.MapFrom(src => !string.IsNullOrEmpty(src.DisplayName) ? src.DisplayName : src.Name))
                .ForMember(dest => dest.Id, opt => opt.MapFrom(src => src.Guid ?? Guid.Empty));

            Mapper.CreateMap<Landpy.ActiveDirectory.Entity.Object.GroupObject, AzureGroup>()
                .ForMember(dest => dest.DisplayName, opt =>
                    opt.MapFrom(src => !string.IsNullOrEmpty(src.DisplayName) ? src.DisplayName : src.Name))
                .ForMember(dest => dest.Id, opt => opt.MapFrom(src => src.ObjectGuid));

            var userObjectMap = Mapper.CreateMap<Landpy.ActiveDirectory.Entity.Object.UserObject, AzureUser>();
            // Every member is ignored first and only the members listed below are mapped. Any
            // other AzureUser member keeps its default value.
            userObjectMap.ForAllMembers(a => a.Ignore());
            userObjectMap.ForMember(dest => dest.Id, opt => opt.MapFrom(src => src.ObjectGuid))
          .ForMember(dest => dest.DisplayName, opt =>
                    opt.MapFrom(src => !string.IsNullOrEmpty(src.DisplayName) ? src.DisplayName : src.Name))
                .ForMember(dest => dest.Email, opt => opt.MapFrom(src => string.IsNullOrEmpty(src.Email) ? null : src.Email))
                .ForMember(dest => dest.PrincipalName, opt => opt.MapFrom(src => GetPrincipalName(src.ObjectSid)))
                .ForMember(dest => dest.Enabled, opt => opt.MapFrom(src => true))
                .ForMember(dest => dest.Department, opt => opt.UseValue(null));
        }

        private static string GetPrincipalName(string sid)
        {
            return GetPrincipalName(new SecurityIdentifier(sid));
        }

        /// <summary>
        /// Translate throws when the SID cannot be resolved to an account. On success the name has
        /// the DOMAIN\name form.
        /// </summary>
        private static string GetPrincipalName(SecurityIdentifier sid)
        {
            return sid.Translate(typeof(NTAccount)).Value;
        }
        #endregion

        #region Users

        /// <summary>
        /// This is evaluated lazily, so every enumeration runs the directory queries again.
        /// </summary>
        public IEnumerable<AzureGroup> GetGroupUsers(IEnumerable<Guid> groupIds)
        {
            foreach (var groupId in groupIds)
            {
                foreach (var ADDomainItem in ADDomain)
                {
                    var ADOperator = new ADOperator(ADUsername, ADPassword, ADDomainItem);
                    // get group
                    var group = ((Landpy.ActiveDirectory.Entity.Object.GroupObject)Landpy.ActiveDirectory.Entity.Object.ADObject.FindOneByObjectGUID(ADOperator, groupId));
                    if (group != null)
                    {
                        // The in-chain matching rule on memberOf matches transitively, so users
                        // reached through nested groups are returned as well as direct members.
                        var objectArr = ADObjectQuery.List(ADOperator, new And(new Is("memberOf:1.2.840.113556.1.4.1941:", group.DistinguishedName), new IsUser())).ToList();
                        var azureGroup = Mapper.Map<AzureGroup>(group);
                        azureGroup.Users = objectArr.Where(m => m is Landpy.ActiveDirectory.Entity.Object.UserObject).Select(m => Mapper.Map<AzureUser>((Landpy.ActiveDirectory.Entity.Object.UserObject)m)).OrderBy(u => u.PrincipalName).ToList();
                        yield return azureGroup;
                        // A group GUID is looked up in the configured domains in order, and the
                        // first domain that holds it wins. Each requested id yields at most one
                        // group, and ids found in no domain yield nothing.
                        break;
                    }
                }
            }
        }

        public IEnumerable<UserDetails> GetAllUsers()
        {
            var AllUsers = new List<UserDetails>();

            foreach (var context in Contexts)
            {
                var ps = new PrincipalSearcher(new UserPrincipal(context));
                foreach (var result in ps.FindAll())
                {
                    // Accounts that lack either a UPN or a display name are left out of the list.
                    if (result.UserPrincipalName != null && result.DisplayName != null)
                        AllUsers.Add(new UserDetails
                        {
                            displayName = result.DisplayName,
                            userPrincipalName = result.UserPrincipalName,
                            domainAndSamAccount = $"{context.Name}\\" + result.SamAccountName,
                            objectId = result.Guid ?? Guid.Empty
                        });
                }
            }

            return AllUsers;
        }

        /// <summary>
        /// Returns a list of users from AD, their AD object id, UPN, domain based username and displayname
        /// </summary>
        /// <param name="loginNames"></param>
        /// <returns></returns>
        public IEnumerable<UserDetails> GetUsers(IEnumerable<string> loginNames)
        {
            foreach (var loginName in loginNames)
            {
                // Every domain is searched without stopping, so a login name present in two
                // domains yields two entries.
                foreach (var context in Contexts)
                {
                    var user = UserPrincipal.FindByIdentity(context, loginName);
                    if (user != null)
                    {
                        var ud = new UserDetails()
                        {
                            displayName = user.DisplayName,
                            userPrincipalName = user.UserPrincipalName,
                            domainAndSamAccount = $"{context.Name}\\" + user.SamAccountName,
                            objectId = user.Guid ?? Guid.Empty
                        };

                        yield return ud;
                    }
                }
            }
        }

        /// <summary>
        /// Verifies that the connection is valid and can connect to Active Directory.
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public bool VerifyConnection(out string message)
        {
            try
            {
                foreach (var context in Contexts)
                {
                    //server offline will produce exception
                    context.ConnectedServer.ToString();
                }

                message = "";
                return true;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Searches all Contexts for the UPN and returns it as an object
        /// </summary>
        /// <param name="upn"></param>
        /// <returns></returns>
        public AzureUser GetUser(string upn)
        {
            var users = new List<AzureUser>();

            foreach (var context in Contexts)
            {
                try
                {
                    //search active directory on UserPrincipal column for matching UPN    
                    var adUser = UserPrincipal.FindByIdentity(context, upn);
                    if (adUser != null)
                    {
                        lock (users)
                        {
                            users.Add(Mapper.Map<AzureUser>(adUser));
                        }
                    }
                }
                catch (Exception)
                {
                    // THIS HAPPENS WHEN THERE IS NO CONNECTVITY TO A DOMAIN... LETS IGNORE IT
                }
            }

            // When the UPN exists in several domains, the one listed first in configuration is
            // returned.
            if (users.Count > 0) return users.First();
            return null; //no match

        }

        /// <summary>
        /// Returns all groups that the user is a member of concatenated with \For groups In User.GetGroups()
        /// </summary>
        /// <param name="upn"></param>
        /// <returns></returns>
        public IEnumerable<string> GetUsersGroupDisplayName(string upn)
        {
            var userWithGroups = new List<string>();

            foreach (var context in Contexts)
            {
                try
                {
                    //search active directory on UserPrincipal column for matching UPN    
                    var user = UserPrincipal.FindByIdentity(context, upn);
                    if (user != null)
                    {
                        lock (userWithGroups)
                        {
                            // Groups come only from the first domain where the user's lookup
                            // yields at least one group. Each name is prefixed with that context's
                            // name, not with the domain the group itself lives in.
                            if (userWithGroups.Count == 0)
                                userWithGroups.AddRange(user.GetGroups().Select(g => context.Name + "\\" + (!string.IsNullOrEmpty(g.DisplayName) ? g.DisplayName : g.Name)));
                        }
                    }
                }
                catch (Exception)
                {
                    // THIS HAPPENS WHEN THERE IS NO CONNECTVITY TO A DOMAIN... LETS IGNORE IT
                }
            }

            return userWithGroups;
        }

        /// <summary>
        /// Search for groups in AD with display name, name, upn
        /// </summary>
        /// <param name="searchTerm"></param>
        /// <returns></returns>
        public IEnumerable<AzureGroup> SearchGroups(string searchTerm)
        {
            // search principal allows searching of users and groups
            var results = new List<Principal>();


            foreach (var context in Contexts)
            {
                try
                {
                    // The trailing asterisk turns each value into a prefix match. An empty search
                    // term therefore matches every group that has the attribute set.
                    var principalNames = new List<GroupPrincipal> { // we can pass a Principal
                new GroupPrincipal(context){ DisplayName = searchTerm + "*" }, // dont use startswith user principal will throw security exception
                new GroupPrincipal(context) { Name = searchTerm + "*" },
                new GroupPrincipal(context) { UserPrincipalName = searchTerm + "*" }
            };


                    // If one search in a domain throws, the rest of that domain's searches are
                    // skipped and the next domain is tried.
                    foreach (var principalName in principalNames)
                    {
                        lock (results)
                        {
                            results.AddRange(new PrincipalSearcher(principalName).FindAll());
                        }
                    }
                }
                catch (Exception)
                {
                    // THIS HAPPENS WHEN THERE IS NO CONNECTVITY TO A DOMAIN... LETS IGNORE IT
                }
            }

            // The three searches can return the same group more than once, so duplicates are
            // collapsed by SID.
            return results.GroupBy(x => x.Sid).Select(x => x.First()).Select(Mapper.Map<AzureGroup>);
        }

        /// <summary>
        /// Search for users in AD with display name, upn, email, surname
        /// </summary>
        /// <param name="searchTerm"></param>
        /// <returns></returns>
        public IEnumerable<AzureUser> SearchUsers(string searchTerm)
        {
            // search principal allows searching of users and groups
            var results = new List<Principal>();


            foreach (var context in Contexts)
            {
                try
                {
                    var principalNames = new List<UserPrincipal> { // we can pass a Principal
                new UserPrincipal(context){ DisplayName = searchTerm + "*", Enabled = true }, // dont use startswith user principal will throw security exception
                new UserPrincipal(context) { UserPrincipalName = searchTerm + "*", Enabled = true },
                new UserPrincipal(context) { EmailAddress = searchTerm + "*", Enabled = true },
                new UserPrincipal(context) { Surname = searchTerm + "*", Enabled = true }
                };


                    foreach (var principalName in principalNames)
                    {
                        lock (results)
                        {
                            results.AddRange(new PrincipalSearcher(principalName).FindAll());
                        }
                    }
                }
                catch (Exception) { /* THIS HAPPENS WHEN THERE IS NO CONNECTVITY TO A DOMAIN... LETS IGNORE IT*/ }
            }

            // Results are deduplicated by UPN, so the same user found through several attributes
            // appears once.
            return results.GroupBy(x => x.UserPrincipalName).Select(x => x.First()).Select(Mapper.Map<AzureUser>);
        }
        #endregion

        #region Security
        public bool UserIsInRole(string upn, IEnumerable<Guid> groupIds)
        {
            var userRoles = UserRoles(upn);

            // An empty id list always gives false.
            foreach (var groupGuid in groupIds)
            {
                if (userRoles.Contains(groupGuid))
                    return true;
            }

            return false;
        }

        public bool UserIsInRole(string upn, Guid groupId)
        {
            return UserIsInRole(upn, new List<Guid>() { groupId });
        }

        public IEnumerable<Guid> UserRoles(string upn)
        {
            // Results are cached per UPN string, so the same user spelled with different casing
            // gets separate cache entries.
            return _cacheManager.ExecuteCached(() =>
            {
                var groupGuids = new List<Guid>();

                foreach (var context in Contexts)
                {
                    try
                    {
                        var user = UserPrincipal.FindByIdentity(context, upn);
                        try
                        {
                            // this will fail on systems that do not support token access
                            groupGuids.AddRange(user?.GetAuthorizationGroups().Where(g => g is GroupPrincipal && g.Guid != null).Select(g => g.Guid.Value));
                        }
                        catch (Exception)
                        {
                            // as a fallback search group membership for full token
                            groupGuids.AddRange(user?.GetGroups().Where(g => g is GroupPrincipal && g.Guid != null).Select(g => g.Guid.Value));
                        }

                    }
                    catch (Exception)
                    {
                        // THIS HAPPENS WHEN THERE IS NO CONNECTVITY TO A DOMAIN... LETS IGNORE IT
                    }
                }

                // A group found through more than one domain can appear twice, which does not
                // change the Contains checks.
                return groupGuids;
            }, CacheDuration.Long, CacheDuration.Medium, "UserRolesCache:" + upn);


        }
        #endregion
    }
}
