using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;

using Lagash.Xacml.Core.Policy;
using Xunit;

namespace MinoTia.Security.Authorization.AuthorizationSubscriber.Tests
{
    // Each notification goes to the SQL Server stand-in, run in this process on db/Authorization.sql.
    // In the items and the expected calls, {0} {1} are roles, {2} {3} tasks and {4} {5} operations.
    public class NotificationTests
    {
        private static readonly object[] Ids =
        {
            "10000000-0000-0000-0000-000000000001", "10000000-0000-0000-0000-000000000002",
            "20000000-0000-0000-0000-000000000001", "20000000-0000-0000-0000-000000000002",
            "30000000-0000-0000-0000-000000000001", "30000000-0000-0000-0000-000000000002"
        };

        static NotificationTests()
        {
            SqlServer.Program.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Authorization.sql"), 14330);
        }

        [Theory]
        [InlineData("ClearAll", "", "AUTHZ_CLEAR_ALL_POLICIES")]
        [InlineData("AddRole", "S:roleId={0},roleName=Admins|S:roleId={1},roleName=Users", "AUTHZ_INS_ROLE @ID={0}, @NAME=Admins|AUTHZ_INS_ROLE @ID={1}, @NAME=Users")]
        [InlineData("DeleteRole", "S:roleId={0}|S:roleId={1}", "AUTHZ_DEL_ROLE @ID={0}|AUTHZ_DEL_ROLE @ID={1}")]
        [InlineData("UpdateRole", "S:roleId={0},roleName=Admins|S:roleId={1},roleName=Users", "AUTHZ_UPD_ROLE @ID={0}, @NAME=Admins|AUTHZ_UPD_ROLE @ID={1}, @NAME=Users")]
        [InlineData("AddTask", "A:taskId={2},taskName=Edit|A:taskId={3},taskName=View", "AUTHZ_INS_ACTION @ID={2}, @NAME=Edit, @IS_GROUP=1|AUTHZ_INS_ACTION @ID={3}, @NAME=View, @IS_GROUP=1")]
        [InlineData("DeleteTask", "A:taskId={2}|A:taskId={3}", "AUTHZ_DEL_ACTION @ID={2}|AUTHZ_DEL_ACTION @ID={3}")]
        [InlineData("UpdateTask", "A:taskId={2},taskName=Edit|A:taskId={3},taskName=View", "AUTHZ_UPD_ACTION @ID={2}, @NAME=Edit|AUTHZ_UPD_ACTION @ID={3}, @NAME=View")]
        [InlineData("AddOperation", "A:operationId={4},operationName=Read|A:operationId={5},operationName=Write", "AUTHZ_INS_ACTION @ID={4}, @NAME=Read, @IS_GROUP=0|AUTHZ_INS_ACTION @ID={5}, @NAME=Write, @IS_GROUP=0")]
        [InlineData("DeleteOperation", "A:operationId={4}|A:operationId={5}", "AUTHZ_DEL_ACTION @ID={4}|AUTHZ_DEL_ACTION @ID={5}")]
        [InlineData("UpdateOperation", "A:operationId={4},operationName=Read|A:operationId={5},operationName=Write", "AUTHZ_UPD_ACTION @ID={4}, @NAME=Read|AUTHZ_UPD_ACTION @ID={5}, @NAME=Write")]
        [InlineData("AssignOperations", "A:operationId={4}|A:taskId={2}|A:operationId={5}", "AUTHZ_INS_ACTION_GROUP @GROUP_ID={2}, @ACTION_ID={4}|AUTHZ_INS_ACTION_GROUP @GROUP_ID={2}, @ACTION_ID={5}")]
        [InlineData("DeassignOperations", "A:operationId={4}|A:taskId={2}|A:operationId={5}", "AUTHZ_DEL_ACTION_GROUP @GROUP_ID={2}, @ACTION_ID={4}|AUTHZ_DEL_ACTION_GROUP @GROUP_ID={2}, @ACTION_ID={5}")]
        [InlineData("GrantPermission", "S:roleId={0}|R:resourceRoot=docs,resourceExtension=pdf|A:actionId={4}|A:actionId={5}", "AUTHZ_INS_POLICY @RESOURCE_ROOT=docs, @RESOURCE_EXTENSION=pdf, @ROLE_ID={0}, @ACTION_ID={4}|AUTHZ_INS_POLICY @RESOURCE_ROOT=docs, @RESOURCE_EXTENSION=pdf, @ROLE_ID={0}, @ACTION_ID={5}")]
        [InlineData("RevokePermission", "S:roleId={0}|R:resourceRoot=docs,resourceExtension=pdf|A:actionName=Read|A:actionName=Write", "AUTHZ_DEL_POLICY_BY_ACTIONNAME @RESOURCE_ROOT=docs, @RESOURCE_EXTENSION=pdf, @ROLE_ID={0}, @ACTION_NAME=Read|AUTHZ_DEL_POLICY_BY_ACTIONNAME @RESOURCE_ROOT=docs, @RESOURCE_EXTENSION=pdf, @ROLE_ID={0}, @ACTION_NAME=Write")]
        [InlineData("InsertPermissionForResourceAndOperation", "S:roleId={0}|R:resourceRoot=docs,resourceExtension=pdf|A:actionId={4}|A:actionId={5}", "AUTHZ_INS_POLICY @RESOURCE_ROOT=docs, @RESOURCE_EXTENSION=pdf, @ROLE_ID={0}, @ACTION_ID={4}|AUTHZ_INS_POLICY @RESOURCE_ROOT=docs, @RESOURCE_EXTENSION=pdf, @ROLE_ID={0}, @ACTION_ID={5}")]
        [InlineData("DeletePermissionForResourceAndOperation", "S:roleId={0}|R:resourceRoot=docs,resourceExtension=pdf|A:actionId={4}|A:actionId={5}", "AUTHZ_DEL_POLICY @RESOURCE_ROOT=docs, @RESOURCE_EXTENSION=pdf, @ROLE_ID={0}, @ACTION_ID={4}|AUTHZ_DEL_POLICY @RESOURCE_ROOT=docs, @RESOURCE_EXTENSION=pdf, @ROLE_ID={0}, @ACTION_ID={5}")]
        [InlineData("ClearPermissionsForResource", "R:resourceRoot=docs,resourceExtension=pdf|R:resourceRoot=images,resourceExtension=png", "AUTHZ_CLEAR_PERMISSIONS_FOR_RESOURCE @RESOURCE_ROOT=docs, @RESOURCE_EXTENSION=pdf|AUTHZ_CLEAR_PERMISSIONS_FOR_RESOURCE @RESOURCE_ROOT=images, @RESOURCE_EXTENSION=png")]
        [InlineData("AssignUser", "S:userId=alice,roleId={0}|S:userId=bob,roleId={1}", "AUTHZ_INS_USER_ROLE @USER_ID=alice, @ROLE_ID={0}|AUTHZ_INS_USER_ROLE @USER_ID=bob, @ROLE_ID={1}")]
        [InlineData("DeassignUser", "S:userId=alice,roleId={0}|S:userId=bob,roleId={1}", "AUTHZ_DEL_USER_ROLE @USER_ID=alice, @ROLE_ID={0}|AUTHZ_DEL_USER_ROLE @USER_ID=bob, @ROLE_ID={1}")]
        public void NotificationCallsTheProcedures(string policyId, string items, string calls)
        {
            SqlServer.Program.Calls.Clear();

            new AuthorizationSubscriber().Notification(Document(policyId, items));

            Assert.Equal(string.Format(calls, Ids).Split('|'), SqlServer.Program.Calls);
        }

