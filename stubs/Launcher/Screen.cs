// The Android host stand-in's screen: it shows in plain text what a device would draw, walking the
// Xamarin.Forms visual tree of the page on show (through NavigationPage, FlyoutPage and TabbedPage current
// pages, the modal stack and Rg.Plugins.Popup's popups), with the dialogs on top (Android AlertDialogs and
// Xamarin.Forms alerts, action sheets and prompts, a list row's long-press menu). Every element that takes
// input gets a number, and the typed commands act on them as a finger would: tap, type (ending with the
// keyboard's Done key), long press (hold), swipe, pull to refresh, expand a tree node; Home and back to the app.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Android.App;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Page = Xamarin.Forms.Page;

namespace AndroidHost
{
    sealed class Screen
    {
        sealed class Target
        {
            public string Text;
            public bool IsItem;
            public Action Tap;
            public Action<string> Type;
            public Action Hold;
            public Action<string> Swipe;
            public Action Expand;
        }

        readonly List<object> _formsDialogs = new List<object>();
        readonly ConditionalWeakTable<object, View> _itemViews = new ConditionalWeakTable<object, View>();
        readonly List<Target> _targets = new List<Target>();
        readonly Dictionary<object, string> _promptValues = new Dictionary<object, string>();
        StringBuilder _text;
        string _shown;
        Action _pull;
        (string Of, IList<MenuItem> Items)? _menu;

