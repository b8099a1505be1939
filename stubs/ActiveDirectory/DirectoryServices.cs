// Stand-in for the members of System.DirectoryServices that the on-premises AD manager calls (DirectoryEntry,
// DirectorySearcher, SearchResult), over Mono's LDAP client (Novell.Directory.Ldap). Mono's own System.DirectoryServices
// hands every value over as a string; here objectGUID and tokenGroups come as byte[], as on Windows, and found entries'
// DNs have their attribute types in upper case (CN=...,DC=...), as Active Directory writes them.
// Paths are LDAP://host[:port][/DN]. One connection per server and credentials, bound with them (anonymous without), is
// made on first use and kept for every later operation: Mono's LDAP client can end the process when connections are made
// and dropped one after another.
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text.RegularExpressions;
using Novell.Directory.Ldap;

namespace System.DirectoryServices
{
    public class DirectoryEntry : IDisposable
    {
        private static readonly string[] BinaryAttributes = { "objectGUID", "tokenGroups" };
        private static readonly Dictionary<string, LdapConnection> Connections = new Dictionary<string, LdapConnection>();

        public DirectoryEntry(string path) : this(path, null, null)
        {
        }

        public DirectoryEntry(string path, string username, string password)
        {
            Username = username;
            Password = password;
            var serverAndDn = path.Substring(path.IndexOf("://", StringComparison.Ordinal) + 3).Split(new[] { '/' }, 2);
            Server = serverAndDn[0];
            DistinguishedName = serverAndDn.Length > 1 ? serverAndDn[1] : "";
        }

        public string Name => DistinguishedName == "" ? Server : DistinguishedName.Split(',')[0];

        public PropertyCollection Properties { get; } = new PropertyCollection();

        internal string Server { get; }

        internal string DistinguishedName { get; }

        internal string Username { get; }

        internal string Password { get; }

        /// <summary>Loads the named attributes (operational ones too) of the entry into Properties.</summary>
        public void RefreshCache(string[] propertyNames)
        {
            // A missing entry leaves the named properties empty in this stub, while
            // System.DirectoryServices throws a COMException.
            var entry = Search(DistinguishedName, LdapConnection.SCOPE_BASE, "(objectClass=*)", propertyNames).FirstOrDefault();
            foreach (var name in propertyNames)
            {
                Properties[name].Clear();
                Properties[name].AddRange(entry?.Properties[name] ?? new PropertyValueCollection());
            }
        }

        /// <summary>
        /// Nothing is released here; the shared connection stays open, while
        /// System.DirectoryServices frees the entry's bind on Dispose.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>The entries under this one (or the server's default search base) that match the LDAP filter.</summary>
        internal List<SearchResult> Search(string filter, params string[] attributes)
        {
            return Search(DistinguishedName, LdapConnection.SCOPE_SUB, filter, attributes.Any() ? attributes : new[] { "*", "memberOf" });
        }

        internal DirectoryEntry Child(string distinguishedName)
        {
            return new DirectoryEntry("LDAP://" + Server + "/" + distinguishedName, Username, Password);
        }

        internal void Bind()
        {
            Connection();
        }

        /// <summary>The kept connection for this entry's server and credentials, made anew when there is none or it was lost.</summary>
        private LdapConnection Connection()
        {
            lock (Connections)
            {
                var key = Server + "\n" + Username + "\n" + Password;
                if (!Connections.TryGetValue(key, out var connection) || !connection.Connected)
                {
                    Connections[key] = connection = Connect();
                }
                return connection;
            }
        }

        private LdapConnection Connect()
        {
            var connection = new LdapConnection();
            var hostAndPort = Server.Split(':');
            connection.Connect(hostAndPort[0], hostAndPort.Length > 1 ? int.Parse(hostAndPort[1]) : 389);
            if (!string.IsNullOrEmpty(Username))
            {
                connection.Bind(3, Username, Password);
            }
            return connection;
        }

        private List<SearchResult> Search(string searchBase, int scope, string filter, string[] attributes)
        {
            var connection = Connection();
            lock (connection)
            {
                var results = new List<SearchResult>();
                var entries = connection.Search(searchBase, scope, filter, attributes, false);
                while (entries.hasMore())
                {
                    var entry = entries.next();
                    var result = new SearchResult(Child(Regex.Replace(entry.DN, @"(^|,)([A-Za-z][\w-]*)=", x => x.Groups[1].Value + x.Groups[2].Value.ToUpperInvariant() + "=")));
                    foreach (LdapAttribute attribute in entry.getAttributeSet())
                    {
                        var binary = BinaryAttributes.Contains(attribute.Name, StringComparer.OrdinalIgnoreCase);
                        result.Properties[attribute.Name].AddRange(binary
                            ? attribute.ByteValueArray.Select(x => (object)(byte[])(Array)x)
                            : attribute.StringValueArray);
                    }
                    results.Add(result);
                }
                return results;
            }
        }
    }

    public class DirectorySearcher : IDisposable
    {
        public DirectoryEntry SearchRoot { get; set; }

        public string Filter { get; set; } = "(objectClass=*)";

        public StringCollection PropertiesToLoad { get; } = new StringCollection();

        public SearchResult FindOne()
        {
            return SearchRoot.Search(Filter, PropertiesToLoad.Cast<string>().ToArray()).FirstOrDefault();
        }

        public void Dispose()
        {
        }
    }

    public class SearchResult
    {
        private readonly DirectoryEntry _entry;

        internal SearchResult(DirectoryEntry entry)
        {
            _entry = entry;
        }

        public PropertyCollection Properties { get; } = new PropertyCollection();

        public DirectoryEntry GetDirectoryEntry()
        {
            return _entry;
        }
    }

    /// <summary>Values by attribute name (any case); a missing attribute has no values.</summary>
    public class PropertyCollection
    {
        private readonly Dictionary<string, PropertyValueCollection> _values = new Dictionary<string, PropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

        public PropertyValueCollection this[string propertyName] =>
            _values.TryGetValue(propertyName, out var values) ? values : _values[propertyName] = new PropertyValueCollection();
    }

    public class PropertyValueCollection : List<object>
    {
    }
}
