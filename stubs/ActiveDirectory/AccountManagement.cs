// Stand-in for the members of System.DirectoryServices.AccountManagement (not in Mono) that the on-premises AD managers
// call, over the System.DirectoryServices stand-in beside it. A PrincipalContext of ContextType.Domain names the server
// (host[:port]) and optionally the container (DN) to search in; principals are read from Active Directory's attributes
// (ad.schema). A principal used as a query (PrincipalSearcher) matches on the properties that were set, '*' as wildcard.
using System.Collections.Generic;
using System.Linq;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Domain = 1
    }

    public class PrincipalContext
    {
        public PrincipalContext(ContextType contextType, string name) : this(contextType, name, null, null, null)
        {
        }

        public PrincipalContext(ContextType contextType, string name, string container) : this(contextType, name, container, null, null)
        {
        }

        public PrincipalContext(ContextType contextType, string name, string userName, string password) : this(contextType, name, null, userName, password)
        {
        }

        public PrincipalContext(ContextType contextType, string name, string container, string userName, string password)
        {
            Name = name;
            Root = new DirectoryEntry("LDAP://" + name + (string.IsNullOrEmpty(container) ? "" : "/" + container), userName, password);
            SecurityIdentifier.Register(Root);
        }

        public string Name { get; }

        /// <summary>The server, once a bind to it has succeeded (it throws when the server can't be reached).</summary>
        public string ConnectedServer
        {
            get
            {
                Root.Bind();
                return Root.Server;
            }
        }

        internal DirectoryEntry Root { get; }

        internal IEnumerable<Principal> Find(string filter)
        {
            return Root.Search(filter).Select(x => Principal.Read(this, x));
        }
    }

    public class Principal
    {
        // The conditions of a principal used as a query: an LDAP filter for each property set.
        private readonly Dictionary<string, string> _query = new Dictionary<string, string>();
        private string _displayName;
        private string _name;
        private string _userPrincipalName;

        protected Principal(PrincipalContext context)
        {
            Context = context;
        }

        public PrincipalContext Context { get; }

        public string DisplayName { get => _displayName; set => Query("displayName", _displayName = value); }

        public string Name { get => _name; set => Query("cn", _name = value); }

        public string UserPrincipalName { get => _userPrincipalName; set => Query("userPrincipalName", _userPrincipalName = value); }

        public string SamAccountName { get; private set; }

        public string DistinguishedName { get; private set; }

        public Guid? Guid { get; private set; }

        public System.Security.Principal.SecurityIdentifier Sid { get; private set; }

        /// <summary>The groups the principal is a direct member of.</summary>
        public IEnumerable<Principal> GetGroups()
        {
            return Entry.Properties["memberOf"].Select(x => Context.Root.Child((string)x).Search("(objectClass=group)").FirstOrDefault())
                .Where(x => x != null).Select(x => Read(Context, x)).ToList();
        }

        internal virtual string ObjectClass => "*";

        internal static Principal Read(PrincipalContext context, SearchResult entry)
        {
            var isGroup = entry.Properties["objectClass"].Cast<string>().Contains("group", StringComparer.OrdinalIgnoreCase);
            var principal = isGroup ? (Principal)new GroupPrincipal(context) : new UserPrincipal(context);
            string Value(string name) => entry.Properties[name].Cast<object>().FirstOrDefault() as string;
            principal._displayName = Value("displayName");
            principal._name = Value("cn");
            principal._userPrincipalName = Value("userPrincipalName");
            principal.SamAccountName = Value("sAMAccountName");
            principal.DistinguishedName = entry.GetDirectoryEntry().DistinguishedName;
            var guid = entry.Properties["objectGUID"].Cast<byte[]>().FirstOrDefault();
            principal.Guid = guid == null ? (Guid?)null : new Guid(guid);
            principal.Sid = Value("objectSid") == null ? null : new System.Security.Principal.SecurityIdentifier(Value("objectSid"));
            principal.Entry = entry;
            if (principal is UserPrincipal user)
            {
                user.SetRead(Value("mail"), Value("userAccountControl"));
            }
            return principal;
        }

        internal SearchResult Entry { get; private set; }

        internal string QueryFilter()
        {
            return "(&(objectClass=" + ObjectClass + ")" + string.Concat(_query.Values.Where(x => x != null)) + ")";
        }

        /// <summary>Sets the condition of a query on an attribute (value '*' is a wildcard), or a whole filter.</summary>
        protected void Query(string key, string value, bool attributeValue = true)
        {
            _query[key] = value != null && attributeValue ? "(" + key + "=" + Escape(value) + ")" : value;
        }

        internal static string Escape(string value)
        {
            return value.Replace("\\", "\\5c").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
        }
    }

    public class UserPrincipal : Principal
    {
        private string _emailAddress;
        private bool? _enabled;

        public UserPrincipal(PrincipalContext context) : base(context)
        {
        }

        public string EmailAddress { get => _emailAddress; set => Query("mail", _emailAddress = value); }

        public string Surname { set => Query("sn", value); }

        /// <summary>Whether the account is enabled: bit 2 (ACCOUNTDISABLE) of userAccountControl is not set.</summary>
        public bool? Enabled
        {
            get => _enabled;
            set => Query("Enabled", (_enabled = value) == null ? null : value == true ? "(!(userAccountControl:1.2.840.113556.1.4.803:=2))" : "(userAccountControl:1.2.840.113556.1.4.803:=2)", false);
        }

        internal override string ObjectClass => "user";

        public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            var name = Escape(identityValue.Substring(identityValue.IndexOf('\\') + 1));
            return (UserPrincipal)context.Find("(&(objectClass=user)(|(sAMAccountName=" + name + ")(userPrincipalName=" + name + ")))").FirstOrDefault();
        }

        /// <summary>The security groups the user is in, directly or through nested groups (tokenGroups).</summary>
        public IEnumerable<Principal> GetAuthorizationGroups()
        {
            var entry = Context.Root.Child(DistinguishedName);
            entry.RefreshCache(new[] { "tokenGroups" });
            return entry.Properties["tokenGroups"].Cast<byte[]>()
                .SelectMany(x => Context.Find("(&(objectClass=group)(objectSid=" + new SecurityIdentifier(x, 0).Value + "))")).ToList();
        }

        internal void SetRead(string emailAddress, string userAccountControl)
        {
            _emailAddress = emailAddress;
            _enabled = userAccountControl == null ? (bool?)null : (int.Parse(userAccountControl) & 2) == 0;
        }
    }

    public class GroupPrincipal : Principal
    {
        private bool? _isSecurityGroup;

        public GroupPrincipal(PrincipalContext context) : base(context)
        {
        }

        /// <summary>Whether the group is a security group: bit 0x80000000 of groupType.</summary>
        public bool? IsSecurityGroup
        {
            get => _isSecurityGroup;
            set => Query("IsSecurityGroup", (_isSecurityGroup = value) == null ? null : value == true ? "(groupType:1.2.840.113556.1.4.803:=2147483648)" : "(!(groupType:1.2.840.113556.1.4.803:=2147483648))", false);
        }

        internal override string ObjectClass => "group";
    }

    public class PrincipalSearcher
    {
        private readonly Principal _queryFilter;

        public PrincipalSearcher(Principal queryFilter)
        {
            _queryFilter = queryFilter;
        }

        public IEnumerable<Principal> FindAll()
        {
            return _queryFilter.Context.Find(_queryFilter.QueryFilter()).ToList();
        }
    }
}
