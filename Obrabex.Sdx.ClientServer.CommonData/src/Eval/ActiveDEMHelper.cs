/*
 * Works out which data exchange mechanisms an outgoing package may use and which one is
 * preselected, by running DEM rules against the selection parameters, and can render the inputs
 * and outcome as a text log. CreateActiveDEMInfo builds the baseline list from size and
 * optical-media checks. GetActiveEx expands rule templates through ExpandRules and feeds the rules
 * in order to one DEMEvaluationContext until a rule stops evaluation. buildDemInfo then copies the
 * context's label, message, tags, prompts and captures onto a clone of the list, and FixSelection
 * settles on a supported mechanism. GetActive and GetActiveEager wrap GetActiveEx; the eager
 * variant answers confirmation prompts with their first option and keeps evaluating. The context
 * is shared by all rules of one run, so a tag added after one stop is visible to later rules.
 * GetLog and Trace format the parameters, per-file scores and the expected user-facing behaviour.
 */
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using Obrabex.Sdx.ClientServer.CommonData.Search;
using Obrabex.Sdx.Container;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Serialization;

namespace Obrabex.Sdx.ClientServer.CommonData.Eval
{
    public static class ActiveDEMHelper
    {

        private static bool? s_debug;

        /// <summary>
        /// Runs one score calculation with a single lucene rule over the given file name and an
        /// empty stream, allowing cached results. The returned score is discarded; only the effects
        /// of constructing ScoreCalculator and calling GetScore remain.
        /// </summary>
        public static void InitDlpEngines(string filename, ITextExtraction extractor)
        {
            var scoreRules = new ScoreRule[]
            {
                new ScoreRule
                {
                    Engine = "lucene",
                    Value = "this or that"
                }
            };

            var options = new ExtractTextOptions
            {
                MaxLength = 100000,
                SupressClassificationInternals = false,
                AddStampMetadata = false
            };

            // Stream.Null gives the calculation an empty content stream. The timeout is 300
            // seconds, and CancellationToken.None means the call cannot be cancelled.
            new ScoreCalculator(scoreRules, extractor, options, TimeSpan.FromSeconds(300), null, null, false).GetScore(1, filename, null, 0, () => Stream.Null, ScoreCalculationOptions.AllowCached, CancellationToken.None);
        }

        /// <summary>
        /// Returns false unconditionally, so Trace(conditions, files, ret, options) never builds or
        /// emits a log.
        /// </summary>
        internal static bool IsDebug()
        {
            return false;
        }

        /// <summary>
        /// Builds one element per mechanism, skipping DEMType.None, and stores dem.DeepCopy()
        /// rather than the caller's object. Elements start enabled and are disabled by the
        /// optical-media check or the size check below. Nothing is selected here; selection comes
        /// later from the rules and FixSelection.
        /// </summary>
        public static ActiveDEMInfo CreateActiveDEMInfo(IEnumerable<DataExchangeMechanism> mechanisms, DEMSelectionParameters conditions)
        {
            List<ActiveDEMElement> elements = new List<ActiveDEMElement>();
            foreach (DataExchangeMechanism dem in mechanisms)
            {
                if (dem.Type == DEMType.None)
                {
                    continue;
                }
                bool enabled = true;

                if (dem.Type == DEMType.EncryptedCD || dem.Type == DEMType.PlainTextCD)
                {
                    // AllOptical acts as a mask: a CD mechanism stays enabled if any of its bits
                    // is set in EnvironmentFlags.
                    if ((conditions.EnvironmentFlags & EnvironmentFlags.AllOptical) == 0)
                    {
                        enabled = false;
                    }
                }
                // A MaxDataLength of zero or less means no limit. Otherwise the package must not
                // exceed it. For example, a limit of 10,000,000 with Size 12,000,000 disables the
                // element, while an equal size keeps it enabled.
                if ((dem.MaxDataLength > 0) && (dem.MaxDataLength < conditions.Size))
                {
                    enabled = false;
                }
                elements.Add(new ActiveDEMElement
                {
                    Enabled = enabled,
                    Mechanism = dem.DeepCopy()
                });
            }
            return new ActiveDEMInfo(elements);
        }

        /// <summary>
        /// Normalises line breaks only when the text contains '\n'. In that case every '\r' is
        /// dropped and each '\n' becomes Environment.NewLine, so "a\r\nb" becomes "a", NewLine,
        /// "b". Null, empty and '\r'-only strings are returned unchanged.
        /// </summary>
        private static string fixCrlf(string source)
        {
            if (string.IsNullOrEmpty(source) || (source.IndexOf('\n') == -1)) 
            {
                return source;
            }
            return source.Replace("\r", "").Replace("\n", Environment.NewLine);
        }

        /// <summary>
        /// Selects which parts GetLog replaces with "&lt;redacted&gt;". HideAll combines the three
        /// bits, giving 0x07.
        /// </summary>
        [Flags]
        public enum GetLogOptions
        {
            None = 0,
            HideBody = 0x01,
            HideSubject = 0x02,
            HideMatches = 0x04,
            HideAll = HideBody | HideSubject | HideMatches
        };

