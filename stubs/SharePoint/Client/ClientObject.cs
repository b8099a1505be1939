// Stand-in for SharePoint Online CSOM, kept in memory: the base of the client objects. An object is a path
// to its data in the tenant state (a resolver, run again at each use); Load records which properties were asked.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Stubs.SharePoint;

namespace Microsoft.SharePoint.Client
{
    public class ClientObject
    {
        private readonly Func<SharePointState, object> _resolve;
        private readonly HashSet<string> _loaded = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>The retrievals of the Loads run so far (RefreshLoad asks for them again).</summary>
        private readonly List<LambdaExpression> _retrievals = new List<LambdaExpression>();
        private bool _loadedAll;
        private string _missingTypeName;
        private string _missingMessage;

        internal ClientObject(ClientRuntimeContext context, Func<SharePointState, object> resolve)
        {
            Context = context;
            _resolve = resolve;
        }

        public ClientRuntimeContext Context { get; }

        /// <summary>Makes a client object of type T (each has a constructor taking the context and a resolver).</summary>
        internal static T Create<T>(ClientRuntimeContext context, Func<SharePointState, object> resolve) where T : ClientObject
        {
            return (T)Activator.CreateInstance(typeof(T), BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null,
                new object[] { context, resolve }, null);
        }

        /// <summary>Null until a request loaded the object; then whether it does not exist on the server.</summary>
        public bool? ServerObjectIsNull { get; private set; }

        public bool IsPropertyAvailable(string propertyName)
        {
            if (ServerObjectIsNull != false)
            {
                return false;
            }
            if (_loaded.Contains(propertyName))
            {
                return true;
            }
            PropertyInfo property = GetType().GetProperty(propertyName);
            return _loadedAll && property != null && !typeof(ClientObject).IsAssignableFrom(property.PropertyType);
        }

        internal Func<SharePointState, object> Resolver
        {
            get { return _resolve; }
        }

        internal object Resolve(SharePointState state)
        {
            return _resolve(state);
        }

        /// <summary>The object's data; throws when it does not exist (like reading a property that was not loaded).</summary>
        internal TData Data<TData>(SharePointState state) where TData : class
        {
            TData data = _resolve(state) as TData;
            if (data == null)
            {
                throw new InvalidOperationException("The property or field has not been initialized. It has not been requested or the request has not been executed. It may need to be explicitly requested.");
            }
            return data;
        }

        /// <summary>The object's data for a write; throws a ServerException when it does not exist.</summary>
        internal TData Require<TData>(SharePointState state) where TData : class
        {
            TData data = _resolve(state) as TData;
            if (data == null)
            {
                throw new ServerException(_missingMessage ?? "The object does not exist.", _missingTypeName ?? "Microsoft.SharePoint.Client.ResourceNotFoundException");
            }
            return data;
        }

        /// <summary>Reads from the object's data in a request of its own.</summary>
        internal TResult Get<TData, TResult>(Func<TData, TResult> read) where TData : class
        {
            return Context.Run(state => read(Data<TData>(state)));
        }

        internal TResult Get<TData, TResult>(Func<SharePointState, TData, TResult> read) where TData : class
        {
            return Context.Run(state => read(state, Data<TData>(state)));
        }

        /// <summary>
        /// Makes a lookup (GetByName, GetById, ...) fail the request with a ServerException when its object is
        /// missing, as CSOM does; without this a missing object only gives ServerObjectIsNull = true.
        /// </summary>
        internal T FailWhenMissing<T>(T lookup, string serverErrorTypeName, string message) where T : ClientObject
        {
            lookup._missingTypeName = serverErrorTypeName;
            lookup._missingMessage = message;
            Context.Enqueue(state =>
            {
                lookup.Require<object>(state);
                lookup.ServerObjectIsNull = false;
            });
            return lookup;
        }

        /// <summary>
        /// Makes a Load of an object reached by its url or id (a file, folder or item), or a method on it, fail the
        /// request when the object is missing; a Load of its Exists alone does not fail.
        /// </summary>
        internal T FailLoadWhenMissing<T>(T lookup, string serverErrorTypeName, string message) where T : ClientObject
        {
            lookup._missingTypeName = serverErrorTypeName;
            lookup._missingMessage = message;
            return lookup;
        }

