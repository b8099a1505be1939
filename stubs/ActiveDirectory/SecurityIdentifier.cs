// Stand-in for Windows' translation of a domain SID to its account (SecurityIdentifier.Translate(typeof(NTAccount)),
// answered by the domain controller through LSA), which Mono does only for well-known SIDs. Code that names
// SecurityIdentifier gets this type (it is in the global namespace, which comes before imported namespaces); it holds a
// System.Security.Principal.SecurityIdentifier, from which it converts. Translate looks the SID up (objectSid) in
// the directories this process has opened (PrincipalContext, ADOperator) and gives DOMAIN\sAMAccountName, DOMAIN being
// the first DC of the entry's DN in upper case; other SIDs go to Mono's own translation.
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Security.Principal;

public sealed class SecurityIdentifier
{
    internal static readonly Dictionary<string, DirectoryEntry> Directories = new Dictionary<string, DirectoryEntry>();
    private readonly System.Security.Principal.SecurityIdentifier _sid;

    public SecurityIdentifier(string sddlForm) : this(new System.Security.Principal.SecurityIdentifier(sddlForm))
    {
    }

    public SecurityIdentifier(byte[] binaryForm, int offset) : this(new System.Security.Principal.SecurityIdentifier(binaryForm, offset))
    {
    }

    private SecurityIdentifier(System.Security.Principal.SecurityIdentifier sid)
    {
        _sid = sid;
    }

    public string Value => _sid.Value;

    public IdentityReference Translate(Type targetType)
    {
        if (targetType == typeof(NTAccount))
        {
            List<DirectoryEntry> directories;
            lock (Directories)
            {
                directories = Directories.Values.ToList();
            }
            foreach (var directory in directories)
            {
                var entry = directory.Search("(objectSid=" + Value + ")", "sAMAccountName").FirstOrDefault();
                if (entry != null)
                {
                    var domain = entry.GetDirectoryEntry().DistinguishedName.Split(',').First(x => x.StartsWith("DC=")).Substring(3);
                    return new NTAccount(domain.ToUpperInvariant(), (string)entry.Properties["sAMAccountName"][0]);
                }
            }
        }
        return _sid.Translate(targetType);
    }

    internal static void Register(DirectoryEntry directory)
    {
        lock (Directories)
        {
            Directories[directory.Server] = new DirectoryEntry("LDAP://" + directory.Server, directory.Username, directory.Password);
        }
    }

    public override string ToString() => Value;

    public override bool Equals(object obj) => obj is SecurityIdentifier other && other.Value == Value;

    public override int GetHashCode() => Value.GetHashCode();

    public static implicit operator SecurityIdentifier(System.Security.Principal.SecurityIdentifier sid) => sid == null ? null : new SecurityIdentifier(sid);
}
