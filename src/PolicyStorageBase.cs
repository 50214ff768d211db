using System.Collections.Generic;

using Lagash.Xacml.Core.Policy;

namespace MinoTia.Security.Authorization.AuthorizationSubscriber
{
    internal abstract partial class PolicyStorageBase
    {
        protected Dictionary<string, string>[] GetSubjects(PolicyElementReadWrite policyElement)
        {
            return GetItems(policyElement.Target.Subjects);
        }
        protected Dictionary<string, string>[] GetResources(PolicyElementReadWrite policyElement)
        {
            return GetItems(policyElement.Target.Resources);
        }
        protected Dictionary<string, string>[] GetActions(PolicyElementReadWrite policyElement)
        {
            return GetItems(policyElement.Target.Actions);
        }

        // one dictionary per target item: each match's attribute id to its attribute value
        private static Dictionary<string, string>[] GetItems(TargetItemsBaseReadWrite targetItems)
        {
            List<Dictionary<string, string>> items = new List<Dictionary<string, string>>();
            foreach (TargetItemBaseReadWrite targetItem in targetItems.ItemsList)
            {
                Dictionary<string, string> item = new Dictionary<string, string>();
                foreach (TargetMatchBaseReadWrite match in targetItem.Match)
                {
                    item[match.AttributeReference.AttributeId] = match.AttributeValue.Contents;
                }
                items.Add(item);
            }
            return items.ToArray();
        }
    }
}