        [Theory]
        [InlineData("Unknown", "S:roleId={0},roleName=Admins", typeof(NotSupportedException))]
        [InlineData("AddRole", "S:roleId={0}", typeof(KeyNotFoundException))]
        public void FailedNotificationIsTracedThrownAndCallsNothing(string policyId, string items, Type thrown)
        {
            SqlServer.Program.Calls.Clear();
            StringWriter log = new StringWriter();
            TextWriterTraceListener listener = new TextWriterTraceListener(log);
            Trace.Listeners.Add(listener);
            try
            {
                Assert.Throws(thrown, () => new AuthorizationSubscriber().Notification(Document(policyId, items)));
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }

            Assert.Contains(thrown.FullName, log.ToString());
            Assert.Empty(SqlServer.Program.Calls);
        }

        [Fact]
        public void ServiceHostPassesNotificationOn()
        {
            SqlServer.Program.Calls.Clear();
            Uri address = new Uri("http://localhost:14331/AuthorizationSubscriber");
            ServiceHost host = new ServiceHost(typeof(AuthorizationSubscriber));
            host.AddServiceEndpoint(typeof(IAuthorizationSubscriber), new BasicHttpBinding(), address);
            host.Open();
            try
            {
                ChannelFactory<IAuthorizationSubscriber> factory = new ChannelFactory<IAuthorizationSubscriber>(new BasicHttpBinding(), new EndpointAddress(address));
                factory.CreateChannel().Notification(Document("AddRole", "S:roleId={0},roleName=Admins|S:roleId={1},roleName=Users"));
                factory.Close();
            }
            finally
            {
                host.Close();
            }

            Assert.Equal(string.Format("AUTHZ_INS_ROLE @ID={0}, @NAME=Admins|AUTHZ_INS_ROLE @ID={1}, @NAME=Users", Ids).Split('|'), SqlServer.Program.Calls);
        }

        // items: Kind:attributeId=value,attributeId=value|..., Kind S for a subject, R a resource, A an action
        private static PolicyDocumentReadWrite Document(string policyId, string items)
        {
            TargetElementReadWrite target = new TargetElementReadWrite();
            target.Subjects = new TargetItemsBaseReadWrite { ItemsList = new List<TargetItemBaseReadWrite>() };
            target.Resources = new TargetItemsBaseReadWrite { ItemsList = new List<TargetItemBaseReadWrite>() };
            target.Actions = new TargetItemsBaseReadWrite { ItemsList = new List<TargetItemBaseReadWrite>() };
            foreach (string item in string.Format(items, Ids).Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                TargetItemBaseReadWrite targetItem = new TargetItemBaseReadWrite { Match = new List<TargetMatchBaseReadWrite>() };
                foreach (string match in item.Substring(2).Split(','))
                {
                    string[] attribute = match.Split('=');
                    targetItem.Match.Add(new TargetMatchBaseReadWrite
                    {
                        AttributeReference = new AttributeReferenceReadWrite { AttributeId = attribute[0] },
                        AttributeValue = new AttributeValueElementReadWrite { Contents = attribute[1] }
                    });
                }
                TargetItemsBaseReadWrite kind = item[0] == 'S' ? target.Subjects : item[0] == 'R' ? target.Resources : target.Actions;
                kind.ItemsList.Add(targetItem);
            }
            return new PolicyDocumentReadWrite { Policy = new PolicyElementReadWrite { Id = policyId, Target = target } };
        }
    }
}
