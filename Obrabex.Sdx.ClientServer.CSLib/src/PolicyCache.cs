/*
 * Keeps the client's local copy of encoded policies, keyed by policy id, with the next refresh
 * time, the synchronisation version and account details. Update merges a server
 * SynchronisationUpdate and reports whether anything changed. Find and FindAndDecode look up a
 * policy by the type name that Policy maps from a policy class. XML serialisation goes through the
 * _x_Policies array, since the dictionary itself is marked XmlIgnore.
 */
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace Obrabex.Sdx.ClientServer.CSLib
{
    [Serializable]
    [XmlInclude(typeof(Policy))]
    public class PolicyCache
    {
        public DateTime RefreshAfterUtc { get; set; }
        public SynchronisationVersion Version { get; set; }
        public UserAccountInfo AccountInformation { get; set; }

        [XmlIgnore] public Dictionary<string, EncodedPolicy> Policies = new Dictionary<string, EncodedPolicy>();

        /// <summary>
        /// A new cache is due for refresh at once, and its "~" settings version makes the first
        /// Update carrying any other settings version report a change.
        /// </summary>
        public PolicyCache()
        {
            RefreshAfterUtc = DateTime.UtcNow;
            Version = new SynchronisationVersion {SettingsVersion = "~"};
        }

        public bool Update(SynchronisationUpdate update)
        {
            bool changed = false;

            // Every listed removal and every new policy sets changed, even when the id was absent
            // or the data is the same; a new policy with an existing id replaces it.
            if (update.RemovePolicyIds != null)
            {
                foreach (string id in update.RemovePolicyIds)
                {
                    Policies.Remove(id);
                    changed = true;
                }
            }
            if (update.NewPolicies != null)
            {
                foreach (EncodedPolicy newPolicy in update.NewPolicies)
                {
                    Policies.Remove(newPolicy.Id);
                    Policies.Add(newPolicy.Id, newPolicy);
                    changed = true;
                }
            }

            DateTime oldRefresh = RefreshAfterUtc;
            RefreshAfterUtc = update.RefreshAfterUtc;

            // The next refresh stays at least one minute ahead, so an update with a past time
            // yields now plus one minute.
            if(RefreshAfterUtc < DateTime.UtcNow.AddMinutes(1))
            {
                RefreshAfterUtc = DateTime.UtcNow.AddMinutes(1);
            }

            // Refresh times count as changed only when they differ by more than one second once
            // both are normalised to UTC wall-clock values.
            if (Math.Abs(toUnspecifiedUtc(oldRefresh).Subtract(toUnspecifiedUtc(RefreshAfterUtc)).TotalSeconds) > 1)
            {
                changed = true;
            }

            // Only the policies and settings versions decide the change, but the whole version
            // object, including account and EE versions and options, is replaced.
            if (Version.PoliciesVersion != update.Version.PoliciesVersion || Version.SettingsVersion != update.Version.SettingsVersion)
            {
                changed = true;
            }
            Version = update.Version;

            // A null AccountInformation keeps the stored one.
            if (update.AccountInformation != null)
            {
                AccountInformation = update.AccountInformation;
            }

            return changed;
        }


        /// <summary>
        /// Unspecified values are taken as UTC already and others are converted; the copy drops
        /// Kind and sub-millisecond ticks, so a Utc value and the same instant as Unspecified
        /// compare equal.
        /// </summary>
        static DateTime toUnspecifiedUtc(DateTime dateToChange)
        {
            DateTime utc = dateToChange.Kind == DateTimeKind.Unspecified ? dateToChange : dateToChange.ToUniversalTime();
            return new DateTime(utc.Year, utc.Month, utc.Day, utc.Hour, utc.Minute, utc.Second, utc.Millisecond);
        }

        public T FindAndDecode<T>() where T : Policy
        {
            string policyType = Policy.GetPolicyTypeFromType(typeof(T));

            if (!string.IsNullOrEmpty(policyType))
            {
                // The lazy chain deserialises only the first policy of the requested type; if none
                // is found, or the type has no policy-type name, the result is null.
                return Policies.Values.Where<EncodedPolicy>(p => p.PolicyType == policyType).Select(p => new {p, s = new XmlSerializer(typeof(T))}).Select(@t => (T) @t.s.Deserialize(new MemoryStream(@t.p.Data))).FirstOrDefault();
            }

            return (null);
        }

        public EncodedPolicy Find<T>() where T : Policy
        {
            string policyType = Policy.GetPolicyTypeFromType(typeof(T));

            if (!string.IsNullOrEmpty(policyType))
            {
                return Policies.Values.Where<EncodedPolicy>(p => p.PolicyType == policyType).FirstOrDefault<EncodedPolicy>();
            }

            return (null);
        }

        public string[] GetActiveIds()
        {
            string[] ret = new string[Policies.Count];
            Policies.Keys.CopyTo(ret, 0);
            return (ret);
        }

        /// <summary>
        /// Array copy of the policies for XML; the setter replaces all entries, and a repeated Id
        /// makes Dictionary.Add throw.
        /// </summary>
        [XmlArray("Policies")]
        [XmlArrayItem("Policy", Type = typeof(EncodedPolicy))]
        public EncodedPolicy[] _x_Policies
        {
            get
            {
                EncodedPolicy[] ret = new EncodedPolicy[Policies.Count];
                Policies.Values.CopyTo(ret, 0);
                return (ret);
            }
            set
            {
                Policies.Clear();
                foreach (EncodedPolicy policy in value)
                {
                    Policies.Add(policy.Id, policy);
                }
            }
        }
    }
}