        public Screen()
        {
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, args) => _formsDialogs.Add(args));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName, (page, args) => _formsDialogs.Add(args));
            MessagingCenter.Subscribe<Page, PromptArguments>(this, Page.PromptSignalName, (page, args) => _formsDialogs.Add(args));
        }

        public bool ShowsPage => Xamarin.Forms.Application.Current?.MainPage != null;

        /// <summary>Draws the screen again; prints it and answers true when it differs from what is shown.</summary>
        public bool Refresh(bool force = false)
        {
            var text = Draw();
            if (text == _shown && !force)
            {
                return false;
            }

            _shown = text;
            Console.Write(text);
            return true;
        }

        string Draw()
        {
            _targets.Clear();
            _pull = null;
            _text = new StringBuilder();
            var main = Xamarin.Forms.Application.Current?.MainPage;
            var page = main?.Navigation.ModalStack.LastOrDefault() ?? main;
            var popup = Popups().LastOrDefault();
            if (ActivityThread.InBackground)
            {
                Line(0, "(home screen: the app is in the background; 'resume' brings it back)");
            }
            else if (DrawDialogs())
            {
                Line(0, $"(over {Title(popup ?? page)})");
            }
            else if (popup != null)
            {
                Line(0, $"popup over {Title(page)}:");
                DrawPage(popup, 0);
            }
            else if (page != null)
            {
                DrawPage(page, 0);
            }
            else
            {
                Line(0, "(nothing on screen)");
            }

            return "----------------------------------------\n" + _text;
        }

        bool DrawDialogs()
        {
            _formsDialogs.RemoveAll(Answered);
            var dialog = _formsDialogs.LastOrDefault() ?? ActivityThread.Dialogs.LastOrDefault() ?? (object)_menu;
            switch (dialog)
            {
                case ValueTuple<string, IList<MenuItem>> menu:
                    Line(0, $"menu of {menu.Item1}:");
                    foreach (var item in menu.Item2)
                    {
                        Add(1, $"button {item.Text}", () => ((IMenuItemController)item).Activate(), enabled: item.IsEnabled, label: item.Text);
                    }

                    return true;
                case AlertDialog alert:
                    Line(0, $"dialog: {alert.Title}");
                    Line(1, alert.Message);
                    if (alert.View is Android.Widget.EditText field)
                    {
                        Add(1, $"field {field.Hint}: {field.Text}", null, text => field.Text = text);
                    }

                    for (var i = 0; i < (alert.Items?.Length ?? 0); i++)
                    {
                        var which = i;
                        Add(1, alert.Items[i], () => alert.Click(which));
                    }

                    foreach (var button in alert.Buttons)
                    {
                        Add(1, $"button {button.Value.Text}", () => alert.Click(button.Key), label: button.Value.Text);
                    }

                    return true;
                case AlertArguments alert:
                    Line(0, $"alert: {alert.Title}");
                    Line(1, alert.Message);
                    if (alert.Accept != null)
                    {
                        Add(1, $"button {alert.Accept}", () => alert.SetResult(true), label: alert.Accept);
                    }

                    Add(1, $"button {alert.Cancel}", () => alert.SetResult(false), label: alert.Cancel);
                    return true;
                case ActionSheetArguments sheet:
                    Line(0, $"action sheet: {sheet.Title}");
                    foreach (var button in new[] { sheet.Destruction }.Concat(sheet.Buttons ?? Enumerable.Empty<string>()).Concat(new[] { sheet.Cancel }).Where(b => b != null))
                    {
                        Add(1, $"button {button}", () => sheet.SetResult(button), label: button);
                    }

                    return true;
                case PromptArguments prompt:
                    Line(0, $"prompt: {prompt.Title}");
                    Line(1, prompt.Message);
                    var value = _promptValues.TryGetValue(prompt, out var typed) ? typed : prompt.InitialValue;
                    Add(1, $"field {prompt.Placeholder}: {value}", null, text => _promptValues[prompt] = text);
                    Add(1, $"button {prompt.Accept}", () => prompt.SetResult(value), label: prompt.Accept);
                    Add(1, $"button {prompt.Cancel}", () => prompt.SetResult(null), label: prompt.Cancel);
                    return true;
                default:
                    return false;
            }
        }

        static bool Answered(object dialog) => dialog switch
        {
            AlertArguments alert => alert.Result.Task.IsCompleted,
            ActionSheetArguments sheet => sheet.Result.Task.IsCompleted,
            PromptArguments prompt => prompt.Result.Task.IsCompleted,
            _ => true,
        };

        /// <summary>
        /// Drawing a page marks it platform-enabled, which a renderer does on a device.
        /// Xamarin.Forms holds back a page's alerts, action sheets and prompts until that flag is
        /// set.
        /// </summary>
        void DrawPage(Page page, int depth)
        {
            ((IVisualElementController)page).IsPlatformEnabled = true;
            switch (page)
            {
                case FlyoutPage flyout:
                    if (flyout.IsPresented)
                    {
                        Line(depth, "flyout (open; 'flyout' closes it):");
                        DrawPage(flyout.Flyout, depth + 1);
                    }
                    else
                    {
                        DrawPage(flyout.Detail, depth);
                    }

                    break;
                case NavigationPage navigation:
                    DrawPage(navigation.CurrentPage, depth);
                    break;
                case MultiPage<Page> tabs:
                    foreach (var child in tabs.Children)
                    {
                        Add(depth, $"tab {child.Title}{(child == tabs.CurrentPage ? " (on show)" : string.Empty)}", () => tabs.CurrentPage = child, label: child.Title);
                    }

                    DrawPage(tabs.CurrentPage, depth);
                    break;
                default:
                    Line(depth, $"== {Title(page)} ==");
                    foreach (var item in ToolbarItems(page))
                    {
                        Add(depth + 1, $"toolbar {item.Text}", () => ((IMenuItemController)item).Activate(), label: item.Text);
                    }

                    if (Xamarin.Forms.NavigationPage.GetTitleView(page) is View titleView)
                    {
                        DrawView(titleView, depth + 1);
                    }

                    if (page.Parent is NavigationPage parent && parent.Navigation.NavigationStack.Count > 1)
                    {
                        Line(depth + 1, "('back' goes back)");
                    }
                    else if (FlyoutOf(page) != null)
                    {
                        Line(depth + 1, "('flyout' opens the menu)");
                    }

                    foreach (var child in Children(page))
                    {
                        DrawView(child, depth + 1);
                    }

                    break;
            }
        }

        static IEnumerable<ToolbarItem> ToolbarItems(Page page)
        {
            for (Element e = page; e is Page p; e = e.Parent)
            {
                foreach (var item in p.ToolbarItems)
                {
                    yield return item;
                }
            }
        }

        static FlyoutPage FlyoutOf(Element element)
        {
            for (var e = element; e != null; e = e.Parent)
            {
                if (e.Parent is FlyoutPage flyout && flyout.Detail == e)
                {
                    return flyout;
                }
            }

            return null;
        }

        void DrawView(Element element, int depth)
        {
            if (element is VisualElement visual && !visual.IsVisible)
            {
                return;
            }

            var taps = (element as View)?.GestureRecognizers.OfType<TapGestureRecognizer>().ToList();
            if (taps?.Count > 0)
            {
                var text = TextOf(element);
                // A tap fires every tap recognizer on the view, whatever its NumberOfTapsRequired.
                // In Xamarin.Forms a single tap fires only those that require one tap.
                Add(depth, $"tap area: {text}", () => taps.ForEach(t => t.SendTapped((View)element)), label: text);
                depth++;
            }

            switch (element)
            {
                case Label label:
                    Line(depth, label.FormattedText?.ToString() ?? label.Text);
                    return;
                case Entry entry:
                    Add(depth, $"entry {entry.Placeholder}: {(entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text)}", null, text =>
                    {
                        // Typing sets the whole text at once, so TextChanged fires once with the
                        // full value instead of once per key as with a device keyboard.
                        entry.Text = text;
                        entry.SendCompleted();
                    }, entry.IsEnabled);
                    return;
                case Editor editor:
                    Add(depth, $"editor {editor.Placeholder}: {editor.Text}", null, text => editor.Text = text, editor.IsEnabled);
                    return;
                case SearchBar search:
                    Add(depth, $"search {search.Placeholder}: {search.Text}", () => search.OnSearchButtonPressed(), text => search.Text = text, search.IsEnabled);
                    return;
                case Button button:
                    Add(depth, $"button {button.Text}", () => ((IButtonController)button).SendClicked(), enabled: button.IsEnabled, label: button.Text);
                    return;
                case ImageButton image:
                    var name = image.AutomationId ?? image.Source?.ToString();
                    Add(depth, $"button {name}", () => ((IButtonController)image).SendClicked(), enabled: image.IsEnabled, label: name);
                    return;
                case Switch toggle:
                    Add(depth, $"switch {(toggle.IsToggled ? "on" : "off")}", () => toggle.IsToggled = !toggle.IsToggled, enabled: toggle.IsEnabled);
                    return;
                case CheckBox check:
                    Add(depth, $"check {(check.IsChecked ? "on" : "off")}", () => check.IsChecked = !check.IsChecked, enabled: check.IsEnabled);
                    return;
                case ActivityIndicator busy:
                    if (busy.IsRunning)
                    {
                        Line(depth, "(busy)");
                    }

                    return;
                case WebView web when web.Source is HtmlWebViewSource html:
                    // A real WebView runs the page's scripts. Here script, style and head blocks
                    // are dropped, only the text is shown, and nothing on the page takes a tap.
                    Line(depth, "web page:");
                    foreach (var text in HtmlText(html.Html))
                    {
                        Line(depth + 1, text);
                    }

                    return;
                case WebView web:
                    Line(depth, $"web page: {(web.Source as UrlWebViewSource)?.Url}");
                    return;
                case ListView list:
                    if (list.IsPullToRefreshEnabled)
                    {
                        _pull ??= ((IListViewController)list).SendRefreshing;
                    }

                    DrawItems(list, depth, ((ITemplatedItemsView<Cell>)list).TemplatedItems.Select((cell, i) => ((object)cell.BindingContext, TextOf(cell), (Action)(() => list.NotifyRowTapped(i, cell)), (Element)cell)));
                    return;
                case CarouselView carousel:
                    var shown = ItemView(carousel, carousel.ItemsSource?.Cast<object>().ElementAtOrDefault(carousel.Position));
                    if (shown != null)
                    {
                        DrawView(shown, depth);
                    }

                    return;
            }

            var type = element.GetType();
            if (type.GetMethod("StartRefreshing") is MethodInfo startRefreshing)
            {
                _pull ??= () => startRefreshing.Invoke(element, null);
            }

            if (type.GetProperty("Nodes")?.GetValue(element) is IEnumerable nodes && type.GetMethod("TapNode") != null)
            {
                DrawNodes(element, nodes, depth);
                return;
            }

            var itemsSource = type.GetProperty("ItemsSource")?.GetValue(element) as IEnumerable;
            var tapItem = type.GetMethod("TapItem");
            if (itemsSource != null && (!(element is Layout) || tapItem != null))
            {
                var selected = type.GetProperty("SelectedItem");
                DrawItems(element, depth, itemsSource.Cast<object>().Select(item => (item, TextOf(ItemView(element, item)) ?? item?.ToString(),
                    tapItem != null ? () => tapItem.Invoke(element, new[] { item }) : selected?.CanWrite == true ? () => selected.SetValue(element, item) : (Action)null,
                    (Element)ItemView(element, item))));
                return;
            }

            foreach (var child in Children(element))
            {
                DrawView(child, depth);
            }
        }

        /// <summary>A list's items, with the buttons inside each, its long press and swipe, and its swipe actions when swiped open.</summary>
        void DrawItems(Element list, int depth, IEnumerable<(object Item, string Text, Action Pick, Element View)> items)
        {
            var any = false;
            var type = list.GetType();
            var hold = type.GetMethod("HoldItem");
            var swipe = type.GetMethod("SwipeItem");
            foreach (var (item, text, pick, view) in items)
            {
                any = true;
                var target = Add(depth, $"item {text}", pick, isItem: true, label: text);
                if (hold != null)
                {
                    target.Hold = () => hold.Invoke(list, new[] { item });
                }
                else if ((view as Cell)?.ContextActions.Count > 0)
                {
                    target.Hold = () => _menu = (text, ((Cell)view).ContextActions);
                }

                if (swipe != null)
                {
                    target.Swipe = direction => swipe.Invoke(list, new[] { item, Enum.Parse(swipe.GetParameters()[1].ParameterType, direction, true) });
                }

                if (view != null)
                {
                    DrawInputs((view as ViewCell)?.View ?? view, depth + 1);
                }

                if (item != null && item == type.GetProperty("SwipedItem")?.GetValue(list) && type.GetProperty("SwipeView")?.GetValue(list) is View actions)
                {
                    Line(depth + 1, "swiped open:");
                    DrawView(actions, depth + 2);
                }
            }

            if (!any)
            {
                Line(depth, "(empty list)");
            }
        }

        /// <summary>The buttons and tap areas inside an item's view.</summary>
        void DrawInputs(Element element, int depth)
        {
            foreach (var child in Children(element).Where(c => !(c is VisualElement v) || v.IsVisible))
            {
                if (child is Button || child is ImageButton || (child as View)?.GestureRecognizers.OfType<TapGestureRecognizer>().Any() == true)
                {
                    DrawView(child, depth);
                }
                else
                {
                    DrawInputs(child, depth);
                }
            }
        }

        /// <summary>A tree's visible nodes, indented by level: a tap selects, 'expand' expands or collapses (+ or - before a node with children).</summary>
        void DrawNodes(Element tree, IEnumerable nodes, int depth)
        {
            foreach (var node in nodes)
            {
                object Get(string name) => node.GetType().GetProperty(name).GetValue(node);
                void Call(string name) => tree.GetType().GetMethod(name).Invoke(tree, new[] { node });
                var children = (IList)Get("ChildNodes");
                var expanded = (bool)Get("IsExpanded");
                var text = TextOf(ItemView(tree, Get("Content"))) ?? Get("Content")?.ToString();
                var target = Add(depth, $"item {(children.Count == 0 ? string.Empty : expanded ? "- " : "+ ")}{text}", () => Call("TapNode"), isItem: true, label: text);
                target.Expand = () => Call(expanded ? "CollapseNode" : "ExpandNode");
                if (expanded)
                {
                    DrawNodes(tree, children, depth + 1);
                }
            }
        }

        /// <summary>The item's view from the list's template, bound to the item (made once per item).</summary>
        View ItemView(Element list, object item)
        {
            if (item == null || item.GetType().IsValueType || item is string)
            {
                return null;
            }

            return _itemViews.GetValue(item, _ =>
            {
                var template = list.GetType().GetProperty("ItemTemplate")?.GetValue(list) as DataTemplate;
                if (template is DataTemplateSelector selector)
                {
                    template = selector.SelectTemplate(item, list);
                }

                var content = template?.CreateContent();
                var view = content as View ?? (content as ViewCell)?.View;
                if (view != null)
                {
                    view.BindingContext = item;
                }

                return view;
            });
        }

        /// <summary>The texts an element shows (an icon by its file name), joined; null when it shows none.</summary>
        static string TextOf(Element element)
        {
            var texts = new List<string>();
            void Collect(Element e)
            {
                if (e == null || (e is VisualElement v && !v.IsVisible))
                {
                    return;
                }

                switch (e)
                {
                    case Label label:
                        texts.Add(label.FormattedText?.ToString() ?? label.Text);
                        return;
                    case Button button:
                        texts.Add(button.Text);
                        return;
                    case Image image:
                        texts.Add((image.Source as FileImageSource)?.File);
                        return;
                    case TextCell cell:
                        texts.Add(cell.Text);
                        texts.Add(cell.Detail);
                        return;
                    case ViewCell cell:
                        Collect(cell.View);
                        return;
                }

                foreach (var child in Children(e))
                {
                    Collect(child);
                }
            }

            Collect(element);
            var text = string.Join(" | ", texts.Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.Trim()));
            return text.Length == 0 ? null : text;
        }

        /// <summary>The text of an HTML page, one line per line break or block.</summary>
        static IEnumerable<string> HtmlText(string html)
        {
            html = Regex.Replace(html ?? string.Empty, @"<(script|style|head)\b.*?</\1\s*>", string.Empty, RegexOptions.Singleline | RegexOptions.IgnoreCase);
            html = Regex.Replace(html, @"<(/?br|/p|/div|/li|/tr|/h\d)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
            return WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", string.Empty)).Split('\n').Where(line => !string.IsNullOrWhiteSpace(line));
        }

        static IEnumerable<Element> Children(Element element) => ((IElementController)element).LogicalChildren;

        static string Title(Page page)
        {
            while (page is NavigationPage || page is FlyoutPage || page is MultiPage<Page>)
            {
                page = (page as NavigationPage)?.CurrentPage ?? (page as FlyoutPage)?.Detail ?? ((MultiPage<Page>)page).CurrentPage;
            }

            return page == null ? null : string.IsNullOrEmpty(page.Title) ? page.GetType().Name : $"{page.Title} ({page.GetType().Name})";
        }

        static IEnumerable<Page> Popups()
        {
            var navigation = AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.GetType("Rg.Plugins.Popup.Services.PopupNavigation"))
                .FirstOrDefault(t => t != null)
                ?.GetProperty("Instance")?.GetValue(null);
            return navigation?.GetType().GetProperty("PopupStack")?.GetValue(navigation) as IEnumerable<Page> ?? Enumerable.Empty<Page>();
        }

        void Line(int depth, string text)
        {
            if (!string.IsNullOrWhiteSpace(text))
            {
                _text.Append(new string(' ', depth * 2)).Append(text.Trim().Replace("\n", " ")).Append('\n');
            }
        }

        Target Add(int depth, string text, Action tap, Action<string> type = null, bool enabled = true, bool isItem = false, string label = null)
        {
            var target = new Target { Text = label ?? text, Tap = tap, Type = type, IsItem = isItem };
            if (!enabled)
            {
                Line(depth, $"{text} (disabled)");
                return target;
            }

            _targets.Add(target);
            Line(depth, $"[{_targets.Count}] {text}");
            return target;
        }

        /// <summary>Runs one typed command on the main thread.</summary>
        public void Execute(string line)
        {
            Draw();
            var parts = line.Split(' ', 2);
            var argument = parts.Length > 1 ? parts[1].Trim() : string.Empty;
            var command = parts[0].ToLowerInvariant();
            var menu = _menu;
            if (command != "show")
            {
                _menu = null;
            }

            switch (command)
            {
                case "show":
                    Refresh(true);
                    return;
                case "hold":
                    Find(argument, t => t.Hold != null)?.Hold();
                    return;
                case "swipe":
                    var at = argument.LastIndexOf(' ');
                    var direction = at < 0 ? string.Empty : argument.Substring(at + 1).ToLowerInvariant();
                    if (direction != "left" && direction != "right")
                    {
                        Console.WriteLine("[screen] swipe <text or n> left|right");
                        return;
                    }

                    Find(argument.Substring(0, at), t => t.Swipe != null)?.Swipe(direction);
                    return;
                case "expand":
                    Find(argument, t => t.Expand != null)?.Expand();
                    return;
                case "pull":
                    if (_pull == null)
                    {
                        Console.WriteLine("[screen] nothing on show refreshes by a pull");
                        return;
                    }

                    _pull();
                    return;
                case "home":
                    ActivityThread.Home();
                    return;
                case "resume":
                    ActivityThread.Resume();
                    return;
                case "tap":
                    Find(argument, t => t.Tap != null)?.Tap();
                    return;
                case "pick":
                    Find(argument, t => t.IsItem && t.Tap != null)?.Tap();
                    return;
                case "type":
                    var typeParts = argument.Split(' ', 2);
                    Find(typeParts[0], t => t.Type != null)?.Type(typeParts.Length > 1 ? typeParts[1] : string.Empty);
                    return;
                case "flyout":
                    var main = Xamarin.Forms.Application.Current?.MainPage;
                    var flyout = (main?.Navigation.ModalStack.LastOrDefault() ?? main) as FlyoutPage;
                    if (flyout == null)
                    {
                        Console.WriteLine("[screen] no flyout menu on show");
                        return;
                    }

                    flyout.IsPresented = !flyout.IsPresented;
                    return;
                case "back":
                    if (menu == null)
                    {
                        Back();
                    }

                    return;
                default:
                    Console.WriteLine($"[screen] commands: {Commands}");
                    return;
            }
        }

        public const string Commands = "tap <text or n>, type <n> <text>, pick <n>, hold <text or n>, swipe <text or n> left|right, expand <text or n>, pull, "
            + "flyout, back, home, resume, show, wait [seconds], quit";

        Target Find(string what, Func<Target, bool> fits)
        {
            var target = int.TryParse(what, out var n) && n >= 1 && n <= _targets.Count
                ? _targets[n - 1]
                : _targets.FirstOrDefault(t => fits(t) && string.Equals(t.Text, what, StringComparison.OrdinalIgnoreCase))
                  ?? _targets.FirstOrDefault(t => fits(t) && t.Text?.IndexOf(what, StringComparison.OrdinalIgnoreCase) >= 0);
            if (target == null || !fits(target))
            {
                Console.WriteLine($"[screen] nothing on show fits '{what}'");
                return null;
            }

            return target;
        }

        /// <summary>The back key: closes a dialog or popup, else goes to the activity on top.</summary>
        void Back()
        {
            switch ((object)_formsDialogs.LastOrDefault() ?? ActivityThread.Dialogs.LastOrDefault())
            {
                case AlertDialog dialog:
                    dialog.Cancel();
                    return;
                case AlertArguments alert:
                    alert.SetResult(false);
                    return;
                case ActionSheetArguments sheet:
                    sheet.SetResult(null);
                    return;
                case PromptArguments prompt:
                    prompt.SetResult(null);
                    return;
            }

            var popup = Popups().LastOrDefault();
            if (popup != null && !popup.SendBackButtonPressed())
            {
                var navigation = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(a => a.GetType("Rg.Plugins.Popup.Services.PopupNavigation"))
                    .First(t => t != null).GetProperty("Instance").GetValue(null);
                var pop = navigation.GetType().GetMethod("PopAsync");
                pop.Invoke(navigation, pop.GetParameters().Select(p => p.HasDefaultValue ? p.DefaultValue : true).ToArray());
                return;
            }

            if (popup == null)
            {
                ActivityThread.Top?.OnBackPressed();
            }
        }
    }
}
