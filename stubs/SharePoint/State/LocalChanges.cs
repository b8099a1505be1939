// Stand-in for SharePoint Online (CSOM), kept in memory: the properties set on a client object, kept on the client
// until its Update sends them (as CSOM does), and read back from the client until then.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Stubs.SharePoint
{
    internal sealed class LocalChanges<TData> where TData : class, new()
    {
        private readonly TData _local = new TData();
        private readonly Dictionary<string, Action<TData>> _writes = new Dictionary<string, Action<TData>>();

        /// <summary>The value set on the client, else the server's (read by fromServer).</summary>
        public T Read<T>(string property, Func<TData, T> read, Func<Func<TData, T>, T> fromServer)
        {
            return _writes.ContainsKey(property) ? read(_local) : fromServer(read);
        }

        public void Set(string property, Action<TData> write)
        {
            write(_local);
            _writes[property] = write;
        }

        /// <summary>The writes set so far, for an Update.</summary>
        public List<Action<TData>> Writes()
        {
            return _writes.Values.ToList();
        }
    }
}
