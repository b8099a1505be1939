/*
 * Removes workflow associations from lists in the current web. Each entry names a list by title,
 * after variable replacement, and optionally a workflow title; without a title, the first
 * association on the list is removed. Entries are processed one by one, and an exception for one
 * entry is swallowed so the remaining entries still run.
 */
namespace TemplateManager.BLL.Actions
{
    using Microsoft.SharePoint.Client;
    using System;
    using System.Collections.Generic;

    [Serializable]
    public class RemoveWorkflowAction : SiteProvisioningAction
    {

        [System.Xml.Serialization.XmlElementAttribute("Workflow")]
        public Workflow[] Worklows { get; set; }

        protected override object Execute(ActionUtils actionUtils)
        {
            foreach (Workflow workflow in Worklows)
            {
                try
                {
                    Web web = actionUtils.Web;

                    // Get list
                    string listName = actionUtils.ReplaceVariables(workflow.ListName);
                    List list = web.Lists.GetByTitle(listName);

                    // Get Workflows
                    var workflows = list.WorkflowAssociations;
                    // All associations are loaded first so that Count can show whether there is
                    // anything to remove.
                    actionUtils.Context.Load(workflows);

                    // Execute Query
                    actionUtils.Context.ExecuteQueryRetry();

                    // Get first workflow
                    if (workflows.Count > 0)
                    {
                        var associatedWorkflow = workflows[0];
                        // A non-empty title replaces the first association with a lookup by name.
                        if (workflow.WorkflowTitle != null && workflow.WorkflowTitle != "")
                        {
                            associatedWorkflow = workflows.GetByName(workflow.WorkflowTitle);
                        }
                        if (associatedWorkflow != null)
                        {
                            // Deleting, updating the list and running the query happen per entry,
                            // so earlier removals persist even if a later entry fails.
                            associatedWorkflow.DeleteObject();
                            list.Update();
                            actionUtils.Context.ExecuteQueryRetry();
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            return null;
        }

        [Serializable]
        public class Workflow
        {
            [System.Xml.Serialization.XmlAttributeAttribute("listname")]
            public string ListName { get; set; }
            
            [System.Xml.Serialization.XmlAttributeAttribute("workflowTitle")]
            public string WorkflowTitle { get; set; }
        }
    }
}
