// Stand-in for the XACML.NET library (Lagash.Xacml.Core), which no package registry serves:
// only the policy members that the AuthorizationSubscriber reads, as plain classes that WCF can fill.
using System.Collections.Generic;

namespace Lagash.Xacml.Core.Policy
{
    public class PolicyDocumentReadWrite
    {
        public PolicyElementReadWrite Policy { get; set; }
    }

    public class PolicyElementReadWrite
    {
        public string Id { get; set; }
        public TargetElementReadWrite Target { get; set; }
    }

    public class TargetElementReadWrite
    {
        public TargetItemsBaseReadWrite Subjects { get; set; }
        public TargetItemsBaseReadWrite Resources { get; set; }
        public TargetItemsBaseReadWrite Actions { get; set; }
    }

    public class TargetItemsBaseReadWrite
    {
        public List<TargetItemBaseReadWrite> ItemsList { get; set; }
    }

    public class TargetItemBaseReadWrite
    {
        public List<TargetMatchBaseReadWrite> Match { get; set; }
    }

    public class TargetMatchBaseReadWrite
    {
        public AttributeValueElementReadWrite AttributeValue { get; set; }
        public AttributeReferenceReadWrite AttributeReference { get; set; }
    }

    public class AttributeValueElementReadWrite
    {
        public string Contents { get; set; }
    }

    public class AttributeReferenceReadWrite
    {
        public string AttributeId { get; set; }
    }
}