        /// <summary>
        /// Creates a fresh context and passes no onStop callback, so the first rule that stops
        /// evaluation ends the run. The context's FileList is handed to Trace for the score section
        /// of the log.
        /// </summary>
        public static ActiveDEMInfo GetActive(IEnumerable<DataExchangeMechanism> mechanisms, IEnumerable<DEMRule> rules, DEMSelectionParameters conditions, Func<DEMSelectionParameters, DataExchangeMechanism, bool?> isSupportedOverride = null, CancellationToken cancel = default(CancellationToken))
        {
            var dc = new DEMEvaluationContext(conditions, null);
            var info = GetActiveEx(dc, mechanisms, rules, conditions, null, isSupportedOverride, cancel);
            Trace(conditions, dc.FileList, info);
            return info;
        }

        /// <summary>
        /// Evaluates the rules but does not halt on confirmation prompts. Each such prompt gets its
        /// first option as the assumed answer, and evaluation continues. Final is the result
        /// GetActiveEx returns; Suppressed lists every stop that was answered automatically.
        /// SuppressedCombined merges those stops when there is at least one.
        /// </summary>
        public static ActiveDEMInfoEagerResult GetActiveEager(IEnumerable<DataExchangeMechanism> mechanisms, IEnumerable<DEMRule> rules, DEMSelectionParameters conditions, Func<DEMSelectionParameters, DataExchangeMechanism, bool?> isSupportedOverride = null, TextWriter eagerLog = null, CancellationToken cancel = default(CancellationToken))
        {
            var dc = new DEMEvaluationContext(conditions, null); 
            var suppressed = new List<ActiveDEMInfo>();
            // Returning true makes GetActiveEx restore the element state from before the stopping
            // rule and carry on. Returning false lets that stop become the result. GetActiveEx
            // also calls this once with a null rule for the final result, so a confirmation tag
            // still on that result is recorded here as well.
            var final = GetActiveEx(dc, mechanisms, rules, conditions, (rule, di) => {

                // Only confirmation tags are answered automatically. Options[0] must exist,
                // because its Answer is taken as the reply.
                if (di.RequestTag?.IsConfirmation == true) {
                    // Numbering uses suppressed.Count + 1 before the Add below, so log entries
                    // start at [1].
                    eagerLog?.WriteLine(string.Format("[{0}] Requested [{1}], title: [{2}], question: [{3}].", suppressed.Count + 1, di.RequestTag.TagName, di.RequestTag.Title, di.RequestTag.Question));
                    eagerLog?.WriteLine(string.Format("[{0}] Default answer [{1}={2}] assumed.", suppressed.Count + 1, di.RequestTag.TagName, di.RequestTag.Options[0].Answer));
                    // Adding "TagName=Answer" to the shared context tag list lets later rules see
                    // the answer. Clearing dc.RequestTag keeps this prompt off results built after
                    // it.
                    dc.TagList.Add(di.RequestTag.TagName + "=" + di.RequestTag.Options[0].Answer);
                    dc.RequestTag = null;
                    suppressed.Add(di);
                    return true;
                }
                return false;

            }, isSupportedOverride, cancel);

            var result = new ActiveDEMInfoEagerResult() { 
                 Final=final,
                 Suppressed=suppressed.ToList()
            };

            // Starts from a clone of the newest suppressed stop and walks the older ones from
            // newest to oldest, putting each older value in front. Distinct keeps first
            // occurrences. For example, tags [a], [b,a] and [c] combine to [a,b,c].
            if (suppressed.Count > 0) { 
               var combined = clone(suppressed.Last());
               // Skip(1) drops the newest stop, because it is already the starting value in
               // combined.
               foreach (var next in suppressed.ToArray().Reverse().Skip(1)) { 
                   combined.CapturedMatches = CapturedMatch.Merge(next.CapturedMatches, combined.CapturedMatches);
                   combined.CapturedMatchesHash = CapturedMatch.Merge(next.CapturedMatchesHash, combined.CapturedMatchesHash);
                   combined.Keywords = (next.Keywords ?? new string[0]).Concat(combined.Keywords ?? new string[0]).Distinct().ToArray();
                   combined.Tags = (next.Tags ?? new string[0]).Concat(combined.Tags ?? new string[0]).Distinct().ToArray();
               }
                // Writes the combined tags, every question numbered from 1 (with its title in
                // brackets when it has one), then one line per captured value.
                if (eagerLog!=null) {
                   eagerLog.WriteLine("  - Combined result: -");
                   eagerLog.WriteLine("Tags: " + string.Join("; ", combined.Tags??new string[0]));
                   eagerLog.WriteLine("Questions:");
                   for (int i = 0; i < suppressed.Count; i++) {
                       // RequestTag is non-null here, because the callback only records stops that
                       // carry a confirmation tag.
                       if (string.IsNullOrEmpty(suppressed[i].RequestTag.Title)) {
                          eagerLog.WriteLine(string.Format(" #{0}) {1}" , i+1, suppressed[i].RequestTag.Question));
                       } else { 
                          eagerLog.WriteLine(string.Format(" #{0}) [{1}] {2}" , i+1, suppressed[i].RequestTag.Title, suppressed[i].RequestTag.Question));
                       }
                   }
                   // The condition holds when either capture array is non-null; the two arrays are
                   // concatenated, with a missing one treated as empty.
                   if ((combined.CapturedMatches??combined.CapturedMatchesHash) != null) {
                       var captures = (combined.CapturedMatches??new CapturedMatch[0]).Concat(combined.CapturedMatchesHash ?? new CapturedMatch[0]).ToArray();
                       if (captures.Length>0) { 
                           eagerLog.WriteLine("Captures: {0} entries: ", captures.Length);
                           foreach (var file in captures) {
                               // A file with no matches is shown as a single "n/a" category, and a
                               // category with no values as a single "n/a" value, so each capture
                               // produces at least one line.
                               var matches = file.Matches.ToList();
                               if (!matches.Any()) {
                                   matches.Add(new KeyValuePair<string, string[]>("n/a", new string[0]));
                               }
                               foreach (var cat in matches) {
                                   var catvals = cat.Value;
                                   if (catvals==null || catvals.Length ==0) { 
                                       catvals = new[] { "n/a" };
                                   }
                                   foreach (var catval in catvals) {
                                       eagerLog.WriteLine("  {0} [{1}]: {2}", file.Filename, cat.Key, catval);
                                   }
                               }
                           }
                       }
                   }
                } 
                result.SuppressedCombined = combined;
            }

            return result;
        }