        /// <summary>Loads again, at the next ExecuteQuery, the properties that earlier Loads asked for.</summary>
        public void RefreshLoad()
        {
            Context.Enqueue(state => LoadFrom(state, _retrievals.ToArray(), false));
        }

        /// <summary>Runs a queued Load: sets ServerObjectIsNull and records the loaded properties.</summary>
        internal void LoadFrom(SharePointState state, LambdaExpression[] retrievals, bool remember = true)
        {
            if (remember)
            {
                _retrievals.AddRange(retrievals);
            }
            bool onlyExists = retrievals.Length > 0 && retrievals.All(r => (r.Body as MemberExpression ?? (r.Body as UnaryExpression)?.Operand as MemberExpression)?.Member.Name == "Exists");
            object data = _missingTypeName != null && !onlyExists ? Require<object>(state) : _resolve(state);
            ServerObjectIsNull = data == null;
            if (data == null)
            {
                return;
            }
            if (retrievals.Length == 0)
            {
                _loadedAll = true;
            }
            foreach (LambdaExpression retrieval in retrievals)
            {
                MarkLoaded(state, retrieval.Body, retrieval.Parameters[0]);
            }
        }

        internal void MarkLoadedAll()
        {
            ServerObjectIsNull = false;
            _loadedAll = true;
        }

        private void MarkLoaded(SharePointState state, Expression body, ParameterExpression parameter)
        {
            while (body.NodeType == ExpressionType.Convert || body.NodeType == ExpressionType.ConvertChecked)
            {
                body = ((UnaryExpression)body).Operand;
            }
            MemberExpression member = body as MemberExpression;
            if (member != null)
            {
                if (member.Expression == parameter)
                {
                    _loaded.Add(member.Member.Name);
                    // A client object property (w => w.ParentWeb) is loaded too: whether it exists.
                    if ((member.Member as PropertyInfo)?.GetValue(this) is ClientObject child)
                    {
                        child.ServerObjectIsNull = child.Resolve(state) == null;
                    }
                    return;
                }
                // A chain (s => s.RootWeb.Id): load the member on the object the rest of the chain reaches.
                MarkLoaded(state, member.Expression, parameter);
                ClientObject owner = Expression.Lambda(member.Expression, parameter).Compile().DynamicInvoke(this) as ClientObject;
                if (owner != null)
                {
                    owner.ServerObjectIsNull = owner.Resolve(state) == null;
                    owner._loaded.Add(member.Member.Name);
                }
                return;
            }
            MethodCallExpression call = body as MethodCallExpression;
            if (call != null && call.Method.Name == "get_Item" && call.Arguments.Count == 1 && call.Arguments[0] is ConstantExpression)
            {
                // An indexer (i => i["Field"]): the field counts as a loaded property.
                _loaded.Add(Convert.ToString(((ConstantExpression)call.Arguments[0]).Value));
            }
        }
    }

    /// <summary>A collection of client objects, enumerated from the current state.</summary>
    public class ClientObjectCollection<T> : ClientObject, IEnumerable<T> where T : ClientObject
    {
        private readonly Func<SharePointState, IEnumerable<object>> _items;
        private readonly Func<object, T> _item;

        /// <param name="items">the data of the items, or null when the collection's owner does not exist</param>
        /// <param name="item">makes the client object for one item's data</param>
        internal ClientObjectCollection(ClientRuntimeContext context, Func<SharePointState, IEnumerable<object>> items, Func<object, T> item)
            : base(context, items)
        {
            _items = items;
            _item = item;
        }

        public int Count
        {
            get { return Context.Run(state => Items(state).Count()); }
        }

        public IEnumerator<T> GetEnumerator()
        {
            List<T> items = Context.Run(state => Items(state).Select(data =>
            {
                T item = _item(data);
                item.MarkLoadedAll();
                return item;
            }).ToList());
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal IEnumerable<object> Items(SharePointState state)
        {
            return Data<IEnumerable<object>>(state);
        }

        /// <summary>A lookup in the collection that fails the request when nothing matches.</summary>
        internal T Find<TData>(Func<TData, bool> match, string serverErrorTypeName, string message) where TData : class
        {
            T lookup = Create<T>(Context, state => _items(state)?.OfType<TData>().FirstOrDefault(match));
            return FailWhenMissing(lookup, serverErrorTypeName, message);
        }
    }
}
