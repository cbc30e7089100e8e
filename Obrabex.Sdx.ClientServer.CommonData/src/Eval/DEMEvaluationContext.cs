/*
 * Evaluates a sequence of rules against one message and applies their actions to a list of active
 * elements and to its own state. A name/value bag is seeded from the selection parameters; clauses
 * read it by name and also cache lazily computed results in it, such as file counts, score
 * extremes and file-score tests. Scoring files through the score calculator fills the keyword set,
 * the per-node score results and the hashed-category flag, which later clauses, ReplaceCaptures
 * and callers read. Regex clauses write their groups into Groups, and later ${name} expansions in
 * tag actions read them, so the order in which rules run changes the results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Obrabex.Common.Crypto;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using Obrabex.Sdx.ClientServer.CommonData.Engines;
using Obrabex.Sdx.ClientServer.CommonData.Search;
using Obrabex.Sdx.Container;
using Lucene.Net.Analysis;
using Lucene.Net.Index.Memory;
using Lucene.Net.Search;

namespace Obrabex.Sdx.ClientServer.CommonData.Eval
{
	/// <summary>
	/// Meant to live for one whole rule pass: tags, groups, captures, cached clause values and rule
	/// actions carry over from one Evaluate call to the next.
	/// </summary>
	public class DEMEvaluationContext
	{
		/// <summary>
		/// Clause values keyed by clause name, including full prefixed names for file-score
		/// results; entries are never removed, and the SetLabel, SetMessage and Select actions
		/// overwrite theirs.
		/// </summary>
		private readonly IDictionary<string, object> _nv;
		/// <summary>
		/// Case-insensitive, so addresses that differ only in case collapse into one entry, and
		/// RecipientCount counts that reduced set.
		/// </summary>
		private readonly HashSet<string> _recipients;
		/// <summary>
		/// Filled only by FileScoreMax/FileScoreMin and the file-score clauses; ReplaceCaptures
		/// reads captures from here alone.
		/// </summary>
		private readonly Dictionary<uint, ScoreResult> _scoreResults;
		private readonly HashSet<string> _keywords;
		/// <summary>
		/// Maps the name after the colon in clauses such as "RecipientOut:name" to the recipients
		/// those clauses collected.
		/// </summary>
		private readonly Dictionary<string, HashSet<string>> _recipientCaptures;
		private readonly TemplateExpander _template;
		private readonly LuceneCache _luceneExprCache;
		/// <summary>
		/// Set once keywords from every file have been merged, so KeywordAny and Lucene clauses do
		/// not rescore.
		/// </summary>
		private bool _allScanned;
		public const int EngineVersion = 14;

		public List<string> TagList { get; set; }
		public RequestTagDetails RequestTag { get; set; }
		public RequestSecurityLabelDetails RequestLabel { get; set; }
		public IScoreFileList FileList { get; }
		public IReadOnlyDictionary<uint, ScoreResult> ScoreResults => _scoreResults;
		public DEMSelectionParameters.GetOriginalLocationCallback OriginalLocationRetriever { get; }
		public IScoreCalculator ScoreCalculator { get; }
		public Dictionary<string, string> Groups { get; }
		public List<string> AddRecipientList { get; }
		public string Categories { get; private set; }
		/// <summary>
		/// Backed by the name/value bag, so the setter, the SetLabel action and SecurityLabelId
		/// clauses all share one value.
		/// </summary>
		public string SecurityLabelId { get { return getField("SecurityLabelId"); } set { _nv["SecurityLabelId"] = value; } }
		public IReadOnlyCollection<string> Keywords => _keywords;
		public string MessageText { get { return getField("MessageText"); } }
		public bool HasHashedCategories { get; private set; }

		/// <summary>
		/// Each set is copied to a new array, so callers cannot alter the stored captures.
		/// </summary>
		public IEnumerable<KeyValuePair<string, string[]>> GetRecipientCaptures()
		{
			return _recipientCaptures.Select(x => new KeyValuePair<string, string[]>(x.Key, x.Value.ToArray()));
		}

		/// <summary>
		/// Returns null both for a missing entry and for an entry that is not a string.
		/// </summary>
		private string getField(string name)
		{
			object v;
			return _nv.TryGetValue(name, out v) ? v as string : null;
		}

		/// <summary>
		/// Size is rounded up to whole kilobytes: 1025 bytes gives (1025+1023)/1024 = 2, and 0
		/// bytes gives 0. Subject and body are passed through Asciify before clauses see them.
		/// </summary>
		public DEMEvaluationContext(DEMSelectionParameters arg, ActiveDEMElement selectedItem = null)
		{
			_scoreResults = new Dictionary<uint, ScoreResult>();
			_keywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			// Both collections are allocated before this check, but a null argument still throws
			// before anything else is read.
			if (arg == null)
				throw new ArgumentNullException("arg");
			var recipients = arg.Recipients ?? new string[0];
			_recipients = new HashSet<string>(recipients, StringComparer.OrdinalIgnoreCase);
			_recipientCaptures = new Dictionary<string, HashSet<string>>();
			_template = arg.TemplateExpander;
			_nv = new Dictionary<string, object>()
			{
				{ "EngineVersion", EngineVersion },
				{ "SelectedType", selectedItem?.Mechanism?.Type.ToString() ?? String.Empty },
				{ "SelectedId", selectedItem?.Mechanism?.Id ?? String.Empty },
				{ "ContentsSizeKb", (int)((arg.Size+1023)/1024) },
				{ "RecipientCount", _recipients.Count },
				{ "HasRestrictions", arg.HasRestrictions ? 1 : 0 },
				{ "Subject", CryptoUtil.Asciify(arg.Subject, Int32.MaxValue) },
				{ "Application", (int)arg.Application },
				{ "Product", (int)arg.Product },
				{ "Body", CryptoUtil.Asciify(arg.EmailBody, Int32.MaxValue) },
				{ "SecurityLabelId", arg.SecurityLabelId },
				{ "EnvironmentFlags", arg.EnvironmentFlags },
				{ "MimeHeaders", arg.MimeHeaders },
				{ "MessageText", String.Empty },
				{ "From", arg.From ?? String.Empty }
			};
			FileList = arg.FileList;
			// With no file list but a subject or body, a list is built from them so file and score
			// clauses still have text to work on; if both are empty, FileList stays null and file
			// clauses see no files.
			if (FileList == null && !(String.IsNullOrEmpty(arg.Subject) && String.IsNullOrEmpty(arg.EmailBody)))
			{
				FileList = new ScoreFileList(arg.Subject, arg.EmailBody, null, ScoreFileListOptions.None);
			}
			OriginalLocationRetriever = arg.GetOriginalLocation;
			ScoreCalculator = arg.ScoreCalculator;
			// Copied, so the DeleteTag and SetTag actions never change the caller's list.
			TagList = arg.TagList == null ? new List<string>() : new List<string>(arg.TagList);
			Groups = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			RequestTag = null;
			RequestLabel = null;
			AddRecipientList = new List<string>();
			_luceneExprCache = new LuceneCache();
		}

		/// <summary>
		/// Returns false only when the rule's condition held and it carries Stop, meaning no
		/// further rules should run; conditionResult reports whether the condition held at all. A
		/// rule with no expression always counts as matched.
		/// </summary>
		public bool Evaluate(DEMRule r, ActiveDEMInfo ad, CancellationToken cancel, out bool conditionResult)
		{
			conditionResult = false;
			IDictionary<string, object> nv = _nv;
			if (r.Rule == null || evaluate(r.Rule, nv, ad, cancel))
			{
				conditionResult = true;
				for (int i = 0;i < ad.Count;i++)
				{
					//
					// Check item-specific name pattern...
					//
					try
					{
						// An invalid IdPattern or IdPatternNot makes Regex throw, and the catch
						// below then skips that element instead of failing the rule.
						if(!String.IsNullOrEmpty(r.IdPattern) && !Regex.IsMatch(ad[i].Mechanism.Id, r.IdPattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
							continue;
						if (!String.IsNullOrEmpty(r.IdPatternNot) && Regex.IsMatch(ad[i].Mechanism.Id, r.IdPatternNot, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
							continue;
					}
					catch
					{
						continue;
					}

					//
					// Apply actions...
					//
					if(r.TypeMatch == DEMType.None || ad[i].Mechanism.Type == r.TypeMatch)
                    {
						if(r.TypeMatchNot == DEMType.None || ad[i].Mechanism.Type != r.TypeMatchNot)
						{
							if((r.Action & DEMRuleAction.Disable) == DEMRuleAction.Disable)
							{
								ad[i].Enabled = false;
							}
							if((r.Action & DEMRuleAction.Enable) == DEMRuleAction.Enable)
							{
								ad[i].Enabled = true;
							}
							if((r.Action & DEMRuleAction.Recommend) == DEMRuleAction.Recommend)
							{
								ad[i].Recommended = true;
							}
							if((r.Action & DEMRuleAction.ClearRecommend) == DEMRuleAction.ClearRecommend)
                            {
								ad[i].Recommended = false;
                            }
							if((r.Action & DEMRuleAction.SetTooltip) == DEMRuleAction.SetTooltip)
							{
								ad[i].Mechanism.Tooltip = r.TooltipText;
							}
							if((r.Action & DEMRuleAction.SetDescription) == DEMRuleAction.SetDescription)
							{
								ad[i].Mechanism.Description = r.DescriptionText;
							}
							if((r.Action & DEMRuleAction.SkipWizard) == DEMRuleAction.SkipWizard)
							{
								ad.SkipId = ad[i].Mechanism.Id;
							}
							if((r.Action & DEMRuleAction.Select) == DEMRuleAction.Select)
							{
								// Only one element stays selected; SelectedId and SelectedType are
								// updated so later rules' clauses see the new selection.
								foreach (var e in ad)
									e.Selected = false;
								ad[i].Selected = true;
								_nv["SelectedId"] = ad[i].Mechanism.Id;
								_nv["SelectedType"] = ad[i].Mechanism.Type.ToString();
							}
							if((r.Action & DEMRuleAction.Hide) == DEMRuleAction.Hide)
							{
								// Hide runs last in this block, so the other actions still touch
								// the element before it goes; decrementing i keeps the following
								// element from being skipped.
								ad.RemoveAt(i);
								i--;
							}
						}
					}
				}

				// Everything from here on applies once per matched rule, whatever elements were
				// affected.
				if((r.Action & DEMRuleAction.SetLabel) == DEMRuleAction.SetLabel)
				{
					_nv["SecurityLabelId"] = r.SecurityLabelId;
				}
				if((r.Action & DEMRuleAction.DeleteTag) == DEMRuleAction.DeleteTag)
				{
					// A null wildcard is turned into an empty pattern before conversion.
					var re = new Regex(StringWildcardMatchClause.WildcardToRegex(r.DeleteTagWildcard ?? String.Empty), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
					TagList.RemoveAll(x => re.IsMatch(x));
				}
				if((r.Action & DEMRuleAction.RequestTag) == DEMRuleAction.RequestTag)
				{
					// Cleared first, so text that fails to parse leaves no request at all.
					RequestTag = null;

					// Format is tag, optionally "=default" or ":default", then a required
					// "|question", then optional "|hint" and "|regex". "Project=Alpha|Which?|Pick
					// one|^[A-Z]+$" gives tag Project, default Alpha, question "Which?", hint
					// "Pick one" and the pattern; "Project" alone fails because no '|' follows.
					var m = Regex.Match(r.RequestTagText ?? String.Empty, @"^(?<tag>[^|=:]+)([=:](?'default'[^|]*))?(\|(?<question>[^|]*)(\|(?<hint>[^|]*))?(\|(?<regex>.*))?)$");
					if (m.Success)
					{
						RequestTag = new RequestTagDetails
						{
							TagName = expandGroups(m.Groups["tag"].Value, nv),
							Question = expandGroups(m.Groups["question"].Value, nv) ?? String.Empty,
							DefaultAnswer = expandGroups(m.Groups["default"].Value, nv),
							ValidationPattern = m.Groups["regex"].Value,
							Hint = expandGroups(m.Groups["hint"].Value,nv),
							Options = r.RequestTagOptions
						};

						// Carriage returns are dropped, line feeds become Environment.NewLine, and
						// literal "\r\n" escape text becomes a real line feed.
						RequestTag.Question = MarkdownHelper.MarkdownTrim(RequestTag.Question.Replace("\r", "").Replace("\n", Environment.NewLine).Replace("\\r\\n","\n"));

						// Checked before the split, so a mark anywhere in the full question still
						// counts.
						bool t = MarkdownHelper.HasMarkdownMark(RequestTag.Question);

						// The first line becomes the title and the rest the question; a
						// single-line question keeps no title.
						var sa = RequestTag.Question.Split(new char[] { '\n' }, 2);
						if (sa.Length == 2)
						{
							RequestTag.Title = MarkdownHelper.MarkdownTrim(sa[0]);
							RequestTag.Question = MarkdownHelper.MarkdownTrim(sa[1]);
						}
                        if (t || MarkdownHelper.HasMarkdownMark(RequestTag.TagName))
                        {
							RequestTag.Title = MarkdownHelper.AddMarkdownMark(RequestTag.Title);
							RequestTag.Question = MarkdownHelper.AddMarkdownMark(RequestTag.Question);
							RequestTag.Hint = MarkdownHelper.AddMarkdownMark(RequestTag.Hint);
						}
					}
				}
				if((r.Action & DEMRuleAction.SetTag) == DEMRuleAction.SetTag)
				{
					var tag = expandGroups(r.SetTagText, nv);
					// Whitespace, commas and semicolons become underscores, so "Client A,B" is
					// stored as "Client_A_B".
					tag = Regex.Replace(tag, @"[\s,;]", "_");
					if(!TagList.Contains(tag))
						TagList.Add(tag);
					// A tag that starts with "@" is also added without the "@"; both additions
					// skip tags already in the list.
					if (tag.StartsWith("@", StringComparison.Ordinal) && !TagList.Contains(tag.Substring(1)))
						TagList.Add(tag.Substring(1));
				}
				if(((r.Action & DEMRuleAction.SetMessage) == DEMRuleAction.SetMessage))
				{
					_nv["MessageText"] = r.MessageText;
				}
				if((r.Action & DEMRuleAction.AddRecipients) == DEMRuleAction.AddRecipients)
				{
					var rr = AddRecipientList;
					if (!String.IsNullOrEmpty(r.RecipientAddresses))
						foreach (var s in r.RecipientAddresses.Split(";,".ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
						{
							// Entries split on ';' or ',' are trimmed, and an exact duplicate of
							// one already in the list is not added again.
							var ss = s.Trim();
							if (!rr.Contains(ss))
								rr.Add(ss);
						}
				}
				if((r.Action & DEMRuleAction.RequestLabel) == DEMRuleAction.RequestLabel)
				{
					RequestSecurityLabelDetails x = null;

					if (!String.IsNullOrEmpty(r.RequestLabelText))
					{
						// Format is "ids|title|subtitle", with ids separated by ',' or ';'.
						// "*A;B|Pick|More" gives ids A and B, SelectedIndex 0, title "Pick" and
						// subtitle "More".
						var parts = r.RequestLabelText.Split('|');
						x = new RequestSecurityLabelDetails 
						{ 
							SecurityLabelIds = parts[0].Split(new char[]{',',';'},StringSplitOptions.RemoveEmptyEntries),
							SelectedIndex = -1,
							Title = parts.Length > 1 ? MarkdownHelper.MarkdownTrim(parts[1]) : null,
							Subtitle = parts.Length > 2 ? MarkdownHelper.MarkdownTrim(parts[2]) : null
						};
						for (int si = 0; si < x.SecurityLabelIds.Length; si++)
						{
							// Only the first starred id sets SelectedIndex, but every id has one
							// leading '*' removed.
							if (x.SecurityLabelIds[si].StartsWith("*"))
							{
								if (x.SelectedIndex == -1)
									x.SelectedIndex = si;
								x.SecurityLabelIds[si] = x.SecurityLabelIds[si].Substring(1);
							}
						}
					}
					if (x != null && (MarkdownHelper.HasMarkdownMark(x.Title) || MarkdownHelper.HasMarkdownMark(r.RequestLabelText)))
					{
						x.Title = MarkdownHelper.AddMarkdownMark(x.Title);
						x.Subtitle = MarkdownHelper.AddMarkdownMark(x.Subtitle);
					}
					// Empty text sets RequestLabel to null.
					RequestLabel = x;
				}
				if((r.Action & DEMRuleAction.SetMessage) == DEMRuleAction.SetMessage || (r.Action & DEMRuleAction.RequestLabel) == DEMRuleAction.RequestLabel || (r.Action & DEMRuleAction.RequestTag) == DEMRuleAction.RequestTag)
				{
					// Set whenever any of these actions is present, even if the tag request text
					// failed to parse.
					Categories = r.Categories;
				}
				if((r.Action & DEMRuleAction.Stop) == DEMRuleAction.Stop)
				{
					// Stop is checked after all other actions, so they still take effect.
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Replaces ${name} with the value in Groups, looked up ignoring case; unknown names stay
		/// as written and null text becomes empty. "${proj}-x" with proj=A gives "A-x".
		/// </summary>
		private string expandGroups(string text, IDictionary<string,object> nv)
		{
			var lm = Groups;
			return Regex.Replace(text??string.Empty, @"\$\{(.*?)\}", m =>
			{
				string s;
				return lm.TryGetValue(m.Groups[1].Value, out s) ? s : m.Value;
			});
		}

		/// <summary>
		/// Short-circuits: Or is true at the first true child, And is false at the first false one,
		/// and Not negates its first child and ignores the rest. After the loop the result is true
		/// only for And, so an empty And is true while an empty Or or Not is false.
		/// </summary>
		private bool evaluate(Expression e, IDictionary<string,object> nv, IEnumerable<ActiveDEMElement> elements, CancellationToken cancel)
		{
			foreach (var c in e.Data)
			{
				cancel.ThrowIfCancellationRequested();
				// Children must be Expression or Clause; any other type makes the cast throw.
				bool m = c is Expression ? evaluate((Expression)c,nv,elements,cancel) : evaluate((Clause)c, nv, elements,cancel);
				if(m && e.Operator == Operator.Or)
					return true;
				else if(!m && e.Operator == Operator.And)
					return false;
				else if(e.Operator == Operator.Not)
					return !m;
			}
			return e.Operator == Operator.And;
		}

		private bool evaluate(Clause c, IDictionary<string, object> nv, IEnumerable<ActiveDEMElement> elements, CancellationToken cancel)
		{
			switch(c.Name)
			{
				case "HasRestrictions":
				case "RecipientCount":
				case "ContentsSizeKb":
				case "Application":
				case "Product":
				case "EnvironmentFlags":
				case "EngineVersion":
					// These names are all seeded in the constructor, so the lookup finds them; the
					// value goes through processIntClause.
					return processIntClause(c, nv[c.Name]);
				case "FileCount":
					// Counted once and cached; later FileCount clauses reuse the number.
					if (!nv.ContainsKey("FileCount"))
					{
						var i = 0;
						if (FileList != null)
							foreach (var _ in FileList.GetNodes(false))
								i++;
						nv["FileCount"] = i;
					}
					return processIntClause(c, nv[c.Name]);
				case "FileScoreMax":
				case "FileScoreMin":
					// Max and Min are cached separately, so using both scores every file twice,
					// with cached scores allowed. With no files or no calculator the value is -1.
					if(!nv.ContainsKey(c.Name))
					{
						var n = (int?)null;
						if (FileList != null && ScoreCalculator != null)
						{
							foreach (var node in FileList.GetNodes(true))
							{
								cancel.ThrowIfCancellationRequested();
								var sr = ScoreCalculator.GetScore(node, ScoreCalculationOptions.AllowCached, cancel);
								if (!n.HasValue)
									n = sr.Score;
								else if (c.Name == "FileScoreMax")
									n = Math.Max(n.Value, sr.Score);
								else
									n = Math.Min(n.Value, sr.Score);

								// Scoring here also gathers keywords, stores the score result for
								// ReplaceCaptures and notes any capture key that starts with '#'.
								_keywords.UnionWith(sr.Keywords);
								_scoreResults[node.NodeId] = sr;

								if (sr.Captures?.Any(x => x.Key.StartsWith("#")) == true)
									HasHashedCategories = true;

								// Only set when at least one file was scored.
								_allScanned = true;
							}
						}
						nv[c.Name] = n ?? -1;
					}
					return processIntClause(c, nv[c.Name]);
				case "FileAll":
				case "FileAny":
				case "OriginAll":
				case "OriginAny":
					// The All forms fail at the first file that does not match and pass only if
					// the list had at least one node; the Any forms pass at the first match.
					// Origin forms test the location from the callback and fall back to the file
					// name if it throws; with no callback they test the file name.
					bool inAll = c.Name == "FileAll" || c.Name == "OriginAll";
					bool inOrigin = c.Name == "OriginAny" || c.Name == "OriginAll";
					DEMSelectionParameters.GetOriginalLocationCallback originCb = null;
					if (inOrigin)
					{
						originCb = OriginalLocationRetriever;
					}
					var notEmpty = false;
					if (FileList != null)
					{
						foreach (var node in FileList.GetNodes(false))
						{
							cancel.ThrowIfCancellationRequested();
							// Nodes with no file still set notEmpty, so an All clause over only
							// such nodes passes without testing anything.
							notEmpty = true;
							var f = node.ToFile();
							if (f != null)
							{
								var s = f.Name;
								if (inOrigin && originCb != null)
								{
									try { s = originCb(f); }
									catch { s = f.Name; }
								}
								var i = processStringClause(c, s);
								if (i && !inAll)
									return true;
								else if (!i && inAll)
									return false;
							}
						}
					}
					return inAll && notEmpty;
				case "LastBody":
				case "SelectedId":
				case "SelectedType":
				case "Subject":
				case "From":
				case "Body":
				case "MessageText":
				case "SecurityLabelId":
				case "MimeHeaders":
					// Computed once from Body through RegexEngine.LastBody and cached.
					if (c.Name == "LastBody" && !nv.ContainsKey(c.Name))
					{
						var s = (string)nv["Body"] ?? string.Empty;
						nv[c.Name] = RegexEngine.LastBody(new TextRegion(s)).ToString();
					}
					var recs = (string)nv[c.Name] ?? string.Empty;
					if (c.Name == "Body")
					{
						// When the file list reports a calendar body, Body clauses see a fixed
						// marker line appended, so a wildcard or regex on that marker can test for
						// it.
						if (FileList?.HasCalendarBody ?? false)
							recs += "\n--@ICSBody@--\n";
					}
					return processStringClause(c, recs);
				case "TagAny":
					foreach (var s in TagList)
						if (processStringClause(c, s??string.Empty))
							return true;
					return false;
				case "KeywordAny":
					// Needs keywords from every file, so it forces a full scan first.
					ensureAllScanned(cancel);
					foreach (var s in _keywords)
						if (processStringClause(c, s??string.Empty))
							return true;
					return false;
				case "RecipientAll":
				case "RecipientAny":
					bool all = c.Name == "RecipientAll";
					bool e = false;
					foreach (var r in _recipients)
					{
						e = true;
						bool x = processStringClause(c, r);
						if (x && !all)
							return true;
						else if (!x && all)
							return false;
					}
					// RecipientAll is false with no recipients; RecipientAny is false when none
					// match.
					return all && e;
				case "RecipientOverlap":
				case "RecipientSuperset":
				case "RecipientSubset":
				case "RecipientDomainOverlap":
				case "RecipientDomainSuperset":
				case "RecipientDomainSubset":
				case "RecipientDomainAnyIn":
				case "RecipientDomainAnyOut":
				case "RecipientAnyIn":
				case "RecipientAnyOut":
					var sc = c as StringMatchClause;
					if (sc == null)
						return false;
					// <<key>> tokens in the value are replaced by captured values joined with
					// spaces, then split into tokens; tokens with wildcards become regexes and the
					// rest are compared exactly, ignoring case. Clauses that are not
					// StringMatchClause are false.
					var vars = ReplaceCaptures(sc.Value ?? String.Empty, " ").Split(new char[] { ' ', ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
					var virs = new HashSet<string>(vars.Where(x => !StringWildcardMatchClause.IsWildcard(x)), StringComparer.OrdinalIgnoreCase);
					var regs = vars.Where(StringWildcardMatchClause.IsWildcard).Select(x => new Regex(StringWildcardMatchClause.WildcardToRegex(x), RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase)).ToArray();
					var rc = (c.Name == "RecipientOverlap" || c.Name == "RecipientSuperset" || c.Name=="RecipientSubset" || c.Name == "RecipientAnyIn" || c.Name == "RecipientAnyOut") ? _recipients : new HashSet<string>(_recipients.Where(x => x.Contains('@')).Select(x => x.Split('@').Last()), StringComparer.OrdinalIgnoreCase);
					if (c.Name == "RecipientSuperset" || c.Name == "RecipientDomainSuperset")
					{
						// Superset needs every exact token among the recipients and every wildcard
						// to match at least one.
						return rc.IsSupersetOf(virs) && regs.All(w => rc.Any(w.IsMatch));
					}
					else
					{
						bool overlap = false;
						bool nonOverlap = false;
						foreach(var r in rc)
						{
							if ((virs.Contains(r) || regs.Any(x => x.IsMatch(r))))
							{
								overlap = true;
								if ((c.Name == "RecipientOverlap" || c.Name == "RecipientDomainOverlap" || c.Name == "RecipientAnyIn" || c.Name == "RecipientDomainAnyIn"))
									return true;
							}
							else
							{
								nonOverlap = true;
								if (c.Name == "RecipientAnyOut" || c.Name == "RecipientDomainAnyOut")
									return true;
							}
						}
						if (c.Name == "RecipientAnyOut" || c.Name == "RecipientDomainAnyOut")
							return nonOverlap;
						if (c.Name == "RecipientAnyIn")
							return overlap;
						return !nonOverlap && overlap;
					}
				default:
					// Prefixed forms such as "RecipientOut:ext" collect recipients into a named
					// capture set: In/Overlap collect listed recipients and Out collects unlisted
					// ones, and domain forms compare domains, with an empty domain for addresses
					// without '@'.
					bool inc = c.Name.StartsWith("RecipientDomainOverlap:", StringComparison.Ordinal) || c.Name.StartsWith("RecipientDomainIn:", StringComparison.Ordinal);
					bool ic = c.Name.StartsWith("RecipientOverlap:", StringComparison.Ordinal) || c.Name.StartsWith("RecipientIn:", StringComparison.Ordinal);
					bool ec = c.Name.StartsWith("RecipientDomainOut:", StringComparison.Ordinal);
					bool id = c.Name.StartsWith("RecipientOut:", StringComparison.Ordinal);
					if(ic || inc || id || ec)
					{
						// The capture name is everything after the first colon.
						var name = c.Name.Split(new[] {':'},2).Last();
						var sc2 = c as StringMatchClause;
						if (sc2 == null)
							return false;
						var vars2 = ReplaceCaptures(sc2.Value ?? String.Empty, " ").Split(new char[] { ' ', ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
						var virs2 = new HashSet<string>(vars2.Where(x => !StringWildcardMatchClause.IsWildcard(x)), StringComparer.OrdinalIgnoreCase);
						var regs2 = vars2.Where(StringWildcardMatchClause.IsWildcard).Select(x => new Regex(StringWildcardMatchClause.WildcardToRegex(x), RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase)).ToArray();
						var ovl = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
						foreach (var r in _recipients)
						{
							var test = id || ic ? r : (r.Contains('@') ? r.Split('@').Last() : "");
							if (virs2.Contains(test) || regs2.Any(x => x.IsMatch(test)))
							{
								if (ic || inc)
									ovl.Add(r);
							}
							else if (id || ec)
							{
								ovl.Add(r);
							}

						}
						if (!ovl.Any())
							return false;

						HashSet<string> stl;
						if (!_recipientCaptures.TryGetValue(name, out stl))
							_recipientCaptures[name] = stl = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
						stl.UnionWith(ovl);
						return true;
					}

					if (c.Name.StartsWith("Lucene:", StringComparison.Ordinal) || c.Name.StartsWith("LuceneI:", StringComparison.Ordinal))
					{
						// The query is everything after the first colon; LuceneI selects the
						// "iwhitespace" analyzer instead of "whitespace".
						var expression = c.Name.Substring(c.Name.IndexOf(':') + 1);
						bool r = false;
						if (!string.IsNullOrEmpty(expression))
						{
							var analyzerName = c.Name.StartsWith("LuceneI:", StringComparison.Ordinal) ? "iwhitespace" : "whitespace";
							Analyzer a = _luceneExprCache.GetAnalyzer(analyzerName);
							var mi = new MemoryIndex(true);
							// Each field begins with the token "ANY" followed by the tag or
							// keyword names cut at the first ':' or '='. The hit result goes
							// through processIntClause as 1 or 0.
							mi.AddField("tag", "ANY " + string.Join(" ", TagList.Select(x => x.Split(':', '=').First()).ToArray()), a);
							ensureAllScanned(cancel);
							mi.AddField("keyword", "ANY " + string.Join(" ", _keywords.Select(x => x.Split(':', '=').First()).ToArray()), a);
							var s = mi.CreateSearcher();
							var q = _luceneExprCache.ParseQuery(analyzerName, expression, new[] { "tag", "keyword" });
							if (s.Search(q, 1).TotalHits > 0)
								r = true;
						}
						return processIntClause(c, r ? 1 : 0);
					}
					if (c.Name.StartsWith("FileAllScore:", StringComparison.Ordinal)
						|| c.Name.StartsWith("FileAnyScore:", StringComparison.Ordinal)
						|| c.Name.StartsWith("FileCountScore:", StringComparison.Ordinal)
						|| c.Name.StartsWith("FileAllCategories:", StringComparison.Ordinal)
						|| c.Name.StartsWith("FileAnyCategories:", StringComparison.Ordinal)
						|| c.Name.StartsWith("FileCountCategories:", StringComparison.Ordinal)
						|| c.Name.StartsWith("FileAllKeywords:", StringComparison.Ordinal)
						|| c.Name.StartsWith("FileAnyKeywords:", StringComparison.Ordinal)
						|| c.Name.StartsWith("FileCountKeywords:", StringComparison.Ordinal)
						)
					{
						return processFileScore(c, cancel);
					}
					if(c.Name.StartsWith("IsTemplate:", StringComparison.Ordinal))
					{
						// True when the template expander has the key; with no expander the value
						// is 0.
						var r = _template?.ContainsKey(c.Name.Substring("IsTemplate:".Length)) ?? false;
						return processIntClause(c, r ? 1 : 0);
					}
					if(c.Name.StartsWith("Template:", StringComparison.Ordinal))
					{
						string r = null;
						_template?.TryGetValue(c.Name.Substring("Template:".Length), out r);
						// A missing template value is compared as an empty string.
						return processStringClause(c, r);
					}
					if(c.Name.Contains("[["))
					{
						// Any name containing "[[" is expanded by the template expander and the
						// result compared as text.
						var r = _template?.Expand(c.Name) ?? String.Empty;
						return processStringClause(c, r);
					}
					if(c.Name.StartsWith("IsVisibleType:", StringComparison.Ordinal))
					{
						try
						{
							// An unknown type name makes Enum.Parse throw, and the catch turns
							// that into 0. Visible means still in the element list, since Hide
							// removes elements.
							var t = (DEMType)Enum.Parse(typeof(DEMType), c.Name.Substring("IsVisibleType:".Length));
							var r = 0;
							if(elements != null)
							{
								foreach(var d in elements)
								{
									if (d.Mechanism.Type == t)
										r = 1;
								}
							}
							return processIntClause(c, r);
						}
						catch
						{
							return processIntClause(c, 0);
						}
					}
					if (c.Name.StartsWith("IsEnabledType:", StringComparison.Ordinal))
					{
						try
						{
							// Like IsVisibleType, but the element must also be enabled.
							var t = (DEMType)Enum.Parse(typeof(DEMType), c.Name.Substring("IsEnabledType:".Length));
							var r = 0;
							if (elements != null)
							{
								foreach (var d in elements)
								{
									if (d.Mechanism.Type == t && d.Enabled)
										r = 1;
								}
							}
							return processIntClause(c, r);
						}
						catch
						{
							return processIntClause(c, 0);
						}
					}
					if (c.Name.StartsWith("IsVisibleId:", StringComparison.Ordinal))
					{
						// Ids are compared exactly, with case.
						var targetId = c.Name.Substring("IsVisibleId:".Length);
						var r = 0;
						if (elements != null)
						{
							foreach (var d in elements)
							{
								if (d.Mechanism.Id == targetId)
									r = 1;
							}
						}
						return processIntClause(c, r);
					}
					if (c.Name.StartsWith("IsEnabledId:", StringComparison.Ordinal))
					{
						var targetId = c.Name.Substring("IsEnabledId:".Length);
						var r = 0;
						if (elements != null)
						{
							foreach (var d in elements)
							{
								if (d.Mechanism.Id == targetId && d.Enabled)
									r = 1;
							}
						}
						return processIntClause(c, r);
					}
					// Unrecognised clause names fall through to false.
					break;
			}
			return false;
		}

		/// <summary>
		/// Merges keywords from every file once; unlike the score clauses it stores no score
		/// results and does not set the hashed-category flag. The flag is set even without a file
		/// list or calculator, so later calls do nothing.
		/// </summary>
		private void ensureAllScanned(CancellationToken cancel)
		{
			if(!_allScanned)
			{
				var fileList = FileList;
				var ss = ScoreCalculator;
				if(fileList != null && ss != null)
				{
					foreach(var node in fileList.GetNodes(true))
					{
						cancel.ThrowIfCancellationRequested();
						var sr = ss.GetScore(node, ScoreCalculationOptions.AllowCached, cancel);
						_keywords.UnionWith(sr.Keywords);
					}
				}
				_allScanned = true;
			}
		}

		/// <summary>
		/// Replaces &lt;&lt;key&gt;&gt; or &lt;&lt;key:sep&gt;&gt; with every captured value for
		/// key across the stored score results, joined by sep or by the given separator. Values are
		/// optionally converted and empty ones dropped, so "&lt;&lt;Email:;&gt;&gt;" with captures
		/// a and b gives "a;b" and an unknown key gives "". Only results stored by score clauses
		/// count.
		/// </summary>
		public string ReplaceCaptures(string text, string separator, Func<String,String> convertor = null)
		{
			if (text == null)
				return null;
			return Regex.Replace(text, "\\<\\<(.*?)\\>\\>", op =>
			{
				var key = op.Groups[1].Value;
				var ic = key.IndexOf(':');
				var sep = separator;
				if (ic > -1)
				{
					sep = key.Substring(ic + 1);
					key = key.Substring(0, ic);
				}
				var ln = new List<string>();
				foreach(var sr in _scoreResults.Values)
				{
					if(sr.Captures != null)
					{
						foreach (var kvp in sr.Captures)
						{
							if (String.Equals(kvp.Key, key, StringComparison.OrdinalIgnoreCase))
							{
								if (kvp.Value != null)
								{
									foreach (var s in kvp.Value)
									{
										var s2 = convertor != null ? convertor(s) : s;
										if (!String.IsNullOrEmpty(s2))
											ln.Add(s2);
									}
								}
							}
						}
					}
				}
				return String.Join(sep, ln.ToArray());
			});
		}

		/// <summary>
		/// Handles "FileAll/Any/Count" with Score, Keywords or Categories suffixes. The result,
		/// cached in the bag under the full clause name, is 1 or 0 for All and Any and the number
		/// of passing files for Count, and is then compared by processIntClause.
		/// </summary>
		private bool processFileScore(Clause c, CancellationToken cancel)
		{
			if(!_nv.ContainsKey(c.Name))
			{
				bool inAny = c.Name.StartsWith("FileAnyScore:", StringComparison.Ordinal) || c.Name.StartsWith("FileAnyCategories:", StringComparison.Ordinal) || c.Name.StartsWith("FileAnyKeywords:", StringComparison.Ordinal);
				bool inCount = c.Name.StartsWith("FileCountScore:", StringComparison.Ordinal) || c.Name.StartsWith("FileCountCategories:", StringComparison.Ordinal) || c.Name.StartsWith("FileCountKeywords:", StringComparison.Ordinal);
				bool inAll = !inAny && !inCount;

				var ss = ScoreCalculator;
				var fileList = FileList;
				var i = c.Name.IndexOf(':');
				// No calculator or file list returns false without caching anything.
				if (ss == null || fileList == null)
					return false;

				cancel.ThrowIfCancellationRequested();

				Predicate<ScoreResult> test;
				if (c.Name.StartsWith("FileAnyScore:", StringComparison.Ordinal) || c.Name.StartsWith("FileCountScore:", StringComparison.Ordinal) || c.Name.StartsWith("FileAllScore:", StringComparison.Ordinal))
				{
					int min, max;
					// A range that cannot be parsed makes the clause false, uncached.
					if (!ParseHelper.RangeParse(c.Name.Substring(i + 1), Int32.MinValue, out min, out max))
						return false;
					test = fileScore => min <= fileScore.Score && fileScore.Score <= max;
				}
				else if (c.Name.StartsWith("FileAnyKeywords:", StringComparison.Ordinal) || c.Name.StartsWith("FileCountKeywords:", StringComparison.Ordinal)
					|| c.Name.StartsWith("FileAllKeywords:", StringComparison.Ordinal))
				{
					string expr = c.Name.Substring(i + 1);
					var wds = new Dictionary<string, SimpleWildcard[]>();
					// The boolean expression calls back once per keyword term; terms with '?' or
					// '*' are compiled once each into wds, and other terms need an exact keyword.
					test = fileScore =>
							ParseHelper.EvalBoolean(expr, keyword =>
							{
								if (keyword.Contains('?') || keyword.Contains('*'))
								{
									SimpleWildcard[] sw;
									if (!wds.TryGetValue(keyword, out sw))
										wds[keyword] = sw = new[] { new SimpleWildcard(keyword, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) };
									return fileScore.Keywords.Any(x => SimpleWildcard.IsMatch(sw, x));
								}
								else
									return fileScore.Keywords.Contains(keyword);
							});
				}
				else
				{
					string expr = c.Name.Substring(i + 1);
					var wds = new Dictionary<string, SimpleWildcard[]>();
					// Same as keywords, but terms are tested against the capture keys of each
					// file's score.
					test = fileScore =>
							ParseHelper.EvalBoolean(expr, category =>
							{
								if (category.Contains('?') || category.Contains('*'))
								{
									SimpleWildcard[] sw;
									if (!wds.TryGetValue(category, out sw))
										wds[category] = sw = new[] { new SimpleWildcard(category, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) };
									return fileScore.Captures.Any(x => SimpleWildcard.IsMatch(sw, x.Key));
								}
								else
									return fileScore.Captures.ContainsKey(category);
							});
				}

				// All starts j at 1 on the first file and drops it to 0 at the first failure; Any
				// sets 1 at the first pass; Count adds one per pass, so 3 files with 2 passing
				// give 2. An empty list leaves j at 0.
				var j = 0;
				var firstFle = true;
				var ea = true;
				foreach (var node in fileList.GetNodes(true))
				{
					cancel.ThrowIfCancellationRequested();
					if (inAll && firstFle)
						j = 1;
					firstFle = false;
					var fileScore = ss.GetScore(node, ScoreCalculationOptions.AllowCached, cancel);
					_keywords.UnionWith(fileScore.Keywords);
					_scoreResults[node.NodeId] = fileScore;

					if (fileScore.Captures?.Any(x => x.Key.StartsWith("#")) == true)
						HasHashedCategories = true;

					var pass = test(fileScore);

					if (inAny)
					{
						if (!pass)
							continue;
						j = 1;
						ea = false;
						break;
					}
					else if (inCount)
					{
						if (pass)
							j++;
					}
					else
					{
						if (!pass)
						{
							j = 0;
							ea = false;
							break;
						}
					}
				}
				// ea stays true only when no break happened, meaning every file's keywords were
				// merged.
				if (!_allScanned && ea)
					_allScanned = true;
				_nv[c.Name] = j;
			}
			return processIntClause(c, _nv[c.Name]);
		}

		/// <summary>
		/// The value is converted to int, so long clauses are compared against a truncated value.
		/// Bitmask clauses test (v &amp; Mask) == Value: flags 6 with mask 4 and value 4 pass.
		/// Unknown clause types are false.
		/// </summary>
		private static bool processIntClause(Clause c, object p)
		{
			int v;
			if (p is long)
				v = (int)(long)p;
			else
				v = (int)Convert.ToInt64(p, CultureInfo.InvariantCulture);
			if (c is IntMatchClause)
				return v == ((IntMatchClause)c).Value;
			else if (c is IntRangeClause)
				return v >= ((IntRangeClause)c).NotBefore && v <= ((IntRangeClause)c).NotAfter;
			else if (c is LongMatchClause)
				return v == ((LongMatchClause)c).Value;
			else if (c is LongRangeClause)
				return v >= ((LongRangeClause)c).NotBefore && v <= ((LongRangeClause)c).NotAfter;
			else if (c is IntBitmaskClause)
				return (v & ((IntBitmaskClause)c).Mask) == ((IntBitmaskClause)c).Value;
			else if (c is LongBitmaskClause)
				return (v & ((LongBitmaskClause)c).Mask) == ((LongBitmaskClause)c).Value;
			return false;
		}

		/// <summary>
		/// Null becomes empty. Exact and range comparisons use culture-invariant, case-insensitive
		/// ordering, with inclusive range ends; wildcard and regex patterns are compiled on each
		/// call.
		/// </summary>
		private bool processStringClause(Clause c, String rec)
		{
			if (rec == null)
				rec = string.Empty;
			var pass = false;
			if (c is StringMatchClause)
				pass = String.Compare(rec, ((StringMatchClause)c).Value, StringComparison.InvariantCultureIgnoreCase) == 0;
			else if (c is StringRangeClause)
				pass = String.Compare(rec, ((StringRangeClause)c).NotBefore, StringComparison.InvariantCultureIgnoreCase) >= 0
						&& String.Compare(rec, ((StringRangeClause)c).NotAfter, StringComparison.InvariantCultureIgnoreCase) <= 0;
			else if (c is StringWildcardMatchClause)
				pass = Regex.IsMatch(rec, StringWildcardMatchClause.WildcardToRegex(((StringWildcardMatchClause)c).Value), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
			else if (c is StringRegexpMatchClause)
			{
				var s = ((StringRegexpMatchClause)c).Value;
				var rf = new Regex(s, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
				var ma = rf.Match(rec);
				pass = ma.Success;
				if (pass)
				{
					// Every group name, including "0" for the whole match, overwrites its entry in
					// Groups: "(?<proj>\w+)-\d+" on "abc-12" sets proj to "abc" and 0 to "abc-12".
					// Groups that did not take part store an empty string.
					foreach (var gs in rf.GetGroupNames())
						Groups[gs] = ma.Groups[gs].Value ?? string.Empty;
				}
			}
			return pass;
		}
	}
}