        /// <summary>
        /// Core rule loop. Before each rule, the current element state is cloned so it can be
        /// restored. If dc.Evaluate returns false, a result is built and labelled with the stopping
        /// rule. That result is returned unless onStop returns true; in that case only the element
        /// list is rolled back, and whatever the context accumulated stays. Cancellation is checked
        /// after each rule. If no rule stops, the result is built from the final state, and onStop
        /// is called with a null rule, its return value ignored.
        /// </summary>
        public static ActiveDEMInfo GetActiveEx(DEMEvaluationContext dc, IEnumerable<DataExchangeMechanism> mechanisms, IEnumerable<DEMRule> rules, DEMSelectionParameters conditions, Func<DEMRule, ActiveDEMInfo, bool> onStop, Func<DEMSelectionParameters, DataExchangeMechanism, bool?> isSupportedOverride, CancellationToken cancel)
        {
            var backup = CreateActiveDEMInfo(mechanisms, conditions);
            int ruleNum = 0;
            ActiveDEMInfo di = null;
            // ExpandRules works on serialised copies, so template expansion never changes the
            // caller's rules.
            foreach (DEMRule rule in ExpandRules(conditions.TemplateExpander, rules)) {
                ruleNum++;
                var prevState = clone(backup);
                bool evaluationResult;
                if (!dc.Evaluate(rule, backup, cancel, out evaluationResult)) {
                    di = buildDemInfo(dc, backup, conditions, isSupportedOverride, cancel);
                    // Without an Id, the stop label is the 1-based position among expanded rules,
                    // plus the description if present. For example, the third rule described
                    // "Block large" gives "#3 // Block large", and the same rule with no
                    // description gives "#3".
                    di.StopRuleId = rule.Id ?? $"#{ruleNum}{(string.IsNullOrEmpty(rule.RuleDescription)? "" : " // "+rule.RuleDescription)}";
                    if (onStop == null || !onStop(rule, di)) { 
                        return di;
                    }
                    // Reverting to the snapshot discards the stopping rule's effect on the
                    // elements before the next rule runs.
                    backup = prevState;
                }
                cancel.ThrowIfCancellationRequested();
            }
            di = buildDemInfo(dc, backup, conditions, isSupportedOverride, cancel);
            if (onStop != null) {
                onStop(null, di);
                return di;
            }
            return di;
        }
       
