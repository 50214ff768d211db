/*
 * Receives a policy document over WCF, picks a storage handler from the policy's Id, and persists
 * the change by calling named stored procedures through the handler's db field. Notification asks
 * PolicyStorageBuilder for a new PolicyStorageBase subclass matching the Id, then passes it the
 * Policy element. Each subclass reads subjects, actions or resources from that element as arrays
 * of string dictionaries, and issues one procedure call per entry or per combination of entries.
 * Every handler writes the exception message to Trace and rethrows; Notification then logs the
 * whole exception chain before rethrowing again. No state is kept between notifications, because
 * each call builds a new handler, which in turn constructs a new DB.
 */
using System;
using System.ServiceModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Data.SqlClient;
using System.Data;

using MinoTia.Security.Authorization.DataUtil;
using Lagash.Xacml.Core.Policy;


namespace MinoTia.Security.Authorization.AuthorizationSubscriber
{
    /// <summary>
    /// XmlSerializerFormat makes WCF serialize the contract with XmlSerializer instead of
    /// DataContractSerializer, so PolicyDocumentReadWrite travels in its XML-serializable shape.
    /// </summary>
    [XmlSerializerFormat, ServiceContract(Namespace = "urn:minotia.ro:security:authorization:authorizationsubscriber")]
    public interface IAuthorizationSubscriber
	{
        /// <summary>
        /// IsOneWay is false, so the sender waits for a reply, and an exception rethrown by the
        /// implementation comes back to it as a fault rather than being dropped.
        /// </summary>
        [OperationContract(IsOneWay = false, Action = "urn:minotia.ro:security:authorization:authorizationsubscriber:Notification", ReplyAction = "*")]
        void Notification(PolicyDocumentReadWrite policyDocumentReadWrite);
	}
	public class AuthorizationSubscriber : IAuthorizationSubscriber
	{
	    /// <summary>
	    /// Dispatches on Policy.Id and stores Policy. A null document or null Policy raises a
	    /// NullReferenceException, which is logged and rethrown like any other failure.
	    /// </summary>
	    public void Notification(PolicyDocumentReadWrite policyDocumentReadWrite)
		{
			try
			{
				// An Id with no matching handler throws NotSupportedException here, before any
				// database call is made.
				PolicyStorageBase policyStorage = PolicyStorageBuilder.CreatePolicyStorage(policyDocumentReadWrite.Policy.Id);
				policyStorage.SavePolicy(policyDocumentReadWrite.Policy);
			}
			catch (Exception ex)
			{
				LogError(ex);
				// A bare throw keeps the original stack trace, so the caller's fault and the Trace
				// output describe the same failure point.
				throw;
			}
		}

		/// <summary>
		/// Writes one block per exception and recurses into InnerException. A chain of three nested
		/// exceptions therefore writes three blocks, outermost first, and the recursion stops at
		/// the first null inner exception.
		/// </summary>
		private static void LogError(Exception ex)
		{
			// The line of 20 '=' characters and the local timestamp separate one logged failure
			// from the next in the trace output.
			Trace.WriteLine("".PadLeft(20, '=') + " " + DateTime.Now + "\r\n");
			Trace.WriteLine(ex.GetType() + ":\r\n" + ex.Message + ":\r\n" + ex.StackTrace);
			if (ex.InnerException != null)
				LogError(ex.InnerException);
		}
	}

