/*
 * Turns a compact instruction string into an ordered list of text normalization steps and applies
 * them to input strings. Parse reads one step per character, except for three bracketed forms:
 * (search=replacement) adds a literal replacement, {pattern=replacement} adds a regex replacement,
 * and [chars] or [^chars] adds a set of characters to keep or remove. Process runs the steps in
 * order. Character steps work in place on a char array of the FormD-decomposed text, marking
 * dropped characters with '\0' and narrowing a first..last window. Replacement steps first compact
 * that array back into a string. ApplyToCaptures changes nothing in Process and is only reported
 * through the ApplyToCaptures property.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Obrabex.Sdx.ClientServer.CommonData.Engines
{
    /// <summary>
    /// Each value is the character that selects it in an instruction string, so Parse maps a
    /// character straight to its kind.
    /// </summary>
    public enum NormalizationKind
    {
        None = '\0',
        ToLower = 'L',
        ToUpper = 'U',
        RemoveWhitespace = 'S',
        RemoveDiacritics = 'D',
        RemovePunctuation = 'P',
        Replace = '(',
        RegexReplace = '{',
        LeaveAlpha = 'A',
        LeaveDigits = '#',
        LeaveAlphanumeric = 'W',
        LeaveRange = '[',
        RemoveRange = ']',
        ApplyToCaptures = 'N',
        Trim = 'T',
    }
    public class NormalizationInstruction
    {
        public readonly NormalizationKind Kind;
        public readonly string OriginalExpression;
        /// <summary>
        /// A bit set spanning the smallest to the largest character of a set, and _bitsOffset is
        /// that smallest character.
        /// </summary>
        private readonly System.Collections.BitArray _bits;
        private readonly int _bitsOffset;
        public readonly string Search;
        public readonly string ReplaceWith;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public bool InRange(char c)
        {
            if (_bits == null)
                return false;
            // Characters below the offset give a negative index and those past the span give an
            // index out of range, and both return false. For example, "ace" gives offset 'a' and
            // five bits with 0, 2 and 4 set, so 'c' hits bit 2 (true) and 'b' hits bit 1 (false).
            var b = c - _bitsOffset;
            return b >= 0 && b < _bits.Count && _bits[b];
        }

        public NormalizationInstruction(NormalizationKind kind) : this(kind, null, null)
        {
        }

        public NormalizationInstruction(NormalizationKind kind, string originalExpression, string characters)
        {
            Kind = kind;
            OriginalExpression = originalExpression;
            // With no characters, _bits stays null and InRange is false for every character. An
            // empty LeaveRange then drops everything, and an empty RemoveRange drops nothing.
            if (string.IsNullOrEmpty(characters))
            {
                _bitsOffset = 0;
                _bits = null;
            }
            else
            {
                _bitsOffset = characters.Min();
                _bits = new System.Collections.BitArray(characters.Max() - _bitsOffset + 1);
                foreach (var c in characters)
                    _bits.Set(c - _bitsOffset, true);
            }
        }
        public NormalizationInstruction(NormalizationKind kind, string originalExpression, string search, string replaceWith)
        {
            Kind = kind;
            OriginalExpression = originalExpression;
            Search = search;
            ReplaceWith = replaceWith;
        }
        public override string ToString() => OriginalExpression ?? ((char)Kind).ToString();
    }
    public class NormalizationInstructions
    {
        private static readonly Dictionary<char, NormalizationKind> s_enumValues = Enum.GetValues(typeof(NormalizationKind)).OfType<NormalizationKind>().ToDictionary(x => (char)x, x => x);

        public static NormalizationInstructions Parse(string instructions)
        {
            if (string.IsNullOrEmpty(instructions))
                return new NormalizationInstructions(null);

            var arr = new List<NormalizationInstruction>();
            for (int f = 0; f < instructions.Length; f++)
            {
                // Upper-casing lets lower-case letters select the same steps, e.g. "l" for
                // ToLower.
                var ch = char.ToUpper(instructions[f]);
                switch (ch)
                {
                    case '(':
                    case '{':
                        {
                            var start = f;
                            var replaceWith = new StringBuilder();
                            var search = new StringBuilder();
                            // Text before the first unescaped '=' goes into replaceWith and the
                            // rest into search. The constructor call below passes them so that the
                            // first part becomes Search and the second becomes ReplaceWith. So
                            // "(abc=x)" replaces "abc" with "x", and "(abc)" deletes every "abc".
                            var escape = ch == '{' ? '}' : ')';
                            f++;
                            var rWith = true;
                            while (f < instructions.Length && instructions[f] != escape)
                            {
                                var c = instructions[f++];
                                if (c == '=' && rWith)
                                {
                                    rWith = false;
                                    continue;
                                }
                                if (c == escape)
                                    break;
                                if (c == '\\' && f < instructions.Length)
                                {
                                    // Because && binds tighter than ||, a backslash escapes the
                                    // closing character, '!' or a backslash anywhere, but escapes
                                    // '=' only before the first '='. An escaped '!' becomes '|'.
                                    // For example, "(a\=b=c)" searches for "a=b" and replaces it
                                    // with "c". A backslash before any other character is kept.
                                    if (instructions[f] == escape || instructions[f] == '!' || instructions[f] == '\\' || instructions[f] == '=' && rWith)
                                    {
                                        c = instructions[f++];
                                        if (c == '!')
                                            c = '|';
                                    }
                                }
                                if (rWith)
                                    replaceWith.Append(c);
                                else
                                    search.Append(c);
                            }

                            // A step with an empty search part, e.g. "(=x)", is dropped.
                            if (replaceWith.Length <= 0)
                                continue;

                            // f points at the closing character, which is included in the
                            // expression when present. An unterminated group runs to the end of
                            // the string. The loop's f++ then steps past the closing character.
                            var expr = instructions.Substring(start, f - start + (f < instructions.Length ? 1 : 0));
                            arr.Add(new NormalizationInstruction(ch == '{' ? NormalizationKind.RegexReplace : NormalizationKind.Replace, expr, replaceWith.ToString(), search.ToString()));
                        }
                        break;

                    case '[':
                        {
                            var kind = NormalizationKind.None;
                            var chars = new StringBuilder();
                            var start = f;
                            var lastChar = '\0';
                            f++;
                            while (f < instructions.Length && instructions[f] != ']')
                            {
                                var c = instructions[f++];
                                if (kind == NormalizationKind.None)
                                {
                                    if (c == '^')
                                    {
                                        kind = NormalizationKind.RemoveRange;
                                        continue;
                                    }
                                    else
                                        kind = NormalizationKind.LeaveRange;
                                }
                                // A '-' after a character adds every character after it through
                                // the end character, so "[a-d]" yields "abcd". A '-' is literal
                                // when it comes first, right after a range, or before ']'. If the
                                // end character is below the start, nothing is added.
                                if (c == '-')
                                {
                                    if (lastChar == '\0')
                                        chars.Append(c);
                                    else if (f < instructions.Length)
                                    {
                                        var end = instructions[f];
                                        if (end == ']')
                                        {
                                            chars.Append(c);
                                            break;
                                        }
                                        f++;
                                        for (int range = lastChar + 1; range <= end; range++)
                                            chars.Append((char)range);
                                        // Clearing lastChar makes the second '-' in "a-c-e" a
                                        // literal, which gives "abc-e".
                                        lastChar = '\0';
                                    }
                                }
                                else
                                {
                                    if (c == '\\' && f < instructions.Length)
                                    {
                                        if (instructions[f] == ']' || instructions[f] == '\\' || instructions[f] == '!')
                                        {
                                            c = instructions[f++];
                                            if (c == '!')
                                                c = '|';
                                        }
                                    }

                                    chars.Append(c);
                                    lastChar = c;
                                }
                            }
                            // Because of this default, "[]" becomes LeaveRange with no characters
                            // and removes everything.
                            if (kind == NormalizationKind.None)
                                kind = NormalizationKind.LeaveRange;

                            var expr = instructions.Substring(start, f - start + (f < instructions.Length ? 1 : 0));
                            arr.Add(new NormalizationInstruction(kind, expr, chars.ToString()));
                        }
                        break;

                    default:
                        // The character itself becomes the step's set. A stray ']' therefore maps
                        // to RemoveRange and removes ']' characters. Characters with no kind, such
                        // as digits or spaces, become None steps that Process skips.
                        var inst = instructions.Substring(f, 1);
                        if (s_enumValues.TryGetValue(ch, out NormalizationKind kind2))
                        {
                            arr.Add(new NormalizationInstruction(kind2, null, inst));
                        }
                        else
                        {
                            arr.Add(new NormalizationInstruction(NormalizationKind.None, null, inst));
                        }
                        break;
                }
            }


            return new NormalizationInstructions(arr.ToArray());
        }

        private readonly NormalizationInstruction[] _instructions;
        private readonly bool _applyToCaptures;
        public NormalizationInstructions(NormalizationInstruction[] instructions)
        {
            // Null, as Parse gives for an empty string, becomes an empty array, and Process then
            // returns input unchanged.
            _instructions = instructions ?? Array.Empty<NormalizationInstruction>();

            _applyToCaptures = _instructions.Any(x => x.Kind == NormalizationKind.ApplyToCaptures);
        }

        public IReadOnlyCollection<NormalizationInstruction> Instructions => _instructions;

        public bool ApplyToCaptures => _applyToCaptures;

        public string Process(string input, CancellationToken cancel)
        {
            if (string.IsNullOrEmpty(input) || _instructions.Length == 0)
                return input;
            char[] inputChars = null;
            var first = 0;
            int last = 0;
            foreach (var instruction in _instructions)
            {
                cancel.ThrowIfCancellationRequested();
                if (instruction.Kind == NormalizationKind.Trim)
                {
                    if (inputChars != null)
                    {
                        // In array mode Trim skips '\0' markers as well as whitespace at both
                        // ends. If nothing is left, it ends all processing and the result is "".
                        while (first < last && (inputChars[first] == '\0' || char.IsWhiteSpace(inputChars[first])))
                            first++;

                        while (first < last && (inputChars[last - 1] == '\0' || char.IsWhiteSpace(inputChars[last - 1])))
                            last--;

                        if (first == last)
                            break;
                    }
                    else
                        input = input.Trim();
                }
                else if (instruction.Kind == NormalizationKind.Replace || instruction.Kind == NormalizationKind.RegexReplace)
                {
                    if (instruction.Search == null)
                        continue;

                    // Replacements need a real string, so the array is compacted without its
                    // markers and dropped. The next character step decomposes the text again.
                    if (inputChars != null)
                    {
                        var newStrLen = 0;
                        for (int i = first; i < last; i++)
                        {
                            if (inputChars[i] != '\0')
                                inputChars[newStrLen++] = inputChars[i];
                        }
                        input = new string(inputChars, 0, newStrLen);
                        inputChars = null;
                    }
                    if (instruction.Kind == NormalizationKind.Replace)
                        input = input.Replace(instruction.Search, instruction.ReplaceWith);
                    else
                    {
                        // Any exception from Regex.Replace, e.g. for an invalid pattern, leaves
                        // input as it was.
                        try
                        {
                            input = Regex.Replace(input, instruction.Search, instruction.ReplaceWith);
                        }
                        catch { }
                    }
                }
                else
                {
                    if (inputChars == null)
                    {
                        // Decomposition happens on the first character step, so "é" becomes 'e'
                        // plus a combining accent, which RemoveDiacritics drops as a
                        // NonSpacingMark. Nothing is recomposed, so after any character step
                        // accented letters stay decomposed even without D.
                        inputChars = input.Normalize(NormalizationForm.FormD).ToCharArray();
                        first = 0;
                        last = inputChars.Length;
                    }
                    for (int i = first; i < last; i++)
                    {
                        var c = inputChars[i];

                        // '\0' marks a character removed by an earlier step, so no later step sees
                        // it.
                        if (c == '\0')
                            continue;
                        switch (instruction.Kind)
                        {
                            // This continue moves to the next character and skips the write below.
                            // ApplyToCaptures has no case here and leaves characters unchanged.
                            case NormalizationKind.None:
                                continue;
                            case NormalizationKind.ToLower:
                                c = char.ToLowerInvariant(c);
                                break;
                            case NormalizationKind.ToUpper:
                                c = char.ToUpperInvariant(c);
                                break;
                            case NormalizationKind.RemoveWhitespace:
                                c = char.IsWhiteSpace(c) ? '\0' : c;
                                break;
                            case NormalizationKind.RemoveDiacritics:
                                c = char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.NonSpacingMark ? '\0' : c;
                                break;
                            case NormalizationKind.RemovePunctuation:
                                c = char.IsPunctuation(c) ? '\0' : c;
                                break;
                            case NormalizationKind.LeaveAlpha:
                                c = char.IsLetter(c) ? c : '\0';
                                break;
                            case NormalizationKind.LeaveDigits:
                                c = char.IsDigit(c) ? c : '\0';
                                break;
                            case NormalizationKind.LeaveAlphanumeric:
                                c = char.IsLetterOrDigit(c) ? c : '\0';
                                break;
                            case NormalizationKind.LeaveRange:
                                c = instruction.InRange(c) ? c : '\0';
                                break;
                            case NormalizationKind.RemoveRange:
                                c = instruction.InRange(c) ? '\0' : c;
                                break;

                        }
                        inputChars[i] = c;
                    }

                    // Moving the window past leading and trailing markers shortens later loops and
                    // lets first == last show that nothing is left. For example, "#" on "ab12"
                    // marks "ab" and sets first to 2.
                    while (first < last)
                    {
                        if (inputChars[first] != '\0')
                            break;
                        else
                            first++;
                    }
                    while (first < last)
                    {
                        if (inputChars[last - 1] != '\0')
                            break;
                        else
                            last--;
                    }

                    // The remaining steps are skipped, and the compaction below yields "".
                    if (first == last) // Hit filters, input no longer contains content
                        break;
                }
            }
            if (inputChars != null)
            {
                // Compaction writes into the same array from index 0 and never overwrites an
                // unread character, because the write index never passes the read index. For
                // example, a window holding '\0','a','\0','b' gives "ab".
                var newStrLen = 0;
                for (int i = first; i < last; i++)
                {
                    if (inputChars[i] != '\0')
                        inputChars[newStrLen++] = inputChars[i];
                }
                input = new string(inputChars, 0, newStrLen);
            }
            return input;
        }
    }
}
