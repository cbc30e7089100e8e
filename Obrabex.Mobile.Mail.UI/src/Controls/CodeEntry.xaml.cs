/*
 * Lets the user type a code as five dash-separated parts, each in its own entry, and keeps the
 * Text property in step with those parts. Typing into a part runs EntryChanged, which moves focus
 * on once a part is complete, spreads a pasted dashed code across the parts, and then rebuilds
 * Text by padding each part with '?' and joining the parts with dashes. Setting Text from outside
 * runs the TextChanged callback, which splits the value back into the parts. Around every edit the
 * code makes itself, the handlers are detached and _ignoreEvents is raised, so these two paths do
 * not trigger each other.
 */
using System;
using System.Text;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Obrabex.Mobile.Mail.UI.Controls
{
    /// <summary>
    /// Represents a control for entering codes
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CodeEntry : ContentView
    {
        /// <summary>
        /// Pads unfilled positions. EntryChanged also looks for this character in the combined Text
        /// to decide whether the code is still incomplete.
        /// </summary>
        private const char CodeFiller = '?';

        /// <summary>
        /// <see cref="BindableProperty"/> for <see cref="CodeLength"/> property
        /// </summary>
        public static readonly BindableProperty CodeLengthProperty = BindableProperty.Create(
            nameof(CodeLength),
            typeof(int),
            typeof(CodeEntry),
            4,
            BindingMode.OneWay,
            propertyChanged: CodeLengthChanged);

        /// <summary>
        /// <see cref="BindableProperty"/> for the <see cref="Text"/> property.
        /// </summary>
        public static readonly BindableProperty TextProperty = BindableProperty.Create(
          nameof(Text),
          typeof(string),
          typeof(CodeEntry),
          string.Empty,
          BindingMode.OneWay,
          propertyChanged: TextChanged);

        /// <summary>
        /// Holds the five parts in display order. This order decides where focus moves next and
        /// which part receives each piece of a split code.
        /// </summary>
        private Entry[] entries;
        /// <summary>
        /// True while the handlers are detached. The TextChanged callback reads it so that Text
        /// written by the control itself is not split back into the parts.
        /// </summary>
        private bool _ignoreEvents;

        /// <summary>
        /// Creates a new instance of the <see cref="CodeEntry"/> class.
        /// </summary>
        public CodeEntry()
        {
            InitializeComponent();
            Part1.Keyboard = Keyboard.Create(KeyboardFlags.CapitalizeCharacter);
            Part2.Keyboard = Keyboard.Create(KeyboardFlags.CapitalizeCharacter);
            Part3.Keyboard = Keyboard.Create(KeyboardFlags.CapitalizeCharacter);
            Part4.Keyboard = Keyboard.Create(KeyboardFlags.CapitalizeCharacter);
            Part5.Keyboard = Keyboard.Create(KeyboardFlags.CapitalizeCharacter);
            entries = new Entry[] { Part1, Part2, Part3, Part4, Part5 };
            // The property-changed callback does not run for the default value. It is called here,
            // after entries exists, so that every part gets the XXXX placeholder for the default
            // length of 4.
            CodeLengthChanged(this, 0, CodeLength);
        }

        /// <summary>
        /// Gets or sets the maximum length of a code. This is a bindable property.     
        /// </summary>
        public int CodeLength
        {
            get => (int)GetValue(CodeLengthProperty);
            set => SetValue(CodeLengthProperty, value);
        }

        /// <summary>
        /// Gets or sets the code entered.
        /// </summary>
        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        /// <summary>
        /// Attaches the text and focus handlers to all five parts and clears _ignoreEvents. It is
        /// always called after unhookEvents, to restore normal handling.
        /// </summary>
        private void hookEvents()
        {
            Part1.TextChanged += EntryChanged;
            Part1.Focused += OnFocus;
            Part2.TextChanged += EntryChanged;
            Part2.Focused += OnFocus;
            Part3.TextChanged += EntryChanged;
            Part3.Focused += OnFocus;
            Part4.TextChanged += EntryChanged;
            Part4.Focused += OnFocus;
            Part5.TextChanged += EntryChanged;
            Part5.Focused += OnFocus;
            _ignoreEvents = false;
        }

        private void unhookEvents()
        {
            Part1.TextChanged -= EntryChanged;
            Part1.Focused -= OnFocus;
            Part2.TextChanged -= EntryChanged;
            Part2.Focused -= OnFocus;
            Part3.TextChanged -= EntryChanged;
            Part3.Focused -= OnFocus;
            Part4.TextChanged -= EntryChanged;
            Part4.Focused -= OnFocus;
            Part5.TextChanged -= EntryChanged;
            Part5.Focused -= OnFocus;
            _ignoreEvents = true;
        }

        private void OnFocus(object sender, FocusEventArgs e)
        {
            if (sender is Entry entry)
            {
                // When an entry receives focus, assume the user 
                // is entering a new code and clear the entry
                unhookEvents();
                // The part is cleared while the handlers are detached, so this edit does not run
                // EntryChanged, and Text keeps its previous value until the user types.
                entry.Text = null;
                hookEvents();
            }
        }

        // Aggregates the text of the entries into the Text property,
        // padding incomplete parts with filler characters
        // e.g.
        // entries "ab", "cd", "ef", "gh" and "" with a code length of 2
        // will result in 
        // "ab-cd-ef-gh-??" being set as the Text property
        private void EntryChanged(object sender, TextChangedEventArgs args)
        {
            if (sender is Entry entry)
            {
                // The handlers stay detached for the whole method. As a result, the Focus calls
                // below do not clear the part that gains focus, the text assignments do not run
                // this method again, and the Text setter does not re-split the value.
                unhookEvents();
                // If a particular input is a full code, 
                // move to the next available input
                if (entry.Text.Length == CodeLength && Text.Contains(CodeFiller))
                {
                    for (int i = 0; i < entries.Length; i++)
                    {
                        if (entries[i] == entry)
                        {
                            if (i + 1 < entries.Length)
                            {
                                // Moves focus to the next part without clearing it, because
                                // OnFocus is detached at this point.
                                entries[i + 1].Focus();
                            }
                            else
                            {
                                // The last part has no part after it, so focus is dropped instead.
                                entries[i].Unfocus();
                            }
                        }
                    }
                }
                // In the case the user has pasted more than a single code 
                // element, split out the pasted value to the inputs.
                // This is done since the code length is fixed
                else if (entry.Text.Length >= CodeLength)
                {
                    // Example with CodeLength 4: pasting ABCD-EFGH-IJKL into Part1 sets Part1 to
                    // ABCD, Part2 to EFGH and Part3 to IJKL, while Part4 and Part5 keep their
                    // text.
                    var parts = entry.Text.Split('-');
                    for (int i = 0; i < Math.Min(parts.Length, entries.Length); i++)
                    {
                        entries[i].Text = parts[i];
                    }
                }
                var builder = new StringBuilder();
                // Aggregate all code text elements to set the Text property
                foreach (var e in entries)
                {
                    // With CodeLength 4 and parts ABCD, EFGH, IJKL and two empty parts, the result
                    // is ABCD-EFGH-IJKL-????-????.
                    builder.Append(formatEntryText(e.Text ?? string.Empty));
                    builder.Append('-');
                }
                // Drops the trailing dash. There are always five parts, so the builder is never
                // empty here.
                builder.Length -= 1;
                // Because _ignoreEvents is true, the TextChanged callback returns at once, so this
                // value is not pushed back into the parts.
                Text = builder.ToString();
                hookEvents();
            }
        }

        // Adds the filler characters required for the target entry.
        private string formatEntryText(string input)
        {
            // Input longer than CodeLength skips the loop below and is returned whole, so overlong
            // parts are not trimmed. Example with length 4: AB becomes AB??.
            if (input.Length == CodeLength)
            {
                return input;
            }

            var builder = new StringBuilder(CodeLength);
            builder.Append(input);
            for (int i = builder.Length; i < CodeLength; i++)
            {
                builder.Append(CodeFiller);
            }
            return builder.ToString();
        }

        // If the code length is updated, make the placeholder text of the 
        // controls reflect the required formatting;          
        static void CodeLengthChanged(BindableObject bindable, object old, object newValue)
        {
            if (bindable is CodeEntry control && newValue is int value)
            {
                // Builds one X per position, for example XXXXXX for length 6. A length of zero
                // gives an empty placeholder.
                var builder = new StringBuilder(value);
                for (int i = 0; i < value; i++)
                {
                    builder.Append('X');
                }
                var placeholder = builder.ToString();
                foreach (var e in control.entries)
                {
                    e.Placeholder = placeholder;
                }
            }
        }

        // If the Text property was set externally, 
        // set each code entry as per the parts of the code.
        static void TextChanged(BindableObject bindable, object old, object newValue)
        {
            if (bindable is CodeEntry control)
            {
                // Skips the split when the control itself is writing Text.
                if (control._ignoreEvents)
                {
                    return;
                }
                control.unhookEvents();
                if (newValue is string value)
                {
                    var parts = value.Split('-');
                    // Fills the parts in order. Pieces after the fifth are ignored, and if there
                    // are fewer pieces, the remaining parts keep their text. A null value leaves
                    // every part unchanged.
                    for (int i = 0; i < Math.Min(parts.Length, 5); i++)
                    {
                        control.entries[i].Text = parts[i];
                    }
                }
                // Runs whether or not the value was a string, so the handlers are always
                // reattached.
                control.hookEvents();
            }
        }
    }
}