    #region private classes
    internal abstract partial class PolicyStorageBase
    {
        /// <summary>
        /// Assigned once in the constructor and shared by every procedure call a handler makes, so
        /// all the rows of one notification go through the same instance.
        /// </summary>
        protected DB db;
        public PolicyStorageBase()
        {
            db = new DB();
        }
        /// <summary>
        /// Receives the Policy element from Notification. Implementations read from it only through
        /// GetSubjects, GetActions or GetResources, and ClearAll ignores it.
        /// </summary>
        public abstract void SavePolicy(PolicyElementReadWrite policyElement);
    }
    internal class PolicyStorageBuilder
    {
        /// <summary>
        /// Maps a policy Id to a new handler instance. Matching is exact and case-sensitive, so
        /// "addrole" does not match "AddRole". A null Id matches no case and reaches the default
        /// branch.
        /// </summary>
        public static PolicyStorageBase CreatePolicyStorage(string policyId)
        {
            PolicyStorageBase policy = null;
            switch (policyId)
            {
                case "ClearAll": policy = new ClearAllPolicyStorage(); break;
				case "AddRole": policy = new AddRolePolicyStorage(); break;
				case "DeleteRole": policy = new DeleteRolePolicyStorage(); break;
				case "UpdateRole": policy = new UpdateRolePolicyStorage(); break;
				case "AddTask": policy = new AddTaskPolicyStorage(); break;
				case "DeleteTask": policy = new DeleteTaskPolicyStorage(); break;
				case "UpdateTask": policy = new UpdateTaskPolicyStorage(); break;
				case "AddOperation": policy = new AddOperationPolicyStorage(); break;
				case "DeleteOperation": policy = new DeleteOperationPolicyStorage(); break;
				case "UpdateOperation": policy = new UpdateOperationPolicyStorage(); break;
				case "AssignOperations": policy = new AssignOperationsPolicyStorage(); break;
				case "DeassignOperations": policy = new DeassignOperationsPolicyStorage(); break;
				case "GrantPermission": policy = new GrantPermissionPolicyStorage(); break;
				case "RevokePermission": policy = new RevokePermissionPolicyStorage(); break;
				case "InsertPermissionForResourceAndOperation": policy = new InsertPermissionForResourceAndOperationPolicyStorage(); break;
				case "DeletePermissionForResourceAndOperation": policy = new DeletePermissionForResourceAndOperationPolicyStorage(); break;
				case "ClearPermissionsForResource": policy = new ClearPermissionsForResourcePolicyStorage(); break;
				case "AssignUser": policy = new AssignUserPolicyStorage(); break;
				case "DeassignUser": policy = new DeassignUserPolicyStorage(); break;
				// Throwing here means the null initial value of policy is never returned.
				default: throw new NotSupportedException("Policy '" + policyId + "' is not supported.");
            }
            return policy;
        }
    }

