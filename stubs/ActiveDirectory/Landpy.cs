// Stand-in for the members of Landpy.ActiveDirectory (not served) that the on-premises AD managers call: an operator
// for a domain (host[:port] of the directory), objects found by GUID, and queries by filter expressions, over the
// System.DirectoryServices stand-in beside it. Active Directory evaluates the matching rule LDAP_MATCHING_RULE_IN_CHAIN
// (memberOf:1.2.840.113556.1.4.1941:=DN, membership through nested groups) itself; slapd does not know it, so Is
// expands it here: to the group and every group nested in it, found through their memberOf.
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using Landpy.ActiveDirectory.Core;
using Landpy.ActiveDirectory.Core.Filter.Expression;
using Landpy.ActiveDirectory.Entity.Object;

namespace Landpy.ActiveDirectory.Core
{
    public interface IADOperator
    {
        OperatorInfo GetOperatorInfo();
    }

    public class OperatorInfo
    {
        public string OperateDomainName { get; set; }
    }

    public class ADOperator : IADOperator
    {
        private readonly string _domainName;

        public ADOperator(string userLoginName, string password, string domainName)
        {
            _domainName = domainName;
            Root = new DirectoryEntry("LDAP://" + domainName, userLoginName, password);
            SecurityIdentifier.Register(Root);
        }

        internal DirectoryEntry Root { get; }

        public OperatorInfo GetOperatorInfo()
        {
            return new OperatorInfo { OperateDomainName = _domainName };
        }

        internal IEnumerable<ADObject> Find(string filter)
        {
            return Root.Search(filter).Select(ADObject.Read).ToList();
        }
    }
}

namespace Landpy.ActiveDirectory.Core.Filter.Expression
{
    public abstract class Filter
    {
        internal abstract string Build(ADOperator adOperator);
    }

    public class And : Filter
    {
        private readonly Filter[] _filters;

        public And(params Filter[] filters)
        {
            _filters = filters;
        }

        internal override string Build(ADOperator adOperator)
        {
            return "(&" + string.Concat(_filters.Select(x => x.Build(adOperator))) + ")";
        }
    }

    public class Is : Filter
    {
        private const string InChain = ":1.2.840.113556.1.4.1941:";
        private readonly string _attribute;
        private readonly string _value;

        public Is(string attribute, string value)
        {
            _attribute = attribute;
            _value = value;
        }

        internal override string Build(ADOperator adOperator)
        {
            if (!_attribute.EndsWith(InChain))
            {
                return "(" + _attribute + "=" + Escape(_value) + ")";
            }
            var attribute = _attribute.Substring(0, _attribute.Length - InChain.Length);
            var groups = new List<string> { _value };
            for (var i = 0; i < groups.Count; i++)
            {
                groups.AddRange(adOperator.Find("(&(objectClass=group)(memberOf=" + Escape(groups[i]) + "))")
                    .Select(x => x.DistinguishedName).Where(x => !groups.Contains(x, StringComparer.OrdinalIgnoreCase)));
            }
            return "(|" + string.Concat(groups.Select(x => "(" + attribute + "=" + Escape(x) + ")")) + ")";
        }

        internal static string Escape(string value)
        {
            return value.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
        }
    }

    public class IsUser : Filter
    {
        internal override string Build(ADOperator adOperator)
        {
            return "(objectClass=user)";
        }
    }
}

namespace Landpy.ActiveDirectory.Entity.Object
{
    public class ADObject
    {
        public string DistinguishedName { get; private set; }

        public string Name { get; private set; }

        public string DisplayName { get; private set; }

        public Guid ObjectGuid { get; private set; }

        public string ObjectSid { get; private set; }

        public static ADObject FindOneByObjectGUID(IADOperator adOperator, Guid objectGuid)
        {
            var escaped = string.Concat(objectGuid.ToByteArray().Select(x => "\\" + x.ToString("x2")));
            return ((ADOperator)adOperator).Find("(objectGUID=" + escaped + ")").FirstOrDefault();
        }

        internal static ADObject Read(SearchResult entry)
        {
            string Value(string name) => entry.Properties[name].FirstOrDefault() as string;
            var objectClasses = entry.Properties["objectClass"].Cast<string>().ToList();
            var adObject = objectClasses.Contains("user", StringComparer.OrdinalIgnoreCase)
                ? new UserObject { Email = Value("mail"), SAMAccountName = Value("sAMAccountName"), MsDS_PrincipalName = Value("msDS-PrincipalName") }
                : objectClasses.Contains("group", StringComparer.OrdinalIgnoreCase) ? new GroupObject() : new ADObject();
            adObject.DistinguishedName = entry.GetDirectoryEntry().DistinguishedName;
            adObject.Name = Value("cn");
            adObject.DisplayName = Value("displayName");
            var guid = entry.Properties["objectGUID"].FirstOrDefault() as byte[];
            adObject.ObjectGuid = guid == null ? Guid.Empty : new Guid(guid);
            adObject.ObjectSid = Value("objectSid");
            return adObject;
        }
    }

    public class GroupObject : ADObject
    {
    }

    public class UserObject : ADObject
    {
        public string Email { get; internal set; }

        public string SAMAccountName { get; internal set; }

        public string MsDS_PrincipalName { get; internal set; }
    }
}

namespace Landpy.ActiveDirectory.Entity.Query
{
    public static class ADObjectQuery
    {
        public static IEnumerable<ADObject> List(IADOperator adOperator, Filter filter)
        {
            return ((ADOperator)adOperator).Find(filter.Build((ADOperator)adOperator));
        }
    }
}
