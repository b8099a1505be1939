// Stand-in for SharePoint Online CSOM, kept in memory: tenant properties (storage entities) of an app catalog web, kept
// as SharePoint keeps them: a JSON object of key -> { Value, Description, Comment } in the web's property bag entry
// "storageentitiesindex". Web.SetStorageEntity and Web.GetStorageEntity are written as extension methods here.
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Stubs.SharePoint;

namespace Microsoft.SharePoint.Client
{
    public class StorageEntity : ClientObject
    {
        internal StorageEntity(ClientRuntimeContext context, Func<SharePointState, object> resolve) : base(context, resolve)
        {
        }

        public string Value
        {
            get { return Get((JObject e) => (string)e["Value"]); }
        }

        public string Description
        {
            get { return Get((JObject e) => (string)e["Description"]); }
        }

        public string Comment
        {
            get { return Get((JObject e) => (string)e["Comment"]); }
        }

        internal static JObject Index(WebData web)
        {
            string index;
            return web.AllProperties.TryGetValue("storageentitiesindex", out index) && !string.IsNullOrEmpty(index) ? JObject.Parse(index) : new JObject();
        }
    }

    public static class StorageEntityExtensions
    {
        /// <summary>Sets a tenant property at the next ExecuteQuery; only an app or a tenant admin may, on an app catalog.</summary>
        public static void SetStorageEntity(this Web web, string key, string value, string description, string comments)
        {
            web.Context.Enqueue(state =>
            {
                var data = web.Require<WebData>(state);
                var caller = web.Context.Caller;
                if (!caller.IsApp && state.FindUser(caller.LoginName)?.IsTenantAdmin != true || TenantSettings.AppCatalog(state)?.RootWeb != data)
                {
                    throw new ServerUnauthorizedAccessException();
                }
                var index = StorageEntity.Index(data);
                index[key] = new JObject { ["Value"] = value, ["Description"] = description, ["Comment"] = comments };
                data.AllProperties["storageentitiesindex"] = index.ToString(Newtonsoft.Json.Formatting.None);
                state.Changed = true;
            });
        }

        /// <summary>A tenant property (ServerObjectIsNull when there is none).</summary>
        public static StorageEntity GetStorageEntity(this Web web, string key)
        {
            return new StorageEntity(web.Context, state => web.Resolve(state) is WebData data ? StorageEntity.Index(data)[key] as JObject : null);
        }
    }
}