    internal class ClearAllPolicyStorage : PolicyStorageBase
    {
        /// <summary>
        /// Ignores the policy element entirely: one call to AUTHZ_CLEAR_ALL_POLICIES, with null
        /// passed where the procedure parameters would go.
        /// </summary>
        public override void SavePolicy(PolicyElementReadWrite policyElement)
        {
			try
			{
				this.db.ExecuteNonQuery(
					"AUTHZ_CLEAR_ALL_POLICIES",
					null);
			}
			catch (Exception e)
			{
				Trace.WriteLine(e.Message);
				throw;
			}
        }
    }
    internal class AddRolePolicyStorage : PolicyStorageBase
    {
        public override void SavePolicy(PolicyElementReadWrite policyElement)
        {
			try
			{
				// Each role entry must hold "roleId" and "roleName". A missing key throws
				// KeyNotFoundException, and an id that is not a GUID string throws
				// FormatException.
				Dictionary<string, string>[] rolesCollection = GetSubjects(policyElement);
				// One pair of SqlParameter objects is reused for every row; only their Value
				// changes on each pass.
				SqlParameter sqlparId = new SqlParameter("ID", SqlDbType.UniqueIdentifier);
				SqlParameter sqlparName = new SqlParameter("NAME", SqlDbType.NVarChar);
				// Rows are written one call at a time, and nothing in this method undoes rows
				// already written when a later entry fails. An empty array makes no calls.
				foreach (Dictionary<string, string> role in rolesCollection)
				{
					sqlparId.Value = new Guid(role["roleId"]);
					sqlparName.Value = role["roleName"];
					this.db.ExecuteNonQuery(
						"AUTHZ_INS_ROLE",
						sqlparId,
						sqlparName);
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine(e.Message);
				throw;
			}
        }
    }
    internal class DeleteRolePolicyStorage : PolicyStorageBase
    {
        public override void SavePolicy(PolicyElementReadWrite policyElement)
        {
			try
			{
				// Only "roleId" is read, so a role entry without "roleName" is still accepted for
				// deletion.
				Dictionary<string, string>[] rolesCollection = GetSubjects(policyElement);
				SqlParameter sqlparId = new SqlParameter("ID", SqlDbType.UniqueIdentifier);
				foreach (Dictionary<string, string> role in rolesCollection)
				{
					sqlparId.Value = new Guid(role["roleId"]);
					this.db.ExecuteNonQuery(
						"AUTHZ_DEL_ROLE",
						sqlparId);
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine(e.Message);
				throw;
			}
        }
    }
    internal class UpdateRolePolicyStorage : PolicyStorageBase
    {
        public override void SavePolicy(PolicyElementReadWrite policyElement)
        {
			try
			{
				// Same entry shape as AddRole, but each entry goes to AUTHZ_UPD_ROLE keyed by the
				// converted GUID.
				Dictionary<string, string>[] rolesCollection = GetSubjects(policyElement);
				SqlParameter sqlparId = new SqlParameter("ID", SqlDbType.UniqueIdentifier);
				SqlParameter sqlparName = new SqlParameter("NAME", SqlDbType.NVarChar);
				foreach (Dictionary<string, string> role in rolesCollection)
				{
					sqlparId.Value = new Guid(role["roleId"]);
					sqlparName.Value = role["roleName"];
					this.db.ExecuteNonQuery(
						"AUTHZ_UPD_ROLE",
						sqlparId,
						sqlparName);
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine(e.Message);
				throw;
			}
        }
    }
    internal class AddTaskPolicyStorage : PolicyStorageBase
    {
        public override void SavePolicy(PolicyElementReadWrite policyElement)
        {
			try
			{
				// Tasks and operations share AUTHZ_INS_ACTION; entries here are read through the
				// "taskId" and "taskName" keys.
				Dictionary<string, string>[] tasksCollection = GetActions(policyElement);
				SqlParameter sqlparId = new SqlParameter("ID", SqlDbType.UniqueIdentifier);
				SqlParameter sqlparName = new SqlParameter("NAME", SqlDbType.NVarChar);
				SqlParameter sqlparIsGroup = new SqlParameter("IS_GROUP", SqlDbType.Bit);
				// IS_GROUP set to true marks the inserted action as a task.
				// AddOperationPolicyStorage sends false to the same procedure.
				sqlparIsGroup.Value = true;
				foreach (Dictionary<string, string> task in tasksCollection)
				{
					sqlparId.Value = new Guid(task["taskId"]);
					sqlparName.Value = task["taskName"];
					this.db.ExecuteNonQuery(
						"AUTHZ_INS_ACTION",
						sqlparId,
						sqlparName,
						sqlparIsGroup);
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine(e.Message);
				throw;
			}
        }
    }
    internal class DeleteTaskPolicyStorage : PolicyStorageBase
    {
        public override void SavePolicy(PolicyElementReadWrite policyElement)
        {
			try
			{
				// Uses the shared AUTHZ_DEL_ACTION procedure; only the "taskId" key distinguishes
				// this from DeleteOperation.
				Dictionary<string, string>[] tasksCollection = GetActions(policyElement);
				SqlParameter sqlparId = new SqlParameter("ID", SqlDbType.UniqueIdentifier);
				foreach (Dictionary<string, string> task in tasksCollection)
				{
					sqlparId.Value = new Guid(task["taskId"]);
					this.db.ExecuteNonQuery(
						"AUTHZ_DEL_ACTION",
						sqlparId);
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine(e.Message);
				throw;
			}
        }
    }
    internal class UpdateTaskPolicyStorage : PolicyStorageBase
    {
        public override void SavePolicy(PolicyElementReadWrite policyElement)
        {
			try
			{
				// No IS_GROUP parameter is sent on update; only the id and the new name reach
				// AUTHZ_UPD_ACTION.
				Dictionary<string, string>[] tasksCollection = GetActions(policyElement);
				SqlParameter sqlparId = new SqlParameter("ID", SqlDbType.UniqueIdentifier);
				SqlParameter sqlparName = new SqlParameter("NAME", SqlDbType.NVarChar);
				foreach (Dictionary<string, string> task in tasksCollection)
				{
					sqlparId.Value = new Guid(task["taskId"]);
					sqlparName.Value = task["taskName"];
					this.db.ExecuteNonQuery(
						"AUTHZ_UPD_ACTION",
						sqlparId,
						sqlparName);
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine(e.Message);
				throw;
			}
        }
    }
    internal class AddOperationPolicyStorage : PolicyStorageBase
    {
        public override void SavePolicy(PolicyElementReadWrite policyElement)
        {
			try
			{
				// Same procedure as AddTask, but entries are read through the "operationId" and
				// "operationName" keys.
				Dictionary<string, string>[] operationsCollection = GetActions(policyElement);
				SqlParameter sqlparId = new SqlParameter("ID", SqlDbType.UniqueIdentifier);
				SqlParameter sqlparName = new SqlParameter("NAME", SqlDbType.NVarChar);
				SqlParameter sqlparIsGroup = new SqlParameter("IS_GROUP", SqlDbType.Bit);
				// false tells AUTHZ_INS_ACTION that each row is a single operation, not a task.
				sqlparIsGroup.Value = false;
				foreach (Dictionary<string, string> operation in operationsCollection)
				{
					sqlparId.Value = new Guid(operation["operationId"]);
					sqlparName.Value = operation["operationName"];
					this.db.ExecuteNonQuery(
						"AUTHZ_INS_ACTION",
						sqlparId,
						sqlparName,
						sqlparIsGroup);
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine(e.Message);
				throw;
			}
        }
    }
    internal class DeleteOperationPolicyStorage : PolicyStorageBase
    {
        public override void SavePolicy(PolicyElementReadWrite policyElement)
        {
			try
			{
				// Each entry must carry "operationId". The same AUTHZ_DEL_ACTION procedure as
				// DeleteTask is called once per entry.
				Dictionary<string, string>[] operationsCollection = GetActions(policyElement);
				SqlParameter sqlparId = new SqlParameter("ID", SqlDbType.UniqueIdentifier);
				foreach (Dictionary<string, string> operation in operationsCollection)
				{
					sqlparId.Value = new Guid(operation["operationId"]);
					this.db.ExecuteNonQuery(
						"AUTHZ_DEL_ACTION",
						sqlparId);
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine(e.Message);
				throw;
			}
        }
    }
    internal class UpdateOperationPolicyStorage : PolicyStorageBase
    {
        public override void SavePolicy(PolicyElementReadWrite policyElement)
        {
			try
			{
				// Mirrors UpdateTask through the "operationId" and "operationName" keys, again
				// with no IS_GROUP value.
				Dictionary<string, string>[] operationsCollection = GetActions(policyElement);
				SqlParameter sqlparId = new SqlParameter("ID", SqlDbType.UniqueIdentifier);
				SqlParameter sqlparName = new SqlParameter("NAME", SqlDbType.NVarChar);
				foreach (Dictionary<string, string> operation in operationsCollection)
				{
					sqlparId.Value = new Guid(operation["operationId"]);
					sqlparName.Value = operation["operationName"];
					this.db.ExecuteNonQuery(
						"AUTHZ_UPD_ACTION",
						sqlparId,
						sqlparName);
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine(e.Message);
				throw;
			}
        }
    }
    internal class AssignOperationsPolicyStorage : PolicyStorageBase
    {
        public override void SavePolicy(PolicyElementReadWrite policyElement)
        {
			try
			{
				Dictionary<string, string>[] actionsCollection = GetActions(policyElement);
				// The group is the first action that has a "taskId" key. If none has one, group
				// stays null, and the first non-group entry throws NullReferenceException when
				// group["taskId"] is read.
				Dictionary<string, string> group = null;
				foreach (Dictionary<string, string> action in actionsCollection)
				{
					// Scanning stops at the first match. A later entry with "taskId" is treated as
					// an operation and must also carry "operationId".
					if (action.ContainsKey("taskId"))
					{
						group = action;
						break;
					}
				}

				SqlParameter sqlparGroupId = new SqlParameter("GROUP_ID", SqlDbType.UniqueIdentifier);
				SqlParameter sqlparActionId = new SqlParameter("ACTION_ID", SqlDbType.UniqueIdentifier);
				foreach (Dictionary<string, string> action in actionsCollection)
				{
					// Dictionary does not override Equals, so this is a reference comparison. It
					// skips exactly the entry chosen as the group. Example: for [task T, op A, op
					// B], AUTHZ_INS_ACTION_GROUP runs twice, as (T, A) and (T, B).
					if (!action.Equals(group))
					{
						// The group id is parsed again on every row; a malformed "taskId"
						// therefore fails on the first operation, before any link is written.
						sqlparGroupId.Value = new Guid(group["taskId"]);
						sqlparActionId.Value = new Guid(action["operationId"]);
						this.db.ExecuteNonQuery(
							"AUTHZ_INS_ACTION_GROUP",
							sqlparGroupId,
							sqlparActionId);
					}
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine(e.Message);
				throw;
			}
        }
    }
    internal class DeassignOperationsPolicyStorage : PolicyStorageBase
    {
        public override void SavePolicy(PolicyElementReadWrite policyElement)
        {
			try
			{
				// Finds the group exactly as AssignOperations does, with the same null-group
				// failure when no entry has "taskId".
				Dictionary<string, string>[] actionsCollection = GetActions(policyElement);
				Dictionary<string, string> group = null;
				foreach (Dictionary<string, string> action in actionsCollection)
				{
					if (action.ContainsKey("taskId"))
					{
						group = action;
						break;
					}
				}

				SqlParameter sqlparGroupId = new SqlParameter("GROUP_ID", SqlDbType.UniqueIdentifier);
				SqlParameter sqlparActionId = new SqlParameter("ACTION_ID", SqlDbType.UniqueIdentifier);
				foreach (Dictionary<string, string> action in actionsCollection)
				{
					// Reference comparison again: every entry other than the chosen group is
					// unlinked from it through AUTHZ_DEL_ACTION_GROUP.
					if (!action.Equals(group))
					{
						sqlparGroupId.Value = new Guid(group["taskId"]);
						sqlparActionId.Value = new Guid(action["operationId"]);
						this.db.ExecuteNonQuery(
							"AUTHZ_DEL_ACTION_GROUP",
							sqlparGroupId,
							sqlparActionId);
					}
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine(e.Message);
				throw;
			}
        }
    }
    internal class GrantPermissionPolicyStorage : PolicyStorageBase
    {
        public override void SavePolicy(PolicyElementReadWrite policyElement)
        {
			try
			{
				// All three collections are read before any write, so a failure while reading them
				// leaves the database untouched.
				Dictionary<string, string>[] resourcesCollection = GetResources(policyElement);
				Dictionary<string, string>[] rolesCollection = GetSubjects(policyElement);
				Dictionary<string, string>[] actionsCollection = GetActions(policyElement);
				SqlParameter sqlparResourceRoot = new SqlParameter("RESOURCE_ROOT", SqlDbType.NVarChar);
				SqlParameter sqlparResourceExtension = new SqlParameter("RESOURCE_EXTENSION", SqlDbType.NVarChar);
				// Here ROLE_ID and ACTION_ID are NVarChar and get the raw strings, with no GUID
				// conversion in this method.
				SqlParameter sqlparRoleId = new SqlParameter("ROLE_ID", SqlDbType.NVarChar);
				SqlParameter sqlparActionId= new SqlParameter("ACTION_ID", SqlDbType.NVarChar);

				// Writes the full cross product, role by resource by action. Example: 2 roles, 3
				// resources and 2 actions make 2 × 3 × 2 = 12 AUTHZ_INS_POLICY calls. If any
				// collection is empty, no call is made.
				foreach (Dictionary<string, string> role in rolesCollection)
				{
					sqlparRoleId.Value = role["roleId"];
					foreach (Dictionary<string, string> resource in resourcesCollection)
					{
						// Every resource entry must hold both "resourceRoot" and
						// "resourceExtension".
						sqlparResourceRoot.Value = resource["resourceRoot"];
						sqlparResourceExtension.Value = resource["resourceExtension"];
						foreach (Dictionary<string, string> action in actionsCollection)
						{
							sqlparActionId.Value = action["actionId"];
							this.db.ExecuteNonQuery(
								"AUTHZ_INS_POLICY",
								sqlparResourceRoot,
								sqlparResourceExtension,
								sqlparRoleId,
								sqlparActionId);
						}
					}
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine(e.Message);
				throw;
			}
        }
    }
    internal class RevokePermissionPolicyStorage : PolicyStorageBase
    {
        public override void SavePolicy(PolicyElementReadWrite policyElement)
        {
			try
			{
				Dictionary<string, string>[] resourcesCollection = GetResources(policyElement);
				Dictionary<string, string>[] rolesCollection = GetSubjects(policyElement);
                Dictionary<string, string>[] actionsCollection = GetActions(policyElement);
				SqlParameter sqlparResourceRoot = new SqlParameter("RESOURCE_ROOT", SqlDbType.NVarChar);
				SqlParameter sqlparResourceExtension = new SqlParameter("RESOURCE_EXTENSION", SqlDbType.NVarChar);
				SqlParameter sqlparRoleId = new SqlParameter("ROLE_ID", SqlDbType.NVarChar);
				// Revoking matches actions by name, through "actionName" and
				// AUTHZ_DEL_POLICY_BY_ACTIONNAME, not by "actionId".
				SqlParameter sqlparActionName = new SqlParameter("ACTION_NAME", SqlDbType.NVarChar);

				// Same cross product as GrantPermission: one delete call per role, resource and
				// action combination.
				foreach (Dictionary<string, string> role in rolesCollection)
				{
					sqlparRoleId.Value = role["roleId"];
					foreach (Dictionary<string, string> resource in resourcesCollection)
					{
						sqlparResourceRoot.Value = resource["resourceRoot"];
						sqlparResourceExtension.Value = resource["resourceExtension"];
						foreach (Dictionary<string, string> action in actionsCollection)
						{
							sqlparActionName.Value = action["actionName"];
							this.db.ExecuteNonQuery(
								"AUTHZ_DEL_POLICY_BY_ACTIONNAME",
								sqlparResourceRoot,
								sqlparResourceExtension,
								sqlparRoleId,
								sqlparActionName);
						}
					}
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine(e.Message);
				throw;
			}
        }
    }
    internal class InsertPermissionForResourceAndOperationPolicyStorage : PolicyStorageBase
    {
        public override void SavePolicy(PolicyElementReadWrite policyElement)
        {
			try
			{
				// Reads the same keys and sends the same AUTHZ_INS_POLICY calls, in the same
				// nested order, as GrantPermissionPolicyStorage.
				Dictionary<string, string>[] resourcesCollection = GetResources(policyElement);
				Dictionary<string, string>[] rolesCollection = GetSubjects(policyElement);
				Dictionary<string, string>[] actionsCollection = GetActions(policyElement);
				SqlParameter sqlparResourceRoot = new SqlParameter("RESOURCE_ROOT", SqlDbType.NVarChar);
				SqlParameter sqlparResourceExtension = new SqlParameter("RESOURCE_EXTENSION", SqlDbType.NVarChar);
				SqlParameter sqlparRoleId = new SqlParameter("ROLE_ID", SqlDbType.NVarChar);
				SqlParameter sqlparActionId= new SqlParameter("ACTION_ID", SqlDbType.NVarChar);

				foreach (Dictionary<string, string> role in rolesCollection)
				{
					sqlparRoleId.Value = role["roleId"];
					foreach (Dictionary<string, string> resource in resourcesCollection)
					{
						sqlparResourceRoot.Value = resource["resourceRoot"];
						sqlparResourceExtension.Value = resource["resourceExtension"];
						foreach (Dictionary<string, string> action in actionsCollection)
						{
							sqlparActionId.Value = action["actionId"];
							this.db.ExecuteNonQuery(
								"AUTHZ_INS_POLICY",
								sqlparResourceRoot,
								sqlparResourceExtension,
								sqlparRoleId,
								sqlparActionId);
						}
					}
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine(e.Message);
				throw;
			}
        }
    }
    internal class DeletePermissionForResourceAndOperationPolicyStorage : PolicyStorageBase
    {
        public override void SavePolicy(PolicyElementReadWrite policyElement)
        {
			try
			{
				// Unlike RevokePermission, actions here are matched by "actionId" through
				// AUTHZ_DEL_POLICY.
				Dictionary<string, string>[] resourcesCollection = GetResources(policyElement);
				Dictionary<string, string>[] rolesCollection = GetSubjects(policyElement);
                Dictionary<string, string>[] actionsCollection = GetActions(policyElement);
				SqlParameter sqlparResourceRoot = new SqlParameter("RESOURCE_ROOT", SqlDbType.NVarChar);
				SqlParameter sqlparResourceExtension = new SqlParameter("RESOURCE_EXTENSION", SqlDbType.NVarChar);
				SqlParameter sqlparRoleId = new SqlParameter("ROLE_ID", SqlDbType.NVarChar);
				SqlParameter sqlparActionId = new SqlParameter("ACTION_ID", SqlDbType.NVarChar);

				// Loop order is role, then resource, then action, so the role value stays fixed
				// while the inner loops vary.
				foreach (Dictionary<string, string> role in rolesCollection)
				{
					sqlparRoleId.Value = role["roleId"];
					foreach (Dictionary<string, string> resource in resourcesCollection)
					{
						sqlparResourceRoot.Value = resource["resourceRoot"];
						sqlparResourceExtension.Value = resource["resourceExtension"];
						foreach (Dictionary<string, string> action in actionsCollection)
						{
							sqlparActionId.Value = action["actionId"];
							this.db.ExecuteNonQuery(
								"AUTHZ_DEL_POLICY",
								sqlparResourceRoot,
								sqlparResourceExtension,
								sqlparRoleId,
								sqlparActionId);
						}
					}
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine(e.Message);
				throw;
			}
        }
    }
    internal class ClearPermissionsForResourcePolicyStorage : PolicyStorageBase
    {
        public override void SavePolicy(PolicyElementReadWrite policyElement)
        {
			try
			{
				// Subjects and actions are not read; each resource's root and extension pair is
				// cleared with one call, whatever roles or actions it had.
				Dictionary<string, string>[] resourcesCollection = GetResources(policyElement);
				SqlParameter sqlparResourceRoot = new SqlParameter("RESOURCE_ROOT", SqlDbType.NVarChar);
				SqlParameter sqlparResourceExtension = new SqlParameter("RESOURCE_EXTENSION", SqlDbType.NVarChar);

				foreach (Dictionary<string, string> resource in resourcesCollection)
				{
					sqlparResourceRoot.Value = resource["resourceRoot"];
					sqlparResourceExtension.Value = resource["resourceExtension"];
					this.db.ExecuteNonQuery(
						"AUTHZ_CLEAR_PERMISSIONS_FOR_RESOURCE",
						sqlparResourceRoot,
						sqlparResourceExtension);
			    }
			}
			catch (Exception e)
			{
				Trace.WriteLine(e.Message);
				throw;
			}
        }
    }
    internal class AssignUserPolicyStorage : PolicyStorageBase
    {
        public override void SavePolicy(PolicyElementReadWrite policyElement)
        {
			try
			{
				// Each subject entry must pair "userId" with "roleId", one user and role link per
				// entry.
				Dictionary<string, string>[] subjectsCollection = GetSubjects(policyElement);
				// USER_ID is VarChar and receives the string as given, while ROLE_ID must parse as
				// a GUID.
				SqlParameter sqlparUserId = new SqlParameter("USER_ID", SqlDbType.VarChar);
				SqlParameter sqlparRoleId = new SqlParameter("ROLE_ID", SqlDbType.UniqueIdentifier);
				foreach (Dictionary<string, string> subject in subjectsCollection)
				{
					sqlparUserId.Value = subject["userId"];
					// Parsing happens per entry, so a bad roleId in the third entry fails after
					// the first two links were already inserted.
					sqlparRoleId.Value = new Guid(subject["roleId"]);
					this.db.ExecuteNonQuery(
						"AUTHZ_INS_USER_ROLE",
						sqlparUserId,
						sqlparRoleId);
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine(e.Message);
				throw;
			}
        }
    }
    internal class DeassignUserPolicyStorage : PolicyStorageBase
    {
        public override void SavePolicy(PolicyElementReadWrite policyElement)
        {
			try
			{
				// Same entry shape as AssignUser; each pair goes to AUTHZ_DEL_USER_ROLE instead.
				Dictionary<string, string>[] subjectsCollection = GetSubjects(policyElement);
				SqlParameter sqlparUserId = new SqlParameter("USER_ID", SqlDbType.VarChar);
				SqlParameter sqlparRoleId = new SqlParameter("ROLE_ID", SqlDbType.UniqueIdentifier);
				foreach (Dictionary<string, string> subject in subjectsCollection)
				{
					sqlparUserId.Value = subject["userId"];
					// A roleId that is not a GUID string throws FormatException here, which the
					// catch block logs and rethrows.
					sqlparRoleId.Value = new Guid(subject["roleId"]);
					this.db.ExecuteNonQuery(
						"AUTHZ_DEL_USER_ROLE",
						sqlparUserId,
						sqlparRoleId);
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine(e.Message);
				throw;
			}
        }
    }
    #endregion
}
