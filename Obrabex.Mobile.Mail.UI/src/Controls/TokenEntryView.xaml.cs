/*
 * Turns typed text into recipient tokens inside a token layout and keeps them in step with a bound
 * list. Typed text reaches AddToken through the entry's ProcessToken and Unfocused events or
 * through Resolve. Valid addresses are stored in _tokens, converted through TokenConverter when
 * one is set, and most changes then go through RefreshTokens, which rebuilds the token views from
 * _tokens. The _isExpanded flag decides whether all tokens or only the first are drawn. The
 * layout's LayoutChanged handler then shows either the input or the "+N more" label. Suggestions
 * feed a list whose taps add tokens, and a theme change triggers a delayed full redraw.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Obrabex.Mobile.Mail.UI.Controls
{

    

    
    
    [XamlCompilationAttribute(XamlCompilationOptions.Compile)]
    
    public partial class TokenEntryView : ContentView
    {
       
        #region editor values

        /// <summary>
        /// Bound list of recipients. A new non-null enumerable becomes the backing store, or a copy
        /// of it does, through BindTokenSource. Setting null leaves the previous list in place,
        /// because the callback only acts on an IEnumerable.
        /// </summary>
        public static readonly BindableProperty TokensSourceProperty =
            BindableProperty.Create(nameof(TokensSource), typeof(IEnumerable), typeof(TokenEntryView), null, BindingMode.TwoWay,
                propertyChanged: OnTokensSourceChanged);

        /// <summary>
        /// Works in both directions: ConvertTo turns stored items and tapped suggestions into
        /// tokens for display, and ConvertBack turns a new token into the item stored in the list.
        /// Without a converter, tokens are stored and shown by their string form.
        /// </summary>
        public static readonly BindableProperty TokenConverterProperty =
            BindableProperty.Create(nameof(TokenConverter), typeof(ITokenConverter), typeof(TokenEntryView), null, BindingMode.TwoWay);

        /// <summary>
        /// Items offered below the entry. Changing this rebinds the suggestion list, and its frame
        /// shows only while the sequence holds at least one item.
        /// </summary>
        public static readonly BindableProperty SuggestionsProperty =
            BindableProperty.Create(nameof(Suggestions), typeof(IEnumerable<object>), typeof(TokenEntryView), null, BindingMode.TwoWay, null,
                OnSuggestionsChanged);

        public static readonly BindableProperty TokenColorProperty =
            BindableProperty.Create(nameof(TokenColor), typeof(Color), typeof(TokenEntryView), Color.Transparent, BindingMode.TwoWay);

        /// <summary>
        /// Text color of the input. A change rebuilds the input entry through InitInput, which
        /// keeps its current text.
        /// </summary>
        public static readonly BindableProperty EntryColorProperty =
            BindableProperty.Create(nameof(EntryColor), typeof(Color), typeof(TokenEntryView), Color.White,
                BindingMode.TwoWay, propertyChanged: OnEntryColorChanged);

        public static readonly BindableProperty TokenTextColorProperty =
            BindableProperty.Create(nameof(TokenTextColor), typeof(Color), typeof(TokenEntryView), Color.Black, BindingMode.TwoWay);

        public static readonly BindableProperty TokenBorderColorProperty =
            BindableProperty.Create(nameof(TokenBorderColor), typeof(Color), typeof(TokenEntryView), Color.Black, BindingMode.TwoWay);

        public static readonly BindableProperty TokenCornerRadiusProperty =
            BindableProperty.Create(nameof(TokenCornerRadius), typeof(int), typeof(TokenEntryView), 0, BindingMode.TwoWay);

        public static readonly BindableProperty MaxHeightProperty =
        BindableProperty.Create(nameof(MaxHeight), typeof(double), typeof(TokenEntryView), double.PositiveInfinity, BindingMode.TwoWay);

        public static readonly BindableProperty WatermarkProperty =
            BindableProperty.Create(nameof(Watermark), typeof(string), typeof(TokenEntryView), string.Empty, BindingMode.TwoWay, null, OnWatermarkChanged);

        /// <summary>
        /// Applied to the rows of SuggestionList by OnSuggestionTemplateChanged.
        /// </summary>
        public static readonly BindableProperty SuggestionTemplateProperty =
            BindableProperty.Create(nameof(SuggestionTemplate), typeof(DataTemplate), typeof(TokenEntryView), null, BindingMode.TwoWay, null, OnSuggestionTemplateChanged);
        #endregion

        #region Private fields


        static readonly Regex EmailRegex = new Regex(@"^[-'\w\._%&={}+#]+@[\w.-]+\.[\w-]{2,}$");
               
        /// <summary>
        /// The current text entry. InitInput replaces it whenever EntryColor changes, so its
        /// handlers are attached there and not in the constructor.
        /// </summary>
        TokenEntry _input;
        /// <summary>
        /// Starts false, so the view begins collapsed. Only Expand and Collapse write it, and each
        /// one redraws the tokens.
        /// </summary>
        bool _isExpanded;
        /// <summary>
        /// Shows the "+N more" count. It stays a child of TokenLayout, and
        /// TokenLayout_LayoutChanged shows or hides it.
        /// </summary>
        readonly Label _moreLabel;
        /// <summary>
        /// A private List&lt;string&gt; until TokensSource is bound. After that it is either the
        /// bound IList itself or a List&lt;object&gt; copy of a source that is not a list.
        /// </summary>
        IList _tokens;
        #endregion
        #region bindable props

        /// <summary>
        /// True while the entry holds text that has not yet become a token. OnTextChanged sets it
        /// and AddToken clears it.
        /// </summary>
        public static readonly BindableProperty HasIncompleteEntryProperty =
            BindableProperty.Create(nameof(HasIncompleteEntry), typeof(bool), typeof(TokenEntryView),false, BindingMode.TwoWay);

        /// <summary>
        /// Executed with a null parameter after a token is removed through its delete tap.
        /// </summary>
        public static readonly BindableProperty OnItemRemovedProperty =
                    BindableProperty.Create(nameof(OnItemRemoved), typeof(ICommand), typeof(TokenEntryView), null, BindingMode.TwoWay);

        /// <summary>
        /// Executed with a null parameter only after typed text passes validation in
        /// AddToken(string). Tokens added from a suggestion tap do not run it.
        /// </summary>
        public static readonly BindableProperty OnItemAddedProperty =
                            BindableProperty.Create(nameof(OnItemAdded), typeof(ICommand), typeof(TokenEntryView), null, BindingMode.TwoWay);

        
            

        #endregion

        #region public properties

        public Color EntryColor
        {
            get { return (Color)GetValue(EntryColorProperty); }
            set { SetValue(EntryColorProperty, value); }
        }

        public bool HasIncompleteEntry
        {
            get { return (bool)GetValue(HasIncompleteEntryProperty); }
            set { SetValue(HasIncompleteEntryProperty, value); }
        }

       

        /// <summary>
        /// Reads the backing list directly, so it counts typed tokens even when no TokensSource is
        /// bound.
        /// </summary>
        public bool HasTokens => _tokens.Count > 0;

        public double MaxHeight
        {
            get { return (double)GetValue(MaxHeightProperty); }
            set { SetValue(MaxHeightProperty, value); }
        }

        public ICommand OnItemAdded
        {
            get { return (ICommand)GetValue(OnItemAddedProperty); }
            set { SetValue(OnItemAddedProperty, value); }
        }

        public ICommand OnItemRemoved
        {
            get { return (ICommand)GetValue(OnItemRemovedProperty); }
            set { SetValue(OnItemRemovedProperty, value); }
        }

        

        public IEnumerable<object> Suggestions
        {
            get { return GetValue(SuggestionsProperty) as IEnumerable<object>; }
            set { SetValue(SuggestionsProperty, value); }
        }

        public DataTemplate SuggestionTemplate
        {
            get { return (DataTemplate)GetValue(SuggestionTemplateProperty); }
            set { SetValue(SuggestionTemplateProperty, value); }
        }

        public Color TokenBorderColor
        {
            get { return (Color)GetValue(TokenBorderColorProperty); }
            set { SetValue(TokenBorderColorProperty, value); }
        }

        public Color TokenColor
        {
            get { return (Color)GetValue(TokenColorProperty); }
            set { SetValue(TokenColorProperty, value); }
        }

        public ITokenConverter TokenConverter
        {
            get { return (ITokenConverter)GetValue(TokenConverterProperty); }
            set { SetValue(TokenConverterProperty, value); }
        }

        public int TokenCornerRadius
        {
            get { return (int)GetValue(TokenCornerRadiusProperty); }
            set { SetValue(TokenCornerRadiusProperty, value); }
        }

        public IEnumerable TokensSource
        {
            get { return (IEnumerable)GetValue(TokensSourceProperty); }
            set { SetValue(TokensSourceProperty, value); }
        }

        public Color TokenTextColor
        {
            get { return (Color)GetValue(TokenTextColorProperty); }
            set { SetValue(TokenTextColorProperty, value); }
        }

        public string Watermark
        {
            get { return (string)GetValue(WatermarkProperty); }
            set { SetValue(WatermarkProperty, value); }
        }

        #endregion

        /// <summary>
        /// Raised when the input gains focus, after the view has expanded.
        /// </summary>
        public event EventHandler Selected;
        /// <summary>
        /// Forwards the input's text changes, after HasIncompleteEntry has been updated.
        /// </summary>
        public event EventHandler<TextChangedEventArgs> TextChanged;

        public TokenEntryView()
        {
       
            // The list has to exist before anything calls RefreshTokens or HasTokens. It stays
            // this string list if no TokensSource is ever bound.
            _tokens = new List<string>();
            InitializeComponent();

            if (DesignMode.IsDesignModeEnabled)
            {
                Watermark = "To:";
            }

            // Builds the first input entry with the default EntryColor. Later color changes
            // rebuild it through OnEntryColorChanged.
            InitInput(EntryColor);
            _moreLabel = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(0, 6),
                MinimumWidthRequest =  100,
                HeightRequest = 20,
                IsVisible = false
            };
            _moreLabel.FontSize = Device.GetNamedSize(NamedSize.Micro, _moreLabel);

            TokenLayout.Children.Add(_moreLabel);

            // Visibility of the input and the more label is decided after each layout pass, once
            // the token views are in place.
            TokenLayout.LayoutChanged += TokenLayout_LayoutChanged;

            // A tapped suggestion becomes a token without the email check. The frame is then
            // hidden and focus returns to the input so typing can go on.
            SuggestionList.ItemTapped += (sender, args) =>
            {
                var suggestion = TokenConverter != null
                  ? TokenConverter.ConvertTo(args.Item)
                  : new Token(args.Item.ToString(), false);
                AddToken(suggestion);
                SuggestionsFrame.IsVisible = false;
                _input.Focus();
            };

            // Tapping anywhere in the token area focuses the input, and focusing expands the view
            // through OnSelected.
            var tapper = new TapGestureRecognizer();
            tapper.Tapped += (sender, args) =>
            {
                _input.Focus();
            };
            TokenLayout.GestureRecognizers.Add(tapper);

            if (DesignMode.IsDesignModeEnabled)
            {
                Suggestions = new[] { "suggeston1", "suggestion2" };
            }

            Application.Current.RequestedThemeChanged += Redraw;


        }

        /// <summary>
        /// Removes the theme handler added in the constructor.
        /// </summary>
        ~TokenEntryView()
        {
            Application.Current.RequestedThemeChanged -= Redraw;
        }

        #region Public methods

        /// <summary>
        /// Shows every token. Does nothing when the view is already expanded.
        /// </summary>
        public void Expand()
        {
            if (_isExpanded)
                return;

            _isExpanded = true;
            RefreshTokens();
        }

        /// <summary>
        /// Does nothing with zero or one token, since the collapsed view would look the same. With
        /// 3 tokens it redraws only the first one, and the layout pass then shows "+2 more".
        /// </summary>
        public void Collapse()
        {
            if (!_isExpanded || _tokens.Count <= 1)
                return;

            _isExpanded = false;
            RefreshTokens();
        }

        /// <summary>
        /// Invalid text makes AddToken return false, and the text stays in the input so it can be
        /// corrected.
        /// </summary>
        public void Resolve()
        {
            if (string.IsNullOrEmpty(_input.Text))
                return;

            if (!AddToken(_input.Text))
                return;

            _input.Text = null;
        }


        /// <summary>
        /// Discards whatever is typed but not yet a token. Existing tokens are left as they are.
        /// </summary>
        public void ClearInvalidRecipients()
        {
            _input.Text = null;
        }

        
        #endregion // Public methods

        #region Private methods

        /// <summary>
        /// Moves the CollectionChanged subscription from the old ItemsSource to the new one, so
        /// only the current source can toggle the frame. It then sets visibility once. A null
        /// source detaches the old one and hides the frame.
        /// </summary>
        private void SetupSuggestionSource(IEnumerable source)
        {
            var oldCollection = SuggestionList.ItemsSource as INotifyCollectionChanged;
            if (oldCollection != null)
            {
                oldCollection.CollectionChanged -= UpdateSuggestionList;
            }

            SuggestionList.ItemsSource = source;

            var newCollection = source as INotifyCollectionChanged;
            if (newCollection != null)
            {
                newCollection.CollectionChanged += UpdateSuggestionList;
            }

            UpdateSuggestionList();

        }

        /// <summary>
        /// Trims the text, and returns false with nothing added when the result is empty or fails
        /// EmailRegex. On success it runs OnItemAdded. Callers use the result to decide whether the
        /// entry keeps its text.
        /// </summary>
        private bool AddToken(string email)
        {
            // trim the email first
            email = email.Trim();
            if (string.IsNullOrEmpty(email))
            {
                return false;
            }

            var token = new Token(email, false);
            if (!IsValidEmailAddress(token.Address))
            {
                return false;
            }

            AddToken(token);
            OnItemAdded?.Execute(null);
            return true;
        }

        private void AddToken(Token token)
        {
            // A string list only receives a non-blank string, so a converter that returns null or
            // a blank value adds nothing. Any other list takes the ConvertBack result or the
            // string form as it is.
            if (_tokens is IList<string>)
            {
                var val = string.Empty; 
                if (TokenConverter != null)
                {
                    var objVal = TokenConverter.ConvertBack(token);
                    if (objVal != null)
                        val = objVal.ToString();
                }
                else
                    val = token.ToString(); 
                if (!string.IsNullOrWhiteSpace(val))
                    _tokens.Add(val);
            }
            else
            {
                _tokens.Add(TokenConverter != null
                    ? TokenConverter.ConvertBack(token)
                    : token.ToString());
            }

            // Rejected text never reaches this point, so invalid text stays in the input.
            _input.Clear();

            HasIncompleteEntry = false;

            RefreshTokens();
        }

        /// <summary>
        /// Replaces the input entry with a new one in the given color and carries over any typed
        /// text. All event handlers are attached here because each call creates a new entry object.
        /// </summary>
        private void InitInput(Color textColor)
        {
            var text = string.Empty;
            if (_input != null)
            {
                text = _input.Text;
                TokenLayout.Children.Remove(_input);
            }

            _input = new TokenEntry
            {
                IsTextPredictionEnabled = false,
                IsSpellCheckEnabled = false,
                MinimumWidthRequest = 60,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                TextColor = textColor,
                Text = text
            };

             // Reports rejection back through args.Cancel when AddToken refuses the text.
             _input.ProcessToken += (sender, args) => { args.Cancel = !AddToken(args.Value); };
            // OnItemRemoved is not run on this path.
            _input.DeleteToken +=  (sender, args) => { DeleteLastToken(); };
            _input.TextChanged +=  (sender, args) =>
            {
                OnTextChanged(args.NewTextValue);
                TextChanged?.Invoke(this, args);
            };
            _input.Focused += (o, a) =>
            {
                OnSelected();
            };

            // After focus is lost, waits 100 ms and then adds any leftover text as a token. The
            // result is ignored, so invalid text remains in the input.
            _input.Unfocused += async (o, a) =>
            {
                await Task.Delay(100);
                // Automatically process any input that wasn't processed
                if (!string.IsNullOrEmpty(_input.Text))
                {
                    AddToken(_input.Text);
                }

            };
            TokenLayout.Children.Add(_input);
        }

        protected void OnSelected()
        {
            // The view expands before listeners hear about the selection.
            Expand();
            Selected?.Invoke(this, EventArgs.Empty);
        }

        private void OnTextChanged(string newvalue)
        {
            HasIncompleteEntry = !string.IsNullOrEmpty(newvalue);
        }

        /// <summary>
        /// Switches the backing list to a newly bound source, moving the CollectionChanged
        /// subscription from the previous list to the new one.
        /// </summary>
        private void BindTokenSource(IEnumerable source)
        {
            var oldCollection = _tokens as INotifyCollectionChanged;
            if (oldCollection != null)
            {
                oldCollection.CollectionChanged -= SourceChanged;
            }

            // Convert the source to a List<object> if it is not already an IList.
            if (source is IList)
            {
                _tokens = (IList)source;
            }
            else
            {
                // The copy is taken once, so tokens this view adds later go to the copy. The bound
                // source only sees them when it is itself an IList.
                _tokens = new List<object>();
                foreach(var val in source)
                    _tokens.Add(val); 
                
            }

            var newCollection = source as INotifyCollectionChanged;
            if (newCollection != null)
            {
                newCollection.CollectionChanged += SourceChanged;
            }

            RefreshTokens();
        }

        /// <summary>
        /// Any change to a bound observable list redraws all tokens from _tokens.
        /// </summary>
        private void SourceChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RefreshTokens();
        }

        private bool IsValidEmailAddress(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                return false;
            }

            return EmailRegex.IsMatch(token);
        }

        /// <summary>
        /// With no tokens the index is -1 and nothing is removed.
        /// </summary>
        private void DeleteLastToken()
        {
            var itemToRemove = _tokens.Count - 1;
            if (itemToRemove >= 0)
            {
                _tokens.RemoveAt(itemToRemove);
                RefreshTokens();
            }
        }

        /// <summary>
        /// Rebuilds all token views from _tokens using the current color and radius values. When
        /// expanded, every item gets a selectable view. When collapsed, only the first item is
        /// drawn and marked not selectable, and an empty list draws nothing.
        /// </summary>
        private void RefreshTokens()
        {
            RemoveAllTokens();

            var tokenColor = TokenColor;
            var tokenTextColor = TokenTextColor;
            var tokenBorderColor = TokenBorderColor;
            var cornerRadius = TokenCornerRadius;

            if (_isExpanded)
            {
                foreach (var token in _tokens)
                {
                    TokenLayout.Children.Add(CreateToken(token, tokenTextColor, tokenColor, tokenBorderColor, cornerRadius));
                }
            }
            else if (_tokens.Count > 0)
            {
                var token = _tokens[0];
                TokenLayout.Children.Add(CreateToken(token, tokenTextColor, tokenColor, tokenBorderColor, cornerRadius, false));
            }
        }

        private void UpdateSuggestionList(object sender, EventArgs eventArgs)
        {
            UpdateSuggestionList();
        }

        private void UpdateSuggestionList()
        {
            // A null Suggestions hides the frame, because null > 0 is false. Count() walks the
            // whole sequence on every update.
            SuggestionsFrame.IsVisible = Suggestions?.Count() > 0;
        }

        /// <summary>
        /// When expanded, the input always shows. When collapsed with 4 tokens, more is 3: the
        /// input hides, the label shows, and the label gets "+3 more". With
        /// 0 or 1 token the label hides and the input returns.
        /// </summary>
        private void TokenLayout_LayoutChanged(object sender, EventArgs e)
        {
            if (_isExpanded)
            {
                _input.IsVisible = true;
                _moreLabel.IsVisible = false;
                return;
            }

            var more = _tokens.Count - 1;
            if (more > 0)
            {
                if (_moreLabel.Text != $"+{more} more")
                {
                    _moreLabel.Text = $"+{more} more";
                }

                _input.IsVisible = false;
                _moreLabel.IsVisible = true;
                return;
            }

            _moreLabel.IsVisible = false;
            _input.IsVisible = true;
        }

        /// <summary>
        /// Stores the original item in Tag so a delete tap can remove it from _tokens. The
        /// displayed text comes from TokenConverter.ConvertTo when a converter is set.
        /// </summary>
        private TokenView CreateToken(object token, Color textColor, Color backgroundColor, Color borderColor,  int radius, bool canSelect = true)
        {
            var text = TokenConverter != null ? TokenConverter.ConvertTo(token).ToString() : token.ToString();
            var tokenView = new TokenView
            {
                Text = text,
                TokenBackgroundColor = backgroundColor,
                TokenTextColor = textColor, 
                TokenBorderColor = borderColor,
                CornerRadius = radius,
                Tag = token,
                CanSelect = canSelect
            };
            tokenView.Tapped += TokenView_Tapped;
            tokenView.TokenDeleteTapped += DeleteToken_Tapped;

            return tokenView;
        }

        /// <summary>
        /// Detaches this view's handlers from every current token view before the layout clears
        /// them, so old views cannot call back into it.
        /// </summary>
        private void RemoveAllTokens()
        {
            foreach (var childView in TokenLayout.Children)
            {
                if(childView is TokenView tokenView)
                {
                    tokenView.Tapped -= TokenView_Tapped;
                    tokenView.TokenDeleteTapped -= DeleteToken_Tapped;
                }
            }

            TokenLayout.ClearAllTokens();
        }

        private void TokenView_Tapped(object sender, EventArgs e)
        {
            if( ! _isExpanded )
            {
                Expand();
            }
        }

        /// <summary>
        /// Fades the tapped token out over 100 ms, removes its item from _tokens, runs
        /// OnItemRemoved and drops the view. When _tokens is an observable bound list, its
        /// CollectionChanged also reaches SourceChanged, which redraws all tokens.
        /// </summary>
        private async void DeleteToken_Tapped(object sender, EventArgs e)
        {
            var selectedToken = sender as TokenView;
            if (selectedToken is null)
            {
                return;
            }

            await selectedToken.FadeTo(0, 100);

            _tokens.Remove(selectedToken.Tag);
            OnItemRemoved?.Execute(null);
            TokenLayout.Children.Remove(selectedToken);
        }

        private async void Redraw(object sender, AppThemeChangedEventArgs e)
        {
            // Waits 350 ms after the theme change before rebuilding the token views and suggestion
            // rows.
            await System.Threading.Tasks.Task.Delay(350);
            RefreshTokens();
            RedrawSuggestionsList();
        }

        // Usually called only on a theme change
        private void RedrawSuggestionsList()
        {
            // Detaching and reattaching the same source makes the ListView build its rows again.
            SetupSuggestionSource(null);
            SetupSuggestionSource(Suggestions);
        }
        #endregion // Private methods

        #region event handlers

        private static void OnTokensSourceChanged(BindableObject obj, object oldValue, object newValue)
        {
            if (newValue is IEnumerable source)
            {
                (obj as TokenEntryView)?.BindTokenSource(source);
            }
        }

        private static void OnSuggestionsChanged(BindableObject obj, object oldValue, object newValue)
        {
            var tokenEntryView = obj as TokenEntryView;
            // A value that is not an IEnumerable arrives as null, which detaches the list and
            // hides the suggestions.
            tokenEntryView?.SetupSuggestionSource(newValue as IEnumerable);
        }

        private static void OnWatermarkChanged(BindableObject obj, object oldValue, object newValue)
        {
            var tokenEntryView = obj as TokenEntryView;
            if (tokenEntryView != null)
            {
                tokenEntryView.WatermarkLabel.Text = newValue as string;
            }
        }

        private static void OnSuggestionTemplateChanged(BindableObject obj, object oldValue, object newValue)
        {
            var tokenEntryView = obj as TokenEntryView;
            if (tokenEntryView != null)
            {
                tokenEntryView.SuggestionList.ItemTemplate = newValue as DataTemplate;
            }
        }

        private static void OnEntryColorChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var tokenEntryView = bindable as TokenEntryView;
            if (tokenEntryView != null && newValue is Color)
            {
                var color = (Color)newValue;
                // Each color change creates a new input entry in that color.
                tokenEntryView.InitInput(color);
            }
        }

        #endregion
    }
}
