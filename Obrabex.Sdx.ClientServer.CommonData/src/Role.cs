/*
 * Defines role and feature URIs and the rules over them: which roles are valid, calculated or
 * federation relevant, and how the Admin > PowerUser > Auditor > Creator > User chain expands up
 * or down. It also reduces a role set to its highest members. Validity is checked against
 * AllRoles, which reflection builds from the public static readonly string fields, so adding such
 * a field makes it valid. Static initializers run in text order before the static constructor,
 * which then fills the lookup sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Obrabex.Sdx.ClientServer.CommonData
{
	public static class Role
	{
		public static bool IsFederationRelevant(string role)
		{
			return s_fedRelevant.Contains(role);
		}

		public static bool IsCalculated(string role)
		{
			// A case-sensitive substring test, so feature tokens count as calculated just like the
			// calculated roles.
			return role != null && (role.Contains("/role/calculated/") || role.Contains("/feature/"));
		}


		public static bool IsValid(string role)
		{
			// Exact, case-sensitive match against AllRoles.
			return role != null && s_rolesHash.Contains(role);
		}


		/// <summary>
		/// Repeats are kept: Admin and User together yield User twice.
		/// </summary>
		public static IEnumerable<string> Expand(IEnumerable<string> role)
		{
			foreach (string r in role)
			{
				foreach (string x in Expand(r))
				{
					yield return x;
				}
			}
		}

		public static IEnumerable<string> InverseExpand(IEnumerable<string> role)
		{
			foreach (string r in role)
			{
				foreach (string x in InverseExpand(r))
				{
					yield return x;
				}
			}
		}


		/// <summary>
		/// Yields the role, then every role above it in the chain; Admin and roles outside the
		/// chain yield only themselves.
		/// </summary>
		public static IEnumerable<string> InverseExpand(string role)
		{
			yield return role;

			if (role == PowerUser)
			{
				yield return Admin;
			}
			else if (role == Auditor)
			{
				yield return Admin;
                yield return PowerUser;
			}
			else if (role == Creator)
			{
				yield return Admin;
                yield return PowerUser;
                yield return Auditor;
			}
            else if (role == User)
            {
                yield return Admin;
                yield return PowerUser;
                yield return Auditor;
                yield return Creator;
            }
		}

		/// <summary>
		/// Yields the role, then every role below it, e.g. Auditor gives Auditor, Creator, User;
		/// roles outside the chain yield only themselves.
		/// </summary>
		public static IEnumerable<string> Expand(string role)
		{
			yield return role;

			if (role == Admin)
			{
				yield return PowerUser;
				yield return Auditor;
				yield return Creator;
				yield return User;
			}
			else if (role == PowerUser)
			{
				yield return Auditor;
				yield return Creator;
				yield return User;
			}
			else if (role == Auditor)
			{
				yield return Creator;
				yield return User;
			}
			else if (role == Creator)
			{
				yield return User;
			}
		}



		/// <summary>
		/// Drops roles covered by a higher one present, then drops calculated and feature entries
		/// except LimitedUser, any unknown string and null. For example, {Auditor, Creator, User}
		/// becomes {Auditor}. {Admin, Inviter, User} becomes {Admin}, since Admin also covers
		/// Inviter even though Expand does not yield it.
		/// </summary>
		public static HashSet<string> Optimize(IEnumerable<string> roles)
		{
			HashSet<string> res = new HashSet<string>(roles);

			bool ad = false;
			bool inv = false;
			bool auds = false;
			bool crs = false;
			bool users = false;

			// Each flag marks the role it removes below: ad removes PowerUser, auds removes
			// Auditor, inv removes Inviter, users removes Creator, and crs removes User.
			if (res.Contains(Admin))
			{
				crs = true;
				users = auds = inv = ad = ad = true;
			}

			if (res.Contains(PowerUser))
			{
				users = auds = crs = true;
			}

			if (res.Contains(Auditor))
			{
				crs = users = true;
			}

			if (res.Contains(Creator))
			{
				crs = true;
			}

			if (ad)
			{
				res.Remove(PowerUser);
			}

			if (auds)
			{
				res.Remove(Auditor);
			}

			if (inv)
			{
				res.Remove(Inviter);
			}

			if (users)
			{
				res.Remove(Creator);
			}

			if (crs)
			{
				res.Remove(User);
			}

			res.RemoveWhere(x => (IsCalculated(x) && x != Calculated_LimitedUser) || !IsValid(x));
			return res;
		}



		/// <summary>
		/// The string type test skips string[] fields such as AllRoles itself.
		/// </summary>
		private static string[] getAllRoles()
		{
			var res = new List<string>();
			foreach (FieldInfo fi in typeof(Role).GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy))         
			{
				if (fi.IsInitOnly && fi.FieldType == typeof(string)) 
				{
					res.Add((string)fi.GetValue(null));
				}
			}

			return res.ToArray();
		}


		// Server Based Identity Roles
		public static readonly string User = "http://sdx.obrabex.com/identity/v1/claims/role/user";
		public static readonly string Creator = "http://sdx.obrabex.com/identity/v1/claims/role/creator";
		public static readonly string Auditor = "http://sdx.obrabex.com/identity/v1/claims/role/auditor";
		public static readonly string PowerUser = "http://sdx.obrabex.com/identity/v1/claims/role/powerUser";
		public static readonly string Admin = "http://sdx.obrabex.com/identity/v1/claims/role/admin";
		public static readonly string Helpdesk = "http://sdx.obrabex.com/identity/v1/claims/role/helpdesk";
		public static readonly string Gateway = "http://sdx.obrabex.com/identity/v1/claims/role/gateway";
		public static readonly string Inviter = "http://sdx.obrabex.com/identity/v1/claims/role/inviter";
		public static readonly string Partner = "http://sdx.obrabex.com/identity/v1/claims/role/partner";
		public static readonly string BillingManager = "http://sdx.obrabex.com/identity/v1/claims/role/billingManager";
		public static readonly string SharedAccount = "http://sdx.obrabex.com/identity/v1/claims/role/sharedAccount";
		public static readonly string Workspace = "http://sdx.obrabex.com/identity/v1/claims/role/workspace";
		public static readonly string GroupMailbox = "http://sdx.obrabex.com/identity/v1/claims/role/groupMailbox";
		public static readonly string Foreign = "http://sdx.obrabex.com/identity/v1/claims/role/foreign";

		// Calculated Roles - Query Only
		public static readonly string Calculated_Expired = "http://sdx.obrabex.com/identity/v1/claims/role/calculated/expired";
		public static readonly string Calculated_PersonalUser = "http://sdx.obrabex.com/identity/v1/claims/role/calculated/personalUser";
		public static readonly string Calculated_OrganizationalUser = "http://sdx.obrabex.com/identity/v1/claims/role/calculated/organizationalUser";
		public static readonly string Calculated_PaidAccount = "http://sdx.obrabex.com/identity/v1/claims/role/calculated/paidAccount";
		public static readonly string Calculated_SubscriberAccount = "http://sdx.obrabex.com/identity/v1/claims/role/calculated/subscriberAccount";
		public static readonly string Calculated_TrialAccount = "http://sdx.obrabex.com/identity/v1/claims/role/calculated/trialAccount";
		public static readonly string Calculated_Staff = "http://sdx.obrabex.com/identity/v1/claims/role/calculated/staff";
		public static readonly string Calculated_RootHelpDesk = "http://sdx.obrabex.com/identity/v1/claims/role/calculated/rootHelpdesk";
		public static readonly string Calculated_CanNewWebMail = "http://sdx.obrabex.com/identity/v1/claims/role/calculated/canNewWebMail";
		public static readonly string Calculated_LimitedUser = "http://sdx.obrabex.com/identity/v1/claims/role/calculated/limitedUser";
		public static readonly string Calculated_Root = "http://sdx.obrabex.com/identity/v1/claims/role/calculated/root";
		public static readonly string Calculated_GatewayDecrypt = "http://sdx.obrabex.com/identity/v1/claims/role/calculated/gatewayDecrypt";
		public static readonly string Calculated_RootGateway = "http://sdx.obrabex.com/identity/v1/claims/role/calculated/rootGateway";
		public static readonly string Calculated_ReducedPrivileges = "http://sdx.obrabex.com/identity/v1/claims/role/calculated/reduced";
		public static readonly string Calculated_StaffPackageAccess = "http://sdx.obrabex.com/identity/v1/claims/role/calculated/staffPackageAccess";
		public static readonly string Calculated_PartnerPackageAccess = "http://sdx.obrabex.com/identity/v1/claims/role/calculated/partnerPackageAccess";
		public static readonly string Calculated_ViaGateway = "http://sdx.obrabex.com/identity/v1/claims/role/calculated/viaGateway";
		public static readonly string Calculated_ViaRootGateway = "http://sdx.obrabex.com/identity/v1/claims/role/calculated/viaRootGateway";
		public static readonly string Calculated_Rbp = "http://sdx.obrabex.com/identity/v1/claims/role/calculated/rbp";

		// Feature Based 'Tokens'
		public static readonly string Feature_Billing = "http://sdx.obrabex.com/feature/billing";
		public static readonly string Feature_OrgStructure = "http://sdx.obrabex.com/feature/orgStructure";
		public static readonly string Feature_DebugServer = "http://sdx.obrabex.com/feature/debugServer";
		public static readonly string Feature_Gateway = "http://sdx.obrabex.com/feature/gateway";
		public static readonly string Feature_Workspace = "http://sdx.obrabex.com/feature/workspace";
		/// <summary>
		/// This value ends with a slash, and IsValid compares whole strings, so only the exact form
		/// with the slash is known.
		/// </summary>
		public static readonly string Feature_Branding = "http://sdx.obrabex.com/feature/branding/";
		public static readonly string Feature_GatewayDecryption = "http://sdx.obrabex.com/feature/gatewayDecryption";
		public static readonly string Feature_SSOOverride = "http://sdx.obrabex.com/feature/ssoOverride";
		public static readonly string Feature_Reporting = "http://sdx.obrabex.com/feature/reporting";
		public static readonly string Feature_SharedAccounts = "http://sdx.obrabex.com/feature/sharedAccounts";

		/// <summary>
		/// Must stay below every role field: initializers run in text order, so a field declared
		/// after this line would still be null when read.
		/// </summary>
		public static readonly string[] AllRoles = getAllRoles();

		/// <summary>
		/// The static constructor loads this into s_fedRelevant, where any repeated entry collapses
		/// into one.
		/// </summary>
		public static readonly string[] FederationRelevantRoles = new string[] {
	Calculated_LimitedUser, Workspace, Gateway, Calculated_GatewayDecrypt,
	Admin, PowerUser, Auditor, User, Creator,
	Calculated_GatewayDecrypt, Calculated_TrialAccount, Foreign, Calculated_OrganizationalUser
};

		private static readonly HashSet<string> s_rolesHash;
		private static readonly HashSet<string> s_fedRelevant;

		/// <summary>
		/// Runs after all field initializers, so AllRoles and FederationRelevantRoles are already
		/// filled.
		/// </summary>
		static Role()
		{
			s_rolesHash = new HashSet<string>();
			foreach (string r in AllRoles)
			{
				s_rolesHash.Add(r);
			}

			s_fedRelevant = new HashSet<string>(FederationRelevantRoles);
		}
	}
}
