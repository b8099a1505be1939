// Stand-in for SharePoint Online CSOM (2010 workflows), kept in memory: the workflow associations of a list (its
// "workflowAssociations" in the state: id and name of each).
using System;
using System.Linq;
using Stubs.SharePoint;

namespace Microsoft.SharePoint.Client.Workflow
{
    public class WorkflowAssociation : ClientObject
    {
        private readonly Func<SharePointState, ListData> _list;

        internal WorkflowAssociation(ClientRuntimeContext context, Func<SharePointState, object> resolve, Func<SharePointState, ListData> list)
            : base(context, resolve)
        {
            _list = list;
        }

        public string Name
        {
            get { return Get((WorkflowAssociationData w) => w.Name); }
        }

        public void DeleteObject()
        {
            Context.Enqueue(state =>
            {
                _list(state).WorkflowAssociations.Remove(Require<WorkflowAssociationData>(state));
                state.Changed = true;
            });
        }
    }

    public class WorkflowAssociationCollection : ClientObjectCollection<WorkflowAssociation>
    {
        private readonly Func<SharePointState, ListData> _list;

        internal WorkflowAssociationCollection(ClientRuntimeContext context, Func<SharePointState, ListData> list)
            : base(context, state => list(state)?.WorkflowAssociations, data => new WorkflowAssociation(context, state => data, list))
        {
            _list = list;
        }

        public WorkflowAssociation this[int index]
        {
            get { return new WorkflowAssociation(Context, state => _list(state)?.WorkflowAssociations.ElementAtOrDefault(index), _list); }
        }

        public WorkflowAssociation GetByName(string name)
        {
            return new WorkflowAssociation(Context, state => _list(state)?.WorkflowAssociations.Find(w => w.Name == name), _list);
        }
    }
}
