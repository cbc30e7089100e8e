/*
 * Evaluates one policy text condition against a file's body text and/or metadata entries, using
 * either regular expressions or Lucene queries. The constructor parses a clause into the fields to
 * read, the engine and its options, and may attach checksum validators that candidate matches must
 * pass. IsMatch reads the chosen texts from the ScoreFileContext and runs plain, checksum-filtered
 * or block regex matching, or Lucene queries through a LuceneCache fetched from the
 * ScoreCalculator. It XORs the outcome with Not. The static check methods are standalone
 * validators that take any string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Obrabex.Sdx.ClientServer.CommonData.Eval;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Search;
using Lucene.Net.Util;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;

namespace Obrabex.Sdx.ClientServer.CommonData.Engines.Discovery
{
	internal class TextCondition : PolicyCondition
	{
        /// <summary>
        /// Maps each TextFields flag to its Lucene field name; flags without an entry are skipped
        /// when field lists are built.
        /// </summary>
        private static readonly Dictionary<TextFields, string> s_fieldnames = new Dictionary<TextFields, string>() { { TextFields.Body, "body" }, { TextFields.Metadata, "metadata" } };

		public readonly TextFields Fields;
		public readonly Regex[] Regex;
		/// <summary>
		/// Fraction of several Lucene queries that must match; the clause's second Lucene option
		/// can replace it.
		/// </summary>
		public readonly float LuceneMinMatchFactor = 0.75f;
		public readonly bool CheckUsSsn;
		public List<Func<string, bool>> CheckSumCheckers { get; } = new List<Func<string, bool>>();
        /// <summary>
        /// The block window bounds are measured from the index where the precursor match begins,
        /// not from its end.
        /// </summary>
        public readonly int? BlockStartOffset;
		public readonly int? BlockEndOffset;
		/// <summary>
		/// How many of the non-precursor patterns must match inside the window.
		/// </summary>
		public readonly int? BlockMinMatchCount;
		public readonly Query[] LuceneQueries;
		public readonly string LuceneAnalyzerName;
        
        /// <summary>
        /// Strips surrounding quotes and turns '+' and '|' into commas, so flag lists such as
        /// 'IgnoreCase | Multiline' parse case-insensitively; text that cannot be parsed throws
        /// FormatException.
        /// </summary>
        private static T parseEnum<T>(string clause) where T : struct
        {
            clause = clause.Trim();
            if (clause.StartsWith("\'") || clause.StartsWith("\""))
            {
                clause = clause.Trim(new char[] { '\'', '\"' });
            }
            string text = clause.Replace('+', ',').Replace('|', ',');
            T result;
            if (!Enum.TryParse<T>(text, true, out result))
            {
                throw new FormatException("Failed to parse \'" + text + "\'");
            }
            return result;
        }

        private static int transliterate(char c)
	    {
		    // Returns the character's position in the fixed table modulo 10; a character missing
		    // from the table yields -1.
		    return "0123456789.ABCDEFGH..JKLMN.P.R..STUVWXYZ".IndexOf(c) % 10;
        }

        /// <summary>
        /// Sums each character's index in the 43-character map and takes the sum modulo 43 as an
        /// index back into the map. For example, 'A1' gives 10 + 1 = 11, which selects 'B'.
        /// </summary>
        private static char getHIBCCheckDigit(string hibcUdi)
        {
            int weightFactorSum = 0;
            const string weightFactorMap = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-. $/+%";
            for (int i = 0; i < hibcUdi.Length; i++)
            {
                weightFactorSum += weightFactorMap.IndexOf(hibcUdi[i]);
            }
            return weightFactorMap[weightFactorSum % 43];
        }
        
		/// <summary>
		/// Weighted sum over exactly 17 characters: each transliterated value is multiplied by the
		/// vinMap index of the matching weight character, and the sum modulo 11 picks the expected
		/// check character from vinMap.
		/// </summary>
		private static char getVinCheckDigit(string vin)
		{
			const string vinMap = "0123456789X";
			const string weightMap = "8765432X098765432";

			int sum = 0;
			for (int i = 0; i < 17; i++)
			{
				sum += transliterate(vin[i]) * vinMap.IndexOf(weightMap[i]);
			}
			return vinMap[sum % 11];
        }
        
	    /// <summary>
	    /// Takes the first nine digits in the text and ignores other characters and any later
	    /// digits; fewer than nine digits fail.
	    /// </summary>
	    public static bool AbaRtnCheck(string text)
	    {
            if (string.IsNullOrEmpty(text) || text.Length < 9) return false;

		    int[] values = new int[9];
		    int count = 0;
		    for (int i = 0; i < text.Length; ++i)
		    {
			    int c = text[i] - '0';
			    if (c >= 0 && c <= 9 && count < values.Length)
			    {
				    values[count++] = c;
			    }
            }
		    if (count != 9) return false;

            // The two leading digits are tested against fixed ranges, and values inside the
            // excluded ranges fail before the checksum is computed.
            int inst = values[0] * 10 + values[1];
            if (inst >= 13 && inst <= 20) return false;
            if (inst >= 33 && inst <= 39) return false;
            if (inst >= 40 && inst <= 49) return false;
            if (inst == 60) return false;
            if (inst >= 73 && inst <= 79) return false;
            if (inst >= 81) return false;

		    // The weights 3, 7 and 1 repeat across the nine digits. For example, 011000015 gives 0
		    // + 14 + 6 = 20, a multiple of 10, so it passes.
		    var a = (values[0] + values[3] + values[6]) * 3;
		    var b = (values[1] + values[4] + values[7]) * 7;
		    var c2 = (values[2] + values[5] + values[8]);
		    return (a + b + c2) % 10 == 0; 
	    }

		/// <summary>
		/// Collects digits the same way as AbaRtnCheck, then rejects an all-zero first three,
		/// middle two or last four digits, a leading 666 and a leading 9; anything else passes.
		/// </summary>
		public static bool UsSsnCheck(string text)
		{
			if (string.IsNullOrEmpty(text) || text.Length < 9) return false;

			int[] values = new int[9];
			int count = 0;
			for (int i = 0; i < text.Length; ++i)
			{
				int c = text[i] - '0';
				if (c >= 0 && c <= 9 && count < values.Length)
				{
					values[count++] = c;
				}
			}
			if (count != 9) return false;

			var a = values[0] + values[1] + values[2];
			var b = values[3] + values[4];
			var c2 = values[5] + values[6] + values[7] + values[8];
			if (a == 0 || b == 0 || c2 == 0 || (values[0] == 6 && values[1] == 6 && values[2] == 6) || values[0] == 9) return false;

			return true;
		}

        /// <summary>
	    /// Luhn validation - http://en.wikipedia.org/wiki/Luhn_algorithm
	    /// </summary>
	    public static bool LuhnCheck(string text)
	    {
            // Walks the digits from the right, skipping non-digits, doubles every second digit and
            // adds the digit sum of each product. For example, '18' gives 8 plus 1 doubled to 2, a
            // sum of 10, so it passes.
            if (string.IsNullOrEmpty(text)) return false;
		    int sum = 0;
		    int index = 0;
		    for (int i = text.Length - 1; i >= 0; --i)
		    {
                int c = text[i] - '0';
                if (c < 0 || c > 9) continue;
                int v = c * ((index % 2) + 1);
                sum += (v % 10) + (v / 10);
                ++index;
			    
		    }
            return (sum % 10) == 0;
	    }

	    /// <summary>
	    /// Whitespace and punctuation are skipped, and any other non-digit fails. The first nine
	    /// digits are weighted 10 down to 2, and the tenth must equal 11 minus the sum modulo 11,
	    /// with 11 read as 0. An eleventh digit fails. For example, 1000000001 gives a sum of 10,
	    /// and 11 - 10 = 1, so it passes. A result of 10 can never equal one digit, so such numbers
	    /// fail.
	    /// </summary>
	    public static bool Mod11Check(string nhs)
	    {
		    if (string.IsNullOrEmpty(nhs) || nhs.Length < 10) return false;

		    int count = 0, sum = 0;
		    bool valid = false;
		    foreach (var c in nhs)
		    {
			    if (char.IsWhiteSpace(c) || char.IsPunctuation(c))
				    continue;
			    
			    if (c < '0' || c > '9')
				    return false;

			    if (count < 9)
			    {
				    sum += (c - '0') * (10 - (count++));
				    continue;
			    }

				if (count++ == 9)
			    {
				    int remainder = 11 - (sum % 11);
				    if (remainder == 11)
					    remainder = 0;

				    valid = remainder == c - '0';

				    continue;
			    }

			    return false;
		    }
		    return valid;
        }

	    /// <summary>
	    /// Checks structure only: exactly one '@', a domain that Uri accepts as a DNS name of at
	    /// most 100 characters, and a non-empty local part that does not start with '.' and holds
	    /// only word characters and the listed symbols; the whole address is capped at 200
	    /// characters.
	    /// </summary>
	    public static bool EmailCheck(string email)
	    {
		    if (string.IsNullOrEmpty(email) || email.Length > 200)
				return false;

		    var bits = email.Split('@');
		    if (bits.Length != 2)
			    return false;

		    if (Uri.CheckHostName(bits[1]) != UriHostNameType.Dns || bits[1].Length > 100)
			    return false;

		    if (bits[0].Length == 0 || bits[0][0] == '.' || !System.Text.RegularExpressions.Regex.IsMatch(bits[0], @"^[-'`\w_%&={}+#\.]+$"))
			    return false;

		    return true;
        }

	    /// <summary>
	    /// Uses the same digit walk as Mod11Check, but the check digit is 10 minus the sum modulo
	    /// 11, and a zero remainder always fails. For example, 1000000000 gives a sum of 10,
	    /// remainder 10 and expected digit 0, so it passes.
	    /// </summary>
	    public static bool UlnCheck(string uln)
	    {
		    if (string.IsNullOrEmpty(uln) || uln.Length < 10)
				return false;

		    int count = 0, sum = 0;
			bool valid = false;
		    foreach (var c in uln)
		    {
			    if (char.IsWhiteSpace(c) || char.IsPunctuation(c))
				    continue;

			    if (c < '0' || c > '9')
				    return false;

			    if (count < 9)
				    sum += (c - '0') * (10 - (count++));
			    else if (count++ == 9)
			    {
				    int remainder = sum % 11;
				    if (remainder == 0)
				    {
					    valid = false;
				    }
				    else
				    {
					    int x = 10 - remainder;
					    valid = x == c - '0';
					}
			    }
			    else
				    return false;
		    }
		    return valid;
        }

        public static bool VinCheck(string text)
		{
			if (string.IsNullOrEmpty(text) || text.Length < 2)
				return false;

			if (text.Length != 17) return false;
			// Upper-casing lets lower-case letters be found in the transliteration table; the
			// computed digit is compared with the ninth character.
			text = text.ToUpper();
			return getVinCheckDigit(text) == text[8];
		}

		public static bool HibccUdiCheck(string text)
		{
			if (string.IsNullOrEmpty(text) || text.Length < 2)
				return false;

			// The last character must be the check character for everything before it, so 'A1B'
			// passes.
			return getHIBCCheckDigit(text.Substring(0, text.Length - 1)) == text[text.Length - 1];
		}

		/// <summary>
		/// The clause has the form '&lt;fields&gt;/&lt;engine&gt;(&lt;options&gt;)' and is split on
		/// the first '/' only; without an engine part the engine defaults to Regex. For example,
		/// 'Body/BlockRegex(IgnoreCase, -50, 100, 2)' reads the body text with engine BlockRegex
		/// and options 'IgnoreCase, -50, 100, 2'.
		/// </summary>
		public TextCondition(ScoreCalculator calc, bool not, string clause, IEnumerable<string> args, IEnumerable<PolicyCondition> previousConditions, TimeSpan regexTimeout) : base(not)
		{
            
			var bits = clause.Split(new char[] { '/' }, 2);
			this.Fields = parseEnum<TextFields>(bits[0]);
			string engine = null;
			string opt = null;
			if (bits.Length == 2)
			{
				var x = bits[1].Trim();
				int open = x.IndexOf('(');
				if (open != -1)
				{
					engine = x.Substring(0, open).Trim();
					// Everything after '(' becomes the option string once trailing ')' characters
					// are trimmed.
					opt = x.Substring(open + 1).Trim().Trim(')').Trim();
				}
				else
				{
					engine = x.Trim();
				}
			}
			if (string.IsNullOrEmpty(engine)) engine = "Regex";

            // Engine names are compared in lower case with hyphens removed, so 'Luhn-Regex'
            // selects luhnregex. Checksum variants add their validator and then jump to the plain
            // or block case, which builds the regexes.
            switch (engine.ToLowerInvariant().Replace("-", ""))
			{
				case "luhnregex":
				case "luhnpattern":
                    CheckSumCheckers.Add(LuhnCheck);
					goto case "regex";
				case "luhnblockregex":
				case "luhnblockpattern":
                    CheckSumCheckers.Add(LuhnCheck);
                    goto case "blockregex";
				case "vinregex":
				    CheckSumCheckers.Add(VinCheck);
					goto case "regex";
				case "rtnregex":
				case "rtnpattern":
				    CheckSumCheckers.Add(AbaRtnCheck);
				    goto case "regex";
				case "rtnblockregex":
				case "rtnblockpattern":
				    CheckSumCheckers.Add(AbaRtnCheck);
				    goto case "blockregex";
                case "usssnblockregex":
				case "usssnblockpattern":
					CheckUsSsn = true;
					CheckSumCheckers.Add(UsSsnCheck);
					goto case "blockregex";
				case "regex":
				case "pattern":
				case "udiregex":
					if (string.IsNullOrEmpty(opt))
						opt = "Multiline | IgnoreCase | CultureInvariant | ExplicitCapture";
					// One Regex per argument, all sharing the same options and the match timeout.
					this.Regex = args.Select(a => new Regex(a,
						parseEnum<RegexOptions>(opt), regexTimeout)).ToArray();
					break;
				case "blockregex":
				case "blockpattern":
					if (string.IsNullOrEmpty(opt))
						opt = "";
					// Block options form a comma list of regex options, start offset, end offset
					// and minimum matches, each one optional. An empty list gives null from
					// parseArgs, which becomes one empty entry so the default regex options apply.
					var parms = this.parseArgs(opt) ?? new string[] { string.Empty };
					if (string.IsNullOrEmpty(parms[0]))
						parms[0] = "Multiline | IgnoreCase | CultureInvariant | ExplicitCapture";
					this.Regex = args.Select(a => new Regex(a,
						parseEnum<RegexOptions>(parms[0]), regexTimeout)).ToArray();
					if (parms.Length > 1 && !string.IsNullOrEmpty(parms[1]))
						this.BlockStartOffset = int.Parse(parms[1], System.Globalization.CultureInfo.InvariantCulture);
					if (parms.Length > 2 && !string.IsNullOrEmpty(parms[2]))
						this.BlockEndOffset = int.Parse(parms[2], System.Globalization.CultureInfo.InvariantCulture);
					if (parms.Length > 3 && !string.IsNullOrEmpty(parms[3]))
						this.BlockMinMatchCount = int.Parse(parms[3], System.Globalization.CultureInfo.InvariantCulture);
					else
						this.BlockMinMatchCount = this.Regex.Length - 1; // All but first one
					break;
				case "lucene":
                    if (String.IsNullOrEmpty(opt))
						opt = "Standard";
					// The option list is split by PolicyConditionFactory.SplitList; its first item
					// names the analyzer, and a second item, if present, replaces
					// LuceneMinMatchFactor.
					var bits2 = PolicyConditionFactory.SplitList(opt);

					this.LuceneAnalyzerName = bits2.First();
					if (bits2.Length > 1)
						this.LuceneMinMatchFactor = float.Parse(bits2.ElementAt(1), System.Globalization.CultureInfo.InvariantCulture);

					// The cache lives on the calculator under the key 'luceneCache', which IsMatch
					// looks up again for searching.
					var cache = calc.GetCache("luceneCache", () => new LuceneCache());
					this.LuceneQueries = args.Select(a => cache.ParseQuery(this.LuceneAnalyzerName, a, getFieldNames(this.Fields))).ToArray();
					break;
				default:
					throw new FormatException("Unknown engine \'" + engine + "\'");
			}
        }

        /// <summary>
        /// Splits the option string at commas outside double quotes and stops at the first unquoted
        /// line break; empty input returns null. For example, ' a , "b,c" ,7' yields a, b,c and 7.
        /// </summary>
        private string[] parseArgs(string opt)
		{
			var list = new List<string>();
			bool quoted = false, epsilon = false;
			var arg = new StringBuilder();
			var current = new StringBuilder();
            int c;
            using (var sr = new StringReader(opt ?? string.Empty))
            {
                const char delim = ',';
                const char quote = '"';
                const bool trimWhitespace = true;

                if (sr.Peek() == -1)
                    return null;

                while ((c = sr.Read()) != -1)
                {
                    char ch = (char)c;
                    // A comma outside quotes ends the argument; buffered whitespace is dropped
                    // because trimWhitespace is set.
                    if (ch == delim && !quoted)
                    {
                        if (!epsilon && current.Length > 0 && !trimWhitespace)
                        {
                            arg.Append(current.ToString());
                        }
                        current.Length = 0;
                        list.Add(arg.ToString());
                        arg.Length = 0;
                        epsilon = false;
                        continue;
                    }

                    if ((ch == '\r' || ch == '\n') && !quoted)
                    {
                        if (ch == '\r' && sr.Peek() == '\n')
                        {
                            sr.Read();
                        }

                        // Stop processing new input - we are at the end
                        break;
                    }

                    // Inside quotes, a doubled quote adds one literal quote. A lone quote toggles
                    // quoting, and opening a quote discards whitespace buffered before it.
                    if (ch == quote)
                    {
                        if (!quoted || sr.Peek() != quote)
                        {
                            if (quoted)
                            {
                                epsilon = true;
                            }
                            else
                            {
                                current.Length = 0;
                            }
                            quoted = !quoted;
                            continue;
                        }
                        sr.Read();
                    }

                    // Whitespace is buffered and written only when a later non-whitespace
                    // character follows, which drops trailing whitespace; outside quotes, leading
                    // whitespace is dropped too.
                    if (char.IsWhiteSpace(ch))
                    {
                        current.Append(ch);
                    }
                    else
                    {
                        if (current.Length > 0 && !(trimWhitespace && arg.Length == 0 && !quoted))
                        {
                            arg.Append(current.ToString());
                        }
                        current.Length = 0;
                        arg.Append(ch);
                    }
                }

                if (!epsilon && current.Length > 0 && !trimWhitespace)
                {
                    arg.Append(current.ToString());
                }

                list.Add(arg.ToString());

                return list.ToArray();
            }
        }

		/// <summary>
		/// Tests each single-bit flag from 1 up to 256 and keeps the names of the flags set in f
		/// that have an entry in s_fieldnames.
		/// </summary>
		private static string[] getFieldNames(TextFields f)
        {
            var list = new List<string>();

            for (int flag = 1; flag <= 1 << 8; flag = flag << 1)
            {
                if ((f & (TextFields)flag) != 0)
                {
                    var fieldName = getFieldName((TextFields)flag);
                    if (fieldName != null)
                    {
                        list.Add(fieldName);
                    }
                }
            }
            return list.ToArray();
		}

        /// <summary>
        /// Reverse lookup of s_fieldnames; an unknown name throws ArgumentException listing the
        /// allowed names.
        /// </summary>
        private TextFields findByName(string name)
        {
            foreach (var item in s_fieldnames)
            {
                if (item.Value == name)
                {
                    return item.Key;
                }
            }
            throw new ArgumentException("Unknown Lucene field: " + name + ". Allowed fields are: " + string.Join(",", s_fieldnames.Values.ToArray()));
        }

        private static string getFieldName(TextFields f)
        {
            string name;
            if (s_fieldnames.TryGetValue(f, out name))
            {
                return name;
            }
            return null;
        }

        /// <summary>
        /// Yields the body as one text and each metadata entry as a separate 'key: value' text,
        /// each tagged with its field name; nothing is read from the context until the sequence is
        /// enumerated.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, string>> getText(ScoreFileContext context, TextFields field, System.Threading.CancellationToken cancel)
		{
            if (field.HasFlag(TextFields.Body))
            {
                yield return new KeyValuePair<string, string>(getFieldName(TextFields.Body), context.GetText(cancel));
            }
            if (field.HasFlag(TextFields.Metadata))
            {
                foreach (var x in context.GetMetadata(cancel))
                {
                    yield return new KeyValuePair<string, string>(getFieldName(TextFields.Metadata), x.Key + ": " + x.Value);
                }
            }
        }

		public override bool IsMatch(ScoreFileContext context, System.Threading.CancellationToken cancel)
		{
			// Materialised once, so every pattern scans the same texts; the constructor sets only
			// Regex or only LuceneQueries.
			var texts = getText(context, this.Fields, cancel).ToArray();
			if (this.Regex != null)
			{
				bool result = false;
                foreach (var input in texts)
                {
					int startIndex = 0;
					// Plain mode applies when no minimum match count is set or there is a single
					// pattern; the condition then holds as soon as any pattern matches any text.
					if (!this.BlockMinMatchCount.HasValue || Regex.Length < 2)
					{
						foreach (var regex in this.Regex)
						{
						
							// Basic regex
							if (!this.CheckSumCheckers.Any())
							{
								result = regex.IsMatch(input.Value);
								if (result)
								{
									var match = regex.Match(input.Value);
									context.Calculator.DebugLog?.WriteLine(this.BlockMinMatchCount.HasValue ? "\tFound block: " + match.Value : "\tFound value: " + match.Value);
								}

							}
							else
							{

								// With checksum validators, matches are tried in turn, and after
								// each rejected match the search restarts one character after its
								// start, so overlapping candidates are tested as well; the first
								// match passing every validator wins.
								startIndex = 0;
								while (true)
								{
									var match = regex.Match(input.Value, startIndex);
									if (!match.Success) break;

									if (this.CheckSumCheckers.All(checker => checker(match.Value)))
									{
										context.Calculator.DebugLog?.WriteLine("\tFound value: " + match.Value);
										result = true;
										break;
									}
									startIndex = match.Index + 1;
								}
							}

							if (result) break;
						}

					}
					else // Blocks
					{
						// Each match of the first pattern is a precursor; a precursor that fails
						// any validator is skipped, and the search resumes one character later.
						while (true)
						{
							var match = Regex[0].Match(input.Value, startIndex);
							if (!match.Success) break;

							if (this.CheckSumCheckers.Any() && this.CheckSumCheckers.Any(checker => !checker(match.Value)))
							{
								startIndex = match.Index + 1;
								continue;
							}

							context.Calculator.DebugLog?.WriteLine("\tFound precursor: " + match.Value);

							// Precursor found, lets find the block including it 
							int start = Math.Max(0, match.Index + (this.BlockStartOffset ?? 0));
							while (start > 0 && char.IsLetterOrDigit(input.Value[start - 1])) --start;

							int end = this.BlockEndOffset.HasValue ? Math.Min(input.Value.Length, match.Index + this.BlockEndOffset.Value) : input.Value.Length;
							while (end < input.Value.Length && char.IsLetterOrDigit(input.Value[end])) ++end;

							int len = end - start;
							context.Calculator.DebugLog?.WriteLine("\tLooking for value in \'" + string.Join("\n\t\t", Obrabex.Sdx.ClientServer.CommonData.Eval.ParseHelper.Ellipsis(input.Value.Substring(start, len), 500, "...").Split('\n')) + "\'");


							// Check for other matches
							var numMatched = 0;

							// Counts the other patterns that match inside the window; with a
							// minimum of 0, any valid precursor is enough.
							for (int i = 1; i < this.Regex.Length; ++i)
							{
								var matches = Regex[i].Match(input.Value, start, len);
								if (matches.Success)
								{
									if (++numMatched >= this.BlockMinMatchCount.Value)
									{
										context.Calculator.DebugLog?.WriteLine("\tFound value: " + matches.Value);
										result = true;
										break;
									}
									context.Calculator.DebugLog?.WriteLine("\tFound precursor: " + matches.Value);
								}
							}

							if (numMatched >= this.BlockMinMatchCount.Value)
							{
								result = true;
								break;
							}

							startIndex = match.Index + 1;
						}
					}

					if (result) break;
                }

				// Not inverts the outcome.
				return result ^ this.Not;
			}
			else if (this.LuceneQueries != null)
			{
				var cache = context.Calculator.GetCache("luceneCache", () => new LuceneCache());
				var searcher = cache.CreateSearcher(context, null, false, this.LuceneAnalyzerName, cancel);

                if (this.LuceneQueries.Count() > 1)
                {
					// Several queries become optional clauses with a minimum match count. For
					// example, 4 queries with a factor of 0.75 need 3, and the count is never
					// below 1.
					var parentQuery = new BooleanQuery(true /* disable coord */);
					parentQuery.MinimumNumberShouldMatch = Math.Max(1, (int)(this.LuceneQueries.Count() * this.LuceneMinMatchFactor));
					foreach (var q in this.LuceneQueries)
						parentQuery.Add(q, Occur.SHOULD);


					return (searcher.Search(parentQuery, 1).TotalHits > 0) ^ this.Not;
				}
                else
					return this.LuceneQueries.Any(r => searcher.Search(r, 1).TotalHits > 0) ^ this.Not;
			}

			return true;
		}
    }
}
