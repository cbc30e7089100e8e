/*
 * Holds a policy, read and written as XML, that lists mechanisms (DataExchangeMechanism), the
 * rules that choose among them, follow-up rules, scoring settings and display texts, and answers
 * questions about them. Mechanism selection is handed to ActiveDEMHelper together with the
 * Mechanisms and Rules lists. ExecutePostRules then runs PostRules over the resulting
 * ActiveDEMInfo and writes the label, tags and added recipients back into it. Scoring settings
 * feed CreateScoreCalculator, whose limits come from GetScoreTimeout and GetScoreTotalTimeout.
 * Texts are searched by GetDEMText through a chain of increasingly general ids, and by
 * GetDecryptedHeader, which falls back to embedded resource templates.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Text.RegularExpressions;
using Obrabex.Sdx.ClientServer.CommonData.Eval;
using Obrabex.Sdx.Container;
using IContainer = Obrabex.Sdx.Container.IContainer;

namespace Obrabex.Sdx.ClientServer.CommonData.ClientPolicies
{
	[Serializable]
	[PolicyType("DEMPolicy")]
	[XmlRoot(ElementName = "DEMPolicy", Namespace = ClientPolicies.DefaultNamespace)]
	public class DEMPolicy : Policy
	{
		public DEMPolicy()
		{
		}

		/// <summary>
		/// Searched in list order, so FindIndexOfDEM and FindDEM return the first entry of a given
		/// type.
		/// </summary>
		public List<DataExchangeMechanism> Mechanisms = new List<DataExchangeMechanism>();
		/// <summary>
		/// Selection rules passed to ActiveDEMHelper.GetActive; their Rule trees are also scanned
		/// by RequiresExpandedDistributionLists.
		/// </summary>
		public List<DEMRule> Rules = new List<DEMRule>();

		/// <summary>
		/// Run in list order by ExecutePostRules after a mechanism has been chosen.
		/// </summary>
		public List<DEMRule> PostRules = new List<DEMRule>();

		public ScoreOptions ScoreOptions = new ScoreOptions();
		/// <summary>
		/// A non-empty list is enough for CreateScoreCalculator to build a calculator;
		/// HasContentHashes and HasPublicKeywords also scan it.
		/// </summary>
		public List<ScoreRule> ScoreRules = new List<ScoreRule>();

		/// <summary>
		/// Searched in list order by GetDEMText and GetDecryptedHeader; for GetDEMText one entry's
		/// TextId may hold several ids separated by commas or semicolons.
		/// </summary>
		public List<DEMText> Texts = new List<DEMText>();

		[DefaultValue(null)]
		public bool? ExpandDistributionLists { get; set; }

		/// <summary>
		/// Follows the XmlSerializer ShouldSerialize convention: the element is written only when a
		/// value was set, so a missing element reads back as null and
		/// RequiresExpandedDistributionLists then falls back to scanning the rules.
		/// </summary>
		public bool ShouldSerializeExpandDistributionLists()
		{
			return ExpandDistributionLists.HasValue;
		}

        /// <summary>
        /// ClientType is written only when it is non-null.
        /// </summary>
        public bool ShouldSerializeClientType()
        {
            return ((bool)(ClientType != null));
        }

		public string ClientType { get; set; }

		[DefaultValue(null)]
		public string ServerName { get; set; }

		/// <summary>
		/// An explicit ExpandDistributionLists value wins; otherwise the method returns true as
		/// soon as any rule tree holds a recipient clause, and false for an empty Rules list.
		/// </summary>
		public bool RequiresExpandedDistributionLists()
		{
			if (ExpandDistributionLists != null)
				return (bool)ExpandDistributionLists;

			foreach (var r in Rules)
				if (requiresExpandedDl(r.Rule))
					return true;

			return false;
		}

		/// <summary>
		/// Walks a rule tree depth first: an Expression is true if any child is, a Clause is true
		/// when its name is one of the listed recipient comparisons, and null or any other node
		/// type gives false.
		/// </summary>
		private static bool requiresExpandedDl(Search.Subexpression s)
		{
			if (s == null)
				return false;
			var e = s as Search.Expression;
			if (e != null)
			{
				foreach (var se in e.Data)
					if (requiresExpandedDl(se))
						return true;
				return false;
			}

			var c = s as Search.Clause;
			if (c != null)
			{
				// Names are compared case-sensitively; "RecipientOverlap:x" matches through the
				// prefix test, while "RecipientDomainAny" matches nothing.
				return (c.Name == "RecipientAny" || c.Name == "RecipientAll" || c.Name == "RecipientOverlap" || c.Name == "RecipientSubset" || c.Name == "RecipientSuperset"
					|| c.Name == "RecipientDomainOverlap" || c.Name == "RecipientDomainSubset" || c.Name == "RecipientDomainSuperset"
					|| c.Name.StartsWith("RecipientOverlap:") || c.Name.StartsWith("RecipientDomainOverlap:"));
			}

			return false;
		}

		/// <summary>
		/// Returned by GetDEMText when nothing matches; it is one shared instance, so every such
		/// caller receives the same object.
		/// </summary>
		private static readonly DEMText s_defaultDEM = new DEMText
		{
			Text = string.Empty,
			TextHtml = string.Empty,
			TextId = string.Empty
		};

		/// <summary>
		/// Throws ArgumentNullException for a null mechanism; otherwise looks up by its Type and
		/// TextId.
		/// </summary>
		public DEMText GetDEMText(DataExchangeMechanism dem, string securityLabelId)
		{
			if (dem == null)
				throw new ArgumentNullException("dem");
			var demType = dem.Type;
			var demTextId = dem.TextId;
			return GetDEMText(demType, demTextId, securityLabelId);
		}

		public DEMText GetDEMText(DEMType demType, string demTextId, string securityLabelId)
		{
			// Lookup ids run from most to least specific: text id with label, text id, '@' plus
			// the type name with label, '@' plus the type name, then the empty id. For TextId
			// "Warn" and label "L1" the first id tried is "Warn/L1". A null demTextId drops only
			// the second entry, because the concatenations are never null.
			var ids = new []
			{
				demTextId + "/" + securityLabelId,
				demTextId,
				"@" + demType + "/" + securityLabelId,
				"@" + demType,
				string.Empty,
			};
			// Each lookup is tried against all texts before moving on, so the specificity of the
			// id outranks position in Texts.
			foreach (var lookup in ids)
				if (lookup != null)
				{
					// A null TextId is treated as empty, so such an entry can be caught only by
					// the final empty lookup.
					foreach (var t in Texts)
						foreach (var id in (t.TextId ?? string.Empty).Split(',', ';'))
						{
							var current = id ?? string.Empty;
							// An id matches when it is equal ignoring case, or when it ends in "/"
							// and is a case-insensitive prefix of the lookup; "Warn/" therefore
							// covers both "Warn/L1" and "Warn/L2".
							if (StringComparer.OrdinalIgnoreCase.Compare(current, lookup) == 0 ||
								(current.EndsWith("/") && lookup.StartsWith(current, StringComparison.OrdinalIgnoreCase)))
								return t;
						}
				}
			return s_defaultDEM;
        }

        /// <summary>
        /// Linear scan; returns -1 when no mechanism has the type.
        /// </summary>
        public int FindIndexOfDEM(DEMType type)
        {
            for (int ii = 0; ii < Mechanisms.Count; ++ii)
            {
                if (Mechanisms[ii].Type == type)
                {
                    return ii;
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns null rather than throwing when the type is absent.
        /// </summary>
        public DataExchangeMechanism FindDEM(DEMType type)
        {
            var index = FindIndexOfDEM(type);
            if (index != -1)
                return Mechanisms[index];
            else
                return null;
        }


        public TimeSpan GetScoreTimeout()
        {
            // The gateway value applies only when ClientType equals the Gateway enum name exactly
            // (ordinal, case-sensitive); otherwise, or when it is unset, the general Timeout is
            // used.
            var timeout = ClientType == CommonData.ClientType.Gateway.ToString() ? ScoreOptions?.GatewayTimeout : null;
            // ScoreOptions.Timeout is not nullable, so the 30-second fallback is reached only when
            // ScoreOptions itself is null.
            return timeout ?? ScoreOptions?.Timeout ?? TimeSpan.FromSeconds(30);
        }

        public TimeSpan GetScoreTotalTimeout()
        {
            var totalTimeout = ClientType == CommonData.ClientType.Gateway.ToString() ? ScoreOptions?.GatewayTotalTimeout : null;
            // With no total timeout configured, the result is four times GetScoreTimeout: 30
            // seconds gives 120 seconds.
            return totalTimeout ?? ScoreOptions?.TotalTimeout ?? TimeSpan.FromSeconds(GetScoreTimeout().TotalSeconds * 4);
        }

        /// <summary>
        /// Returns null unless scores are uploaded, ScoreRules is non-empty, or force is set.
        /// ScoreOptions is dereferenced directly here, so it must be non-null, unlike in the
        /// timeout getters.
        /// </summary>
        public IScoreCalculator CreateScoreCalculator(ITextExtraction textExtraction, TextWriter debugLog = null, bool force = false)
        {
            if ((ScoreOptions.UploadScores || ScoreRules.Count > 0) || force)
            {
                // Classification 0 sets neither flag; any non-zero value suppresses classification
                // internals, and 2 also adds stamp metadata.
                var extractTextOptions = new ExtractTextOptions
                    {
                        MaxLength = ScoreOptions.MaxLength,
                        SupressClassificationInternals = ScoreOptions.Classification != 0,
                        AddStampMetadata = ScoreOptions.Classification == 2,
                        Hints = ScoreOptions.Hints,
                        ImageMetadata = ScoreOptions.ImageMetadata,
                        ImageMinPixels = ScoreOptions.ImageMinPixels,
                    };

                var scoreTimeout = GetScoreTimeout();
                var totalScoreTimeout = GetScoreTotalTimeout();
                var result = new ScoreCalculator(ScoreRules, textExtraction, extractTextOptions, scoreTimeout, totalScoreTimeout, ClientType, ScoreOptions.PlaintextFallback);
                // In debug mode the caller's writer, which may be null, is wrapped in a TeeWriter;
                // otherwise it is used as given.
                result.DebugLog = ActiveDEMHelper.IsDebug() ? new ActiveDEMHelper.TeeWriter(debugLog) : debugLog;
                return result;
            }
            else
                return null;
        }

        public IScoreFileList CreateScoreFileList(string subject, string emailBody, IContainer attachments, TextWriter debugLog = null)
        {
            // Only ExpandArchives affects the file list options; when it is off, None is passed.
            var options = ScoreFileListOptions.None;
            if (ScoreOptions.ExpandArchives)
                options |= ScoreFileListOptions.ExpandArchives;
            return new ScoreFileList(subject, emailBody, attachments, options);
        }

        public ActiveDEMInfo GetActive(DEMSelectionParameters conditions, CancellationToken cancel = default(CancellationToken))
        {
            // Delegates selection to ActiveDEMHelper with no support override.
            return ActiveDEMHelper.GetActive(Mechanisms, Rules, conditions, null, cancel);
        }

        public ActiveDEMInfo GetActive(DEMSelectionParameters conditions, Func<DEMSelectionParameters, DataExchangeMechanism, bool?> isSupportedOverride, CancellationToken cancel)
        {
            // Same as the overload above, but the caller supplies isSupportedOverride;
            // ActiveDEMHelper interprets its bool? result.
            return ActiveDEMHelper.GetActive(Mechanisms, Rules, conditions, isSupportedOverride, cancel);
        }

        /// <summary>
        /// di must be non-null. The method seeds an evaluation context from di's label, tags and
        /// selected item, then runs PostRules in order and stops at the first Evaluate call that
        /// returns false.
        /// </summary>
        public void ExecutePostRules(ActiveDEMInfo di)
        {
            var sp = new DEMSelectionParameters
            {
                SecurityLabelId = di.SecurityLabelId,
                TagList = di.Tags,
            };
            var evalContext = new DEMEvaluationContext(sp, di.SelectedItem);
            foreach (var p in PostRules)
            {
                bool matched;
                if (!evalContext.Evaluate(p, di, CancellationToken.None, out matched))
                    break;
            }
            // Copied back after the loop, even when PostRules is empty, so the context's state
            // replaces the values di held before.
            di.SecurityLabelId = evalContext.SecurityLabelId;
            di.Tags = evalContext.TagList.ToArray();
            di.AddRecipients = evalContext.AddRecipientList.ToArray();
        }

        /// <summary>
        /// True if any score rule's Category, split on ';', '|' or ',', has a piece that starts
        /// with '#' after leading whitespace; "Finance; #ab12" gives true. Rules with a null
        /// Category are skipped, and a null list gives false.
        /// </summary>
        public bool HasContentHashes()
        {
            if (ScoreRules != null)
                return ScoreRules
                    .Where(sc => sc.Category != null)
                    .SelectMany(sc => sc.Category.Split(';', '|', ','), (sc, c) => new { sc, c })
                    .Where(a => a.c.TrimStart().StartsWith("#", StringComparison.Ordinal))
                    .Any(a => true);
            return false;
        }

        /// <summary>
        /// Joins OnError, OnMatch and OnNotMatch with ';' (a null becomes empty) and splits again.
        /// The result is true if any piece, after optional whitespace, starts with '+' or '-'
        /// followed by a character that is neither '_' nor a digit: "+Secret" counts, while "+_x",
        /// "-5" and a bare "+" do not.
        /// </summary>
        public bool HasPublicKeywords()
        {
            if (ScoreRules != null)
                return ScoreRules
                    .Select(sc => new { sc, m = $"{sc.OnError};{sc.OnMatch};{sc.OnNotMatch}" })
                    .SelectMany(a => a.m.Split(';'), (a, c) => new { a.sc, c })
                    .Where(a => Regex.IsMatch(a.c, @"^\s*[+-][^_0-9]"))
                    .Any(a => true);
            return false;
        }

        public static string GetDecryptedHeader(DEMPolicy policy, DateTime receivedDate, string mediaLabel, string classificationDisplayName, string creatorUpn, string stringMediaId, int sensitivity, GetDecryptedHeaderOptions options)
        {
            // Converts to local time before wrapping with the local offset; ToLocalTime treats a
            // value of Unspecified kind as UTC.
            return GetDecryptedHeader(policy, new DateTimeOffset(receivedDate.ToLocalTime()), mediaLabel, classificationDisplayName, creatorUpn, stringMediaId, sensitivity, options);
        }

        /// <summary>
        /// Picks a policy text for the header variant, else an embedded resource template, then
        /// fills the placeholders and expands as HTML or plain text according to options.
        /// </summary>
        public static string GetDecryptedHeader(DEMPolicy policy, DateTimeOffset receivedDate, string mediaLabel, string classificationDisplayName, string creatorUpn, string stringMediaId, int sensitivity, GetDecryptedHeaderOptions options)
        {
            DEMText demText = null;
            var isAttachment = (options & GetDecryptedHeaderOptions.AttachmentOnly) != 0;
            var isSigned = (options & GetDecryptedHeaderOptions.IntegrityVerified) != 0;
            var isHtml = (options & GetDecryptedHeaderOptions.Html) != 0;
            if (policy != null)
            {
                // The name is built from the flags, so attachment plus signed gives
                // "#DecryptedAttachmentSigned". The whole TextId must match ignoring case; unlike
                // GetDEMText, it is not split on separators.
                var name = $"#Decrypted{(isAttachment ? "Attachment" : string.Empty)}{(isSigned ? "Signed" : string.Empty)}";
                foreach (var r in policy.Texts)
                {
                    if (r.TextId != null && r.TextId.Equals(name, StringComparison.OrdinalIgnoreCase))
                    {
                        demText = r;
                        break;
                    }
                }
            }

            string headerFormat = null;
            // If the matched text lacks the form needed (TextHtml or Text is null), the resource
            // template is used instead.
            if (demText != null)
                headerFormat = (isHtml) ? demText.TextHtml : demText.Text;
            // The resource name mirrors the flags: an unsigned attachment in HTML gives
            // "decrypt_att_header.htm".
            if (headerFormat == null)
                headerFormat = loadText(
                    $"decrypt{(isAttachment ? "_att" : string.Empty)}_header{(isSigned ? "_signed" : string.Empty)}.{(isHtml ? "htm" : "txt")}"
                    );

            var e = new TemplateExpander();
            e["MEDIALABEL"] = e["LABEL"] = mediaLabel;
            // The creator is shown only for integrity-verified content with a non-empty UPN;
            // otherwise a fixed placeholder is substituted.
            e["SWITCHID"] = e["FROM.SWITCHID"] = !string.IsNullOrEmpty(creatorUpn) & isSigned ? creatorUpn : "unspecified user";
            e["MEDIAID"] = e["GUID"] = stringMediaId;
            e["CLASSIFICATION"] = classificationDisplayName ?? string.Empty;
            e["SENSITIVITY"] = sensitivity.ToString();
            e["PRODUCT"] = "Fabrikam Vault";

            e["DECRYPTEDRFC"] = receivedDate.ToString("r");
            // Local forms use the offset's own clock time with the current culture's formats, and
            // "zzz" appends the offset, such as "+02:00"; the UTC forms below carry no offset
            // suffix.
            e["DECRYPTED"] = receivedDate.ToString("F") + receivedDate.ToString("zzz");
            e["DECRYPTEDSHORT"] = receivedDate.ToString("g") + receivedDate.ToString("zzz");

            var receivedDateUtc = receivedDate.ToUniversalTime();
            e["DECRYPTEDUTCRFC"] = receivedDateUtc.ToString("r");
            e["DECRYPTEDUTC"] = receivedDateUtc.ToString("F");
            e["DECRYPTEDUTCSHORT"] = receivedDateUtc.ToString("g");

            return isHtml ? e.ExpandHtml(headerFormat) : e.Expand(headerFormat);
        }

        /// <summary>
        /// Returns the first manifest resource in this assembly whose name ends with ".Resources."
        /// plus the file name. If none does, it returns an empty string, and the header then
        /// expands from an empty template.
        /// </summary>
        private static string loadText(string resourceName)
        {
            var nameToMatch = ".Resources." + resourceName;
            foreach (var n in Assembly.GetExecutingAssembly().GetManifestResourceNames())
            {
                if (n.EndsWith(nameToMatch))
                    using (var f = Assembly.GetExecutingAssembly().GetManifestResourceStream(n))
                        using (var sr = new StreamReader(f))
                            return sr.ReadToEnd();
            }
            return string.Empty;
        }
	}
}