        public static bool IsTagPersistent(string tag)
        {
            return !String.IsNullOrEmpty(tag) && Regex.IsMatch(tag, "^@", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// True when the part before the first '=' contains SECRET or PASSWORD in any case, or a
        /// '$'. "DbPassword=abc" and "$key" match. "note=secret" does not, because [^=]*? cannot
        /// move past the '='.
        /// </summary>
        public static bool IsTagSensitive(string tag)
        {
            return !String.IsNullOrEmpty(tag) && Regex.IsMatch(tag, "^[^=]*?(SECRET|PASSWORD|\\$)[^=]*", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Copies the result's properties by reference (arrays and the RequestTag object are
        /// shared) and creates new elements holding the same Mechanism objects. Changing Enabled,
        /// Selected or Recommended on the clone therefore leaves the original untouched.
        /// SelectedIndex is not assigned directly; only the per-element flags are copied.
        /// </summary>
        private static ActiveDEMInfo clone(ActiveDEMInfo info) {
            var cloned = new ActiveDEMInfo()
            {
               SkipId = info.SkipId,
               SkipWizard = info.SkipWizard,
               StopRuleId = info.StopRuleId,
               SecurityLabelId = info.SecurityLabelId,
               RequestTag = info.RequestTag,
               Tags = info.Tags,
               CapturedMatches = info.CapturedMatches,
               CapturedMatchesHash = info.CapturedMatchesHash,
               Keywords = info.Keywords,
               RequestSecurityLabel = info.RequestSecurityLabel,
               AddRecipients = info.AddRecipients,
               MessageText = info.MessageText
            };
            foreach (var item in info) {
                cloned.Add(new ActiveDEMElement() { 
                   Mechanism = item.Mechanism,
                   Enabled = item.Enabled,
                   Recommended = item.Recommended,
                   Selected = item.Selected
                });
            }
            return cloned;
        }
        /// <summary>
        /// Works on a clone so the caller's state stays reusable for restoring.
        /// RequestSecurityLabel and RequestTag are the context's own objects, so the line-break
        /// fixes below are written into them.
        /// </summary>
        private static ActiveDEMInfo buildDemInfo(DEMEvaluationContext dc, ActiveDEMInfo info, DEMSelectionParameters conditions, Func<DEMSelectionParameters, DataExchangeMechanism, bool?> isSupportedOverride, CancellationToken cancel) { 
            var di = clone(info);
            di.SecurityLabelId = dc.SecurityLabelId;
            di.MessageText = fixCrlf(dc.MessageText);
            di.RequestSecurityLabel = dc.RequestLabel;
            if (di.RequestSecurityLabel != null) { 
                di.RequestSecurityLabel.Title = fixCrlf(di.RequestSecurityLabel.Title);
                di.RequestSecurityLabel.Subtitle = fixCrlf(di.RequestSecurityLabel.Subtitle);
            }
            di.RequestTag = dc.RequestTag;
            if (di.RequestTag?.Question != null) { 
                di.RequestTag.Question = fixCrlf(di.RequestTag.Question);
            }
            // Runs a trial match against "123" only to see whether the pattern parses. An invalid
            // pattern makes Regex throw, and the pattern is then dropped instead of reaching the
            // caller.
            if (di.RequestTag?.ValidationPattern != null) {
                try {
                    System.Text.RegularExpressions.Regex.IsMatch("123", di.RequestTag.ValidationPattern);
                }
                catch {
                    di.RequestTag.ValidationPattern = null;
                }
            }
            di.Tags = dc.TagList.ToArray();
            // A selection pointing at a disabled element is cleared.
            if (di.SelectedIndex!=-1 && !di[di.SelectedIndex].Enabled) { 
                di.SelectedIndex = -1;
            }
            // The wizard is skipped when the selected, enabled element's mechanism Id equals
            // SkipId. For example, SkipId "upload" with the "upload" mechanism selected sets
            // SkipWizard.
            if (di.SelectedIndex != -1 && di[di.SelectedIndex].Enabled && di.SkipId!=null && di[di.SelectedIndex].Mechanism.Id==di.SkipId) { 
                di.SkipWizard = true;
            }
            di.AddRecipients = dc.AddRecipientList.ToArray();
            // FixSelection may disable unsupported mechanisms and choose a different element.
            // Keywords and captures are added after it.
            di = FixSelection(di, conditions, isSupportedOverride);
            di.Keywords = dc.Keywords.ToArray();

            // Categories is split on ',', ';' and '|', and each trimmed piece becomes a
            // case-insensitive wildcard. "PII*; card | x" yields "PII*", "card" and "x". Split
            // returns at least one entry, so an empty Categories gives one empty pattern and
            // getCaptures still runs.
            var cats = (dc.Categories ?? string.Empty).Split(',', ';', '|').Select(x => new SimpleWildcard (x.Trim(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)).ToArray();

            if (cats.Any()) { 
                di.CapturedMatches = getCaptures(dc, cat => SimpleWildcard.IsMatch(cats, cat), cancel);
            }

            // Category keys starting with '#' are collected into a separate array whenever the
            // context reports hashed categories, independent of Categories.
            if (dc.HasHashedCategories) {
                di.CapturedMatchesHash = getCaptures(dc, cat => cat.StartsWith("#"), cancel);
            }
            return di;
        }

        /// <summary>
        /// Produces one CapturedMatch per scored node that has at least one capture key accepted by
        /// include; Matches maps each accepted key to its values. Recipient captures go into a
        /// single extra entry with NodeId 0 and the recipients file name. Values for a key seen
        /// more than once are joined, with duplicates removed ignoring case.
        /// </summary>
        private static CapturedMatch[] getCaptures(DEMEvaluationContext dc, Predicate<string> include, CancellationToken cancel) { 
            var ret = new List<CapturedMatch>();
            foreach (var r in dc.ScoreResults) {
                cancel.ThrowIfCancellationRequested();
                CapturedMatch cmnode = null;
                foreach (var match in r.Value.Captures) {
                    if (include(match.Key)) {
                        if (cmnode == null) {
                            cmnode = new CapturedMatch() { 
                                NodeId = r.Key,
                                Filename = r.Value.Filename
                            };
                        }
                        cmnode.Matches[match.Key] = match.Value;
                    }
                }
                if (cmnode != null) {
                    ret.Add(cmnode);
                }
                // Node entries stop once the list exceeds 1000, so at most 1001 come from score
                // results.
                if (ret.Count > 1000) {
                    break; //prevent large capture
                }
            }

            foreach (var rcpt in dc.GetRecipientCaptures()) {
                if (include(rcpt.Key)) {
                    // The recipients entry is looked up on each accepted key and created only on
                    // the first one.
                    var cmrecipients = ret.Find(x => x.Filename == ScoreFileList.RecipientsFakeName && x.NodeId == 0);
                    if (cmrecipients == null) {
                        cmrecipients = new CapturedMatch() { NodeId = 0, Filename = ScoreFileList.RecipientsFakeName };
                        ret.Add(cmrecipients);
                        // If creating the recipients entry takes the list past 1000, the loop ends
                        // before this key's values are stored.
                        if (ret.Count > 1000) {
                            break;
                        }
                    }
                    string[] val;
                    if (!cmrecipients.Matches.TryGetValue(rcpt.Key, out val)) {
                        cmrecipients.Matches[rcpt.Key] = rcpt.Value;
                    }
                    else {
                        cmrecipients.Matches[rcpt.Key] = val.Concat(rcpt.Value).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                    }
                }
            }
            return ret.ToArray();
        }

        /// <summary>
        /// Deep-copies the rules by an XmlSerializer round trip through a DEMPolicy, then expands
        /// templates in the copies. Only state that XmlSerializer writes survives the copy. Without
        /// an expander, a new TemplateExpander is used.
        /// </summary>
        public static IEnumerable<DEMRule> ExpandRules(TemplateExpander templateExpander, IEnumerable<DEMRule> rules) {
            var te = templateExpander ?? new TemplateExpander();
            //Method clones ambient collection, so we don't bother about safer ways
            void patch(Expression expr, int level) { 
                if (expr == null) { return; }
                foreach (var item in expr.Data) {
                    switch (item) {
                        case Expression x:
                            if (level < 50) { 
                               patch(x, level + 1);
                            }
                            break;
                        case StringMatchClause m:
                            m.Value = te.Expand(m.Value);
                            break;
                        default:
                            break;
                    }
                }
            }
            var ser = new XmlSerializer(typeof(DEMPolicy));
            var clone = new DEMPolicy();
            clone.Rules.AddRange(rules);
            var ms = new MemoryStream();
            ser.Serialize(ms, clone);
            // The stream must be rewound to 0, or Deserialize would start reading at the end of
            // the data just written.
            ms.Position = 0;
            clone = (DEMPolicy)ser.Deserialize(ms);
            foreach (var rule in clone.Rules) {
                // Text, category, prompt and option strings on each copied rule go through the
                // same expander as the match values.
                rule.MessageText = te.Expand(rule.MessageText);
                rule.Categories = te.Expand(rule.Categories);
                rule.RequestLabelText = te.Expand(rule.RequestLabelText);
                rule.RequestTagText = te.Expand(rule.RequestTagText);
                rule.TooltipText = te.Expand(rule.TooltipText);
                rule.DescriptionText = te.Expand(rule.DescriptionText);
                if (rule.RequestTagOptions != null) {
                    foreach (var option in rule.RequestTagOptions) { 
                        option.Title = te.Expand(option.Title);
                        option.Subtitle = te.Expand(option.Subtitle);
                    }
                }
                patch(rule.Rule, 0);
            }
            return clone.Rules;
        }

        /// <summary>
        /// Default for Trace: body, subject and match values are all redacted.
        /// </summary>
        private static GetLogOptions getLogOptions()
        {
            return GetLogOptions.HideAll;
        }

        /// <summary>
        /// The body is empty, so any text passed in is discarded.
        /// </summary>
        internal static void Trace(string trace)
        {
        }

        /// <summary>
        /// Builds a human-readable report of the parameters, per-file scores, the resulting
        /// mechanism list and a derived "Expected behaviour" line. Options only redact the subject,
        /// the body and the capture values.
        /// </summary>
        public static string GetLog(DEMSelectionParameters conditions, IScoreFileList files, ActiveDEMInfo ret, GetLogOptions options = GetLogOptions.None) {
            var swin = new StringWriter();

            swin.WriteLine("========== DEM engine (v{0}) executed at {1} ==========", DEMEvaluationContext.EngineVersion, DateTime.Now);
            swin.WriteLine("Application: {0}", conditions.Application);
            swin.WriteLine("Product: {0}", conditions.Product);
            swin.WriteLine("HasRestrictions: {0}", conditions.HasRestrictions);
            if (!String.IsNullOrEmpty(conditions.MimeHeaders))
            {
                swin.WriteLine("--- MimeHeaders ----");
                // Splitting on both '\n' and '\r' and skipping empty pieces keeps CRLF headers
                // from producing blank lines.
                foreach (var line in conditions.MimeHeaders?.Split(new char[] {'\n','\r'})) {
                    if (!string.IsNullOrEmpty(line)) { 
                        swin.WriteLine("  "+line);
                    }
                }
            }
            swin.WriteLine("EnvironmentFlags: {0}", conditions.EnvironmentFlags);
            swin.WriteLine("From: {0}", conditions.From);
            swin.WriteLine("Recipients: {0}", String.Join(";", conditions.Recipients));
            swin.WriteLine("Subject: {0}", options.HasFlag(GetLogOptions.HideSubject) ? "<redacted>" : conditions.Subject);
            swin.WriteLine("Size: {0}", conditions.Size);
            swin.WriteLine("Tags: {0}", String.Join("; ", conditions.TagList ?? new string[0]));
            swin.WriteLine("SecurityLabelId: {0}", conditions.SecurityLabelId);
            if (conditions.TemplateExpander!=null && conditions.TemplateExpander.Count>0) { 
                swin.WriteLine("--- Template parameters ----");
                foreach (var kv in conditions.TemplateExpander) {
                    swin.WriteLine("  {0} = {1}",kv.Key, kv.Value);
                }
            }
            swin.WriteLine("--- Begin email body ----");
            swin.WriteLine(options.HasFlag(GetLogOptions.HideBody) ? "<redacted>" : conditions.EmailBody);
            swin.WriteLine("--- End email body ----");

            swin.WriteLine("--- File scores ----");
            // Without a score calculator or a file list, no scores are shown.
            if (conditions.ScoreCalculator == null || files == null) {
                swin.WriteLine("DLP did not run");
            } else { 
                int i = 0;
                foreach (var node in files.GetNodes(true)) {
                    var sw = Stopwatch.StartNew();
                    // CachedOnly only reads previously computed scores, so the milliseconds shown
                    // measure the cache lookup, not a fresh scoring run.
                    var score = conditions.ScoreCalculator.GetScore(node.ToFile(), ScoreCalculationOptions.CachedOnly, default(CancellationToken));
                    swin.WriteLine(" {0}. {1} : Score {2} ({3} ms)", ++i, getFullPath(node), score, sw.ElapsedMilliseconds);
                }
                // The special log node carries the calculator's own log under the "log" capture
                // key; only its first entry is printed.
                var logNode = conditions.ScoreCalculator.GetScore(ScoreFileList.GetLogNode, ScoreCalculationOptions.AllowCached);
                if (logNode != null) {
                    if (logNode.Captures?.ContainsKey("log") == true) {
                        swin.WriteLine("---------- Score log -----------");
                        swin.WriteLine((logNode.Captures["log"]?.FirstOrDefault()));
                    }
                }
            }

            swin.WriteLine("---------- Output -----------");
            swin.WriteLine("DEMs: ");
            // Each mechanism is printed as "Id 'Name' [flags]", for example "m1 'Upload'
            // [Enabled,Selected]".
            foreach (var dem in ret)
            {
                var opts = new List<string>();

                if (dem.Enabled) {
                    opts.Add("Enabled");
                } else {
                    opts.Add("Disabled");
                }
                if (dem.Selected)
                {
                    opts.Add("Selected");
                }
                if (dem.Recommended)
                {
                    opts.Add("Recommended");
                }

                swin.WriteLine("  {0} '{1}' [{2}]",
                    dem.Mechanism.Id,
                    dem.Mechanism.Name,
                    String.Join(",", opts.ToArray()));
            }
            swin.WriteLine("Label: {0}",ret.SecurityLabelId);
            swin.WriteLine("Message: {0} ",fixCrlf(ret.MessageText));
            swin.WriteLine("Tags: {0} ", String.Join("; ", ret.Tags ?? new string[0]));
            if (ret.Keywords != null) { 
                swin.WriteLine("Keywords: {0} ", String.Join("; ", ret.Keywords ?? new string[0]));
            }
            if (ret.CapturedMatches != null || ret.CapturedMatchesHash != null) {
                var captures = (ret.CapturedMatches ?? new CapturedMatch[0]).Concat(ret.CapturedMatchesHash ?? new CapturedMatch[0]).ToArray();
                if (captures.Length > 0) {
                    swin.WriteLine("Captures: {0} entries: ", captures.Length);
                    foreach (var file in captures) {
                        var matches = file.Matches.ToList();
                        if (!matches.Any()) {
                            matches.Add(new KeyValuePair<string, string[]>("n/a", new string[0]));
                        }                                           
                        foreach (var cat in matches) {
                            var catvals = cat.Value;
                            if (catvals == null || catvals.Length == 0) {
                                catvals = new[] { "n/a" };
                            }
                            foreach (var catval in catvals) {
                                swin.WriteLine("  {0} [{1}]: {2}", file.Filename, cat.Key, options.HasFlag(GetLogOptions.HideMatches) ? "<redacted>" : catval);
                            }
                        }
                    }
                }

            }

            if (ret.StopRuleId != null) {

                swin.WriteLine("StopRuleId: {0}", ret.StopRuleId);
            }
            if (ret.RequestTag!= null) {
                swin.WriteLine("RequestTag: Tag={0}, Title='{1}', Question='{2}', Validation='{3}', Answer='{4}', Hint='{5}'", ret.RequestTag.TagName, 
                     DEMRule.MForMarkdown(fixCrlf(ret.RequestTag.Title)),  DEMRule.MForMarkdown(fixCrlf(ret.RequestTag.Question)), ret.RequestTag.ValidationPattern, ret.RequestTag.DefaultAnswer, DEMRule.MForMarkdown(fixCrlf(ret.RequestTag.Hint)));
            }
            if (ret.RequestSecurityLabel != null)
            {
                swin.WriteLine("RequestSecurityLabel: Labels='{0}', SelectedIndex={1}", String.Join(";", ret.RequestSecurityLabel.SecurityLabelIds), ret.RequestSecurityLabel.SelectedIndex);
            }
            if (ret.AddRecipients != null)
            {
                swin.WriteLine("AddRecipients: {0}", String.Join("; ", ret.AddRecipients));
            }
            // Derives the expected behaviour in priority order. An empty list means a tag prompt,
            // then a label prompt, then an error if there is no message, otherwise the message.
            // Next comes skip-wizard with a selection, then a single element selected at index 0,
            // then the general case. WebAccess describes the wizard; other products describe what
            // is sent.
            string comment = null;
            if (ret.Count == 0)
            {
                if (ret.RequestTag != null)
                {
                    comment = "Tag prompt should be requested.";
                }
                else if (ret.RequestSecurityLabel != null)
                {
                    comment = "Security label prompt should be requested.";
                }
                else if (String.IsNullOrEmpty(ret.MessageText)) { 
                   comment = "An error 'package cannot be sent' should be displayed.";
                } else { 
                    comment = "A message '"+DEMRule.MForMarkdown(fixCrlf(ret.MessageText))+"' should be displayed instead of the wizard.";
                }

            }
            else if (ret.SkipWizard && ret.SelectedIndex != -1)
            {
                if (conditions.Product == DEMProduct.WebAccess)
                {
                    comment = String.Format("DEM wizard should not be displayed with '{0}' selected", ret[ret.SelectedIndex].Mechanism.Name);
                }
                else
                {
                    comment = String.Format("Package will be sent using '{0}'", ret[ret.SelectedIndex].Mechanism.Name);
                }
              
            }
            else if (ret.Count == 1 && ret.SelectedIndex == 0)
            {
                if (conditions.Product == DEMProduct.WebAccess)
                {
                    comment = "First page of DEM wizard should be skipped.";
                }
                else
                {
                    comment = String.Format("Package will be sent using '{0}'", ret[ret.SelectedIndex].Mechanism.Name);
                }
            }
            else
            {
                if (conditions.Product == DEMProduct.WebAccess)
                {
                    comment = "DEM Wizard should be displayed.";
                }
                else if (ret.SelectedIndex != -1)
                {
                    comment = String.Format("Package will be sent using '{0}'", ret[ret.SelectedIndex].Mechanism.Name);
                }
                else
                {
                    comment = "Package will not be sent because there is no selected item";
                }
            }
            swin.WriteLine("Expected behaviour: {0}", comment);
            swin.WriteLine("================================================");
            return swin.ToString();
        }

        /// <summary>
        /// Builds the log only when IsDebug returns true. Options default to getLogOptions(), which
        /// hides body, subject and matches.
        /// </summary>
        public static void Trace(DEMSelectionParameters conditions, IScoreFileList files, ActiveDEMInfo ret, GetLogOptions? options= null)
        {
            if (IsDebug())
            {
                Trace(GetLog(conditions, files, ret, options ?? getLogOptions()));

            }
        }

        /// <summary>
        /// Walks Parent links up to the root and joins the names with '/'. A file "a.txt" in "docs"
        /// under "root" gives "root/docs/a.txt".
        /// </summary>
        static string getFullPath(INode f)
        {
            string ret = String.Empty;

            while (f != null)
            {
                if (ret.Length == 0)
                    ret = f.Name;
                else
                    ret = f.Name + "/" + ret;
                f = f.Parent;
            }
            return ret;
        }

        /// <summary>
        /// Leaves WebAccess results unchanged. With SkipWizard set, a supported selection is kept
        /// as is; an unsupported one turns its security rank into the minimum for the fallback.
        /// Unsupported elements are then disabled and deselected. After that, an enabled element
        /// matching DemIdHint wins, then a lone enabled element meeting the minimum, then any
        /// existing selection. Otherwise the enabled element with the highest rank is chosen.
        /// </summary>
        public static ActiveDEMInfo FixSelection(ActiveDEMInfo a, DEMSelectionParameters conditions, Func<DEMSelectionParameters,DataExchangeMechanism, bool?> isSupportedOverride)
        {
            if (conditions.Product == DEMProduct.WebAccess)
            {
                return a;
            }
            int securityLevel = -1;

            if (a.SkipWizard)
            {
                // When SkipWizard is set, SelectedItem is expected to be non-null, because its
                // Mechanism is read directly.
                if (isSupported(conditions, a.SelectedItem.Mechanism, isSupportedOverride))
                {
                    return a;
                }
                securityLevel = getMechanismSecurity(a.SelectedItem.Mechanism);
            }
            // not supported elements must be disabled to make UI consistent
            for (int i = 0; i < a.Count; ++i)
            {
                if (!isSupported(conditions, a[i].Mechanism, isSupportedOverride))
                {
                    a[i].Enabled = false;
                    a[i].Selected = false;
                }
            }

            // Supported elements
            var supported = new List<ActiveDEMElement>();

            foreach (var element in a)
            {
                if (element.Enabled)
                {
                    supported.Add(element);
                }
            }

            if (conditions.DemIdHint!=null) { 
                var found = supported.Find(z => z.Mechanism.Id == conditions.DemIdHint);
                if (found != null) {
                    a.SelectedItem = found;
                    return a;
                }
            }

            // The minimum is -1 unless a skipped selection was unsupported, so normally any single
            // enabled element is chosen. With a minimum of 2, a lone EmailAttachment (rank 1) is
            // not.
            if (supported.Count == 1 && getMechanismSecurity(supported[0].Mechanism)>=securityLevel) {
                a.SelectedItem = supported[0];
                return a;
            }

            // A selection still present after the earlier steps, including one set by the rules,
            // is kept.
            if (a.SelectedIndex != -1)
            {
                return a;
            }

            foreach (var element in supported)
            {
                int security = getMechanismSecurity(element.Mechanism);
                // Picks the highest rank, with the first element in list order winning ties. For
                // example, [EmailPlainText, EmailAttachment, ServerUpload] selects ServerUpload
                // (ranks 0, 1, 2).
                if ((security > securityLevel) ||
                    ((security == securityLevel) && a.SelectedItem == null))
                {
                    a.SelectedItem = element;
                    securityLevel = security;
                }
            }
            return a;
        }

        /// <summary>
        /// Ranks mechanisms for FixSelection: PlainTextCD and EmailPlainText are 0, EmailAttachment
        /// is 1, and every other type, EncryptedCD and EmailBody included, is 2.
        /// </summary>
        private static int getMechanismSecurity(DataExchangeMechanism dataExchangeMechanism)
        {
            switch (dataExchangeMechanism.Type)
            {
                case DEMType.PlainTextCD:
                    return 0;
                case DEMType.EmailAttachment:
                    return 1;
                case DEMType.EmailPlainText:
                    return 0;
                default:
                    return 2;
            }
        }

        /// <summary>
        /// Checks in order: an override returning a value decides first; a null answer falls
        /// through to conditions.IsMechanismSupported if set; otherwise the product table applies.
        /// WebAccess allows confirmed-location uploads and EmailBody. Gateway and RbpGateway allow
        /// those uploads plus email attachment, body and plain text. SWCmd excludes EmailPlainText
        /// and both CD types. Any other product allows everything.
        /// </summary>
        private static bool isSupported(DEMSelectionParameters conditions, DataExchangeMechanism dataExchangeMechanism, Func<DEMSelectionParameters,DataExchangeMechanism, bool?> isSupportedOverride)
        {
            if (isSupportedOverride != null) { 
                var res = isSupportedOverride(conditions, dataExchangeMechanism);
                if (res.HasValue) { 
                    return res.Value;
                }
            }
            if (conditions.IsMechanismSupported!=null) { 
                return conditions.IsMechanismSupported(dataExchangeMechanism);
            }
            switch (conditions.Product)
            {
                case DEMProduct.WebAccess:
                    if (isCloud(dataExchangeMechanism)) {
                        return true;
                    }
                    return dataExchangeMechanism.Type == DEMType.EmailBody;
                case DEMProduct.Gateway:
                case DEMProduct.RbpGateway:
                    if (isCloud(dataExchangeMechanism)) {
                        return true;
                    }
                    return (dataExchangeMechanism.Type == DEMType.EmailAttachment) || (dataExchangeMechanism.Type == DEMType.EmailBody) || (dataExchangeMechanism.Type == DEMType.EmailPlainText);
                case DEMProduct.SWCmd:
                    return (dataExchangeMechanism.Type != DEMType.EmailPlainText) && (dataExchangeMechanism.Type != DEMType.PlainTextCD) && (dataExchangeMechanism.Type != DEMType.EncryptedCD);
                default:
                    return true;
            }
        }

        /// <summary>
        /// True only for a ServerUpload mechanism whose Configuration is a
        /// ServerUpload_DEMConfiguration with ConfirmUploadLocation set. Another configuration
        /// type, or a null one, gives false.
        /// </summary>
        private static bool isCloud(DataExchangeMechanism dataExchangeMechanism) {
            if (dataExchangeMechanism.Type == DEMType.ServerUpload) {
                var get = dataExchangeMechanism.Configuration as ServerUpload_DEMConfiguration;
                if (get?.ConfirmUploadLocation == true) { 
                   return true;
                }
            }
            return false;
        }
        /// <summary>
        /// A TextWriter that records everything written into an internal StringWriter and passes
        /// the same calls on to an optional second writer. With a null copyTo it only records.
        /// ToString returns the recorded text, and GetStringWriter exposes the buffer itself, not a
        /// copy.
        /// </summary>
        internal class TeeWriter : TextWriter {
            private readonly TextWriter _copyTo;
            private readonly StringWriter _sw = new StringWriter();
            public TeeWriter(TextWriter copyTo) {
                _copyTo = copyTo;
            }

            public override void Write(char value) {
                _sw.Write(value);
                _copyTo?.Write(value);
            }
            public override void Write(char[] buffer, int index, int count)
            {
                _sw.Write(buffer, index, count);
                _copyTo?.Write(buffer, index, count);
            }

            public override void Write(string value)
            {
                _sw.Write(value);
                _copyTo?.Write(value);
            }
            public override void WriteLine(string value)
            {
                _sw.WriteLine(value);
                _copyTo?.WriteLine(value);
            }

            public override Encoding Encoding
            {
                // Reports Encoding.Default; the text is written to both sinks regardless of this
                // value.
                get { return Encoding.Default; }
            }

            public override string ToString() {
                return _sw.ToString();
            }
            public StringWriter GetStringWriter() { 
                return _sw;
            }
        }
    }
}
