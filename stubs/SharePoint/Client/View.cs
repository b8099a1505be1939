// Stand-in for SharePoint Online CSOM, kept in memory: the views of a list (the state's "views" of a list). The view's
// fields change at ExecuteQuery; a property set (Toolbar) is saved by Update.
using System;
using System.Collections;
using System.Collections.Generic;
using Stubs.SharePoint;

namespace Microsoft.SharePoint.Client
{
    public class View : ClientObject
    {
        private readonly LocalChanges<ViewData> _changes = new LocalChanges<ViewData>();
        private ViewFieldCollection _viewFields;

        internal View(ClientRuntimeContext context, Func<SharePointState, object> resolve) : base(context, resolve)
        {
        }

        public string Toolbar
        {
            get { return _changes.Read(nameof(Toolbar), v => v.Toolbar, Get); }
            set { _changes.Set(nameof(Toolbar), v => v.Toolbar = value); }
        }

        public ViewFieldCollection ViewFields
        {
            get { return _viewFields ?? (_viewFields = new ViewFieldCollection(Context, state => (Resolve(state) as ViewData)?.ViewFields)); }
        }

        public void Update()
        {
            List<Action<ViewData>> writes = _changes.Writes();
            Context.Enqueue(state =>
            {
                ViewData view = Require<ViewData>(state);
                writes.ForEach(write => write(view));
                state.Changed = true;
            });
        }
    }

    public class ViewCollection : ClientObjectCollection<View>
    {
        private readonly Func<SharePointState, List<ViewData>> _views;

        internal ViewCollection(ClientRuntimeContext context, Func<SharePointState, List<ViewData>> views)
            : base(context, views, data => new View(context, ByIdIn(views, ((ViewData)data).Id)))
        {
            _views = views;
        }

        /// <summary>The view with the id; a Load of it fails the request when there is none.</summary>
        public View GetById(Guid guidId)
        {
            return FailLoadWhenMissing(new View(Context, ByIdIn(_views, guidId)), "System.ArgumentException", "The specified view is invalid.");
        }

        private static Func<SharePointState, object> ByIdIn(Func<SharePointState, List<ViewData>> views, Guid id)
        {
            return state => views(state)?.Find(v => v.Id == id);
        }
    }

    /// <summary>The internal names of a view's fields.</summary>
    public class ViewFieldCollection : ClientObject, IEnumerable<string>
    {
        internal ViewFieldCollection(ClientRuntimeContext context, Func<SharePointState, List<string>> fields) : base(context, fields)
        {
        }

        public int Count
        {
            get { return Get((List<string> f) => f.Count); }
        }

        public void Add(string strField)
        {
            Change(fields => fields.Add(strField));
        }

        public void RemoveAll()
        {
            Change(fields => fields.Clear());
        }

        public IEnumerator<string> GetEnumerator()
        {
            return Get((List<string> f) => new List<string>(f)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Runs at ExecuteQuery with no View.Update, unlike SharePoint, where a view's field
        /// changes are saved only by View.Update.
        /// </summary>
        private void Change(Action<List<string>> change)
        {
            Context.Enqueue(state =>
            {
                change(Require<List<string>>(state));
                state.Changed = true;
            });
        }
    }
}
