/*
 * Exposes threat-protection settings, stored as name/value pairs, as typed properties. Each getter
 * looks up a key named after a member of the private Names enum, or that name plus ".Audit". The
 * text is converted on every read, so nothing is cached and a changed Parameters list shows at
 * once. Service locations become absolute URIs, with https assumed when no scheme is given, and
 * audit settings fall back to the main service settings.
 */
using Obrabex.Sdx.ClientServer.CommonData.Search;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Obrabex.Sdx.ClientServer.CommonData.ClientPolicies
{
    [Serializable]
    [PolicyType("ThreatProtection")]
    [XmlRoot(ElementName = "ThreatProtection", Namespace = "http://sdx.obrabex.com/namespace/clientpolicies/1")]
    public class ThreatProtection : Policy , IExpandableTemplate
    {
        public ThreatProtection()
        {
            Parameters = new List<NameValue>();
        }

        public List<NameValue> Parameters { get; set; }

        /// <summary>
        /// Uses an ordinal, case-sensitive search, and the first matching entry wins. A null list
        /// or an unknown name gives null.
        /// </summary>
        private string findParam(string name)
        {
            if (Parameters != null)
            {
                // probably, the list of parameters has 3-4 items, so not much beneficial
                // to build a dictionary for just O(1) lookups.
                var item = Parameters.Find(x => x.Name != null && x.Name.Equals(name));
                if (item != null)
                {
                    return item.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Member names are the actual keys looked up, so renaming a member changes which parameter
        /// is read. WhiteDomainList backs SendDomainWhiteList, and IngestEmails backs UserIngest.
        /// </summary>
        private enum Names
        {
            RbpServiceLocation, RbpServiceName, ConfirmSend, MsgConfirmSend, WhiteDomainList, IngestEmails, Timeout,
            AuditOptions, IngestionStatus, SubjectNormalization, IngestionInterval, IngestionOnSend,
            SuppressErrorsOn, SuppressErrorsCount
        }

        public static Uri NormalizeServiceLocation(string serviceUri)
        {
            if (!string.IsNullOrEmpty(serviceUri))
            {
                if (!serviceUri.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && !serviceUri.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                {
                    return new Uri("https://" + serviceUri, UriKind.Absolute);
                }
                return new Uri(serviceUri, UriKind.Absolute);
            }
            return null;
        }

        private string findParam(ThreatProtection.Names p)
        {
            return findParam(p.ToString());
        }

        public Uri RbpServiceLocation
        {
            get
            {
                var p = findParam(ThreatProtection.Names.RbpServiceLocation);
                if (string.IsNullOrEmpty(p))
                    return null;
                return NormalizeServiceLocation(p);
            }
        }

        /// <summary>
        /// An explicit name wins; otherwise this returns the host of RbpServiceLocation, or null
        /// when neither is set.
        /// </summary>
        public string RbpServiceName
        {
            get
            {
                var p = findParam(ThreatProtection.Names.RbpServiceName);
                if (!string.IsNullOrEmpty(p))
                    return p;
                return RbpServiceLocation?.Host;
            }
        }

        /// <summary>
        /// Reads the key RbpServiceLocation.Audit and falls back to the main location when that key
        /// is missing or empty.
        /// </summary>
        public Uri RbpAuditServiceLocation
        {
            get
            {
                var p = findParam(ThreatProtection.Names.RbpServiceLocation.ToString() + ".Audit");
                if (string.IsNullOrEmpty(p))
                    return RbpServiceLocation;
                return NormalizeServiceLocation(p);
            }
        }

        /// <summary>
        /// Falls back to the audit location's host, which is the main location's host when no audit
        /// location is set.
        /// </summary>
        public string RbpAuditServiceName
        {
            get
            {
                var p = findParam(ThreatProtection.Names.RbpServiceName.ToString() + ".Audit");
                if (!string.IsNullOrEmpty(p))
                    return p;
                return RbpAuditServiceLocation?.Host;
            }
        }

        public bool ConfirmSend
        {
            get
            {
                return XmlConversionHelper.Convert(findParam(Names.ConfirmSend), false, false);
            }
        }

        public string MsgConfirmSend
        {
            get
            {
                return findParam(ThreatProtection.Names.MsgConfirmSend);
            }
        }

        public string SendDomainWhiteList
        {
            get
            {
                return findParam(ThreatProtection.Names.WhiteDomainList);
            }
        }

        public string IngestionStatus
        {
            get
            {
                return findParam(ThreatProtection.Names.IngestionStatus);
            }
        }

        public string SubjectNormalizationPattern
        {
            get
            {
                return findParam(ThreatProtection.Names.SubjectNormalization);
            }
        }

        /// <summary>
        /// Tries a case-insensitive enum parse first, then a plain integer cast. A missing value,
        /// or text that neither accepts, gives RbpAuditOptions.None.
        /// </summary>
        public RbpAuditOptions AuditOptions
        {
            get
            {
                var p = findParam(ThreatProtection.Names.AuditOptions);
                RbpAuditOptions options;
                if (!Enum.TryParse(p, true, out options))
                {
                    int iOptions;
                    if (!int.TryParse(p, out iOptions))
                        return RbpAuditOptions.None;
                    return (RbpAuditOptions)iOptions;
                }
                return options;
            }
        }

        public int UserIngest
        {
            get
            {
                return XmlConversionHelper.Convert(findParam(ThreatProtection.Names.IngestEmails), false, 0);
            }
        }

        /// <summary>
        /// Text is converted by XmlConversionHelper with 40 seconds as the third argument;
        /// IngestionInterval below is read the same way with 2 minutes.
        /// </summary>
        public TimeSpan Timeout
        {
            get
            {
                return XmlConversionHelper.Convert(findParam(ThreatProtection.Names.Timeout), false, TimeSpan.FromSeconds(40));
            }
        }

        public TimeSpan IngestionInterval
        {
            get
            {
                return XmlConversionHelper.Convert(findParam(ThreatProtection.Names.IngestionInterval), false, TimeSpan.FromMinutes(2));
            }
        }

        public int IngestionOnSend
        {
            get
            {
                return XmlConversionHelper.Convert(findParam(ThreatProtection.Names.IngestionOnSend), false, 0);
            }
        }

        public bool SuppressErrorsOn
        {
            get
            {
                return XmlConversionHelper.Convert(findParam(ThreatProtection.Names.SuppressErrorsOn), false, false);
            }
        }

        /// <summary>
        /// Read like the other numeric settings, with 2 passed as the third argument.
        /// </summary>
        public int SuppressErrorsCount
        {
            get
            {
                return XmlConversionHelper.Convert(findParam(ThreatProtection.Names.SuppressErrorsCount), false, 2);
            }
        }

        public void Validate()
        {
        }

        /// <summary>
        /// Copies each entry into a new NameValue; a null list copies as empty.
        /// </summary>
        public object DeepCopy()
        {
            var copy = new ThreatProtection();
            if (Parameters != null)
            {
                foreach (var part in Parameters)
                {
                    copy.Parameters.Add(new NameValue { Name = part.Name, Value = part.Value });
                }
            }
            return copy;
        }

        /// <summary>
        /// Replaces each entry with one whose value is expanded and whose name is kept, so every
        /// getter afterwards sees the expanded text.
        /// </summary>
        public void ExpandTemplate(IExpandVisitor visitor)
        {
            if (Parameters != null)
            {
                for (int i = 0; i < Parameters.Count; i++)
                {
                    Parameters[i] = new NameValue { Name = Parameters[i].Name, Value = visitor.ExpandTemplate(Parameters[i].Value) };
                }
            }
        }
    }
}
