// The Android host stand-in's screen: it shows in plain text what a device would draw, walking the
// Xamarin.Forms visual tree of the page on show (through NavigationPage, FlyoutPage and TabbedPage current
// pages, the modal stack and Rg.Plugins.Popup's popups), with the dialogs on top (Android AlertDialogs and
// Xamarin.Forms alerts, action sheets and prompts). Every element that takes input gets a number, and the
// typed commands act on them as a finger would.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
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
        }

        readonly List<object> _formsDialogs = new List<object>();
        readonly ConditionalWeakTable<object, View> _itemViews = new ConditionalWeakTable<object, View>();
        readonly List<Target> _targets = new List<Target>();
        readonly Dictionary<object, string> _promptValues = new Dictionary<object, string>();
        StringBuilder _text;
        string _shown;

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
            _text = new StringBuilder();
            var main = Xamarin.Forms.Application.Current?.MainPage;
            var page = main?.Navigation.ModalStack.LastOrDefault() ?? main;
            var popup = Popups().LastOrDefault();
            if (DrawDialogs())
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
            var dialog = (object)_formsDialogs.LastOrDefault() ?? ActivityThread.Dialogs.LastOrDefault();
            switch (dialog)
            {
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
                Add(depth, $"tap area: {text}", () => taps.ForEach(t => t.SendTapped((View)element)), label: text);
                depth++;
            }

            switch (element)
            {
                case Label label:
                    Line(depth, label.FormattedText?.ToString() ?? label.Text);
                    return;
                case Entry entry:
                    Add(depth, $"entry {entry.Placeholder}: {(entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text)}", null, text => entry.Text = text, entry.IsEnabled);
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
                case WebView web:
                    Line(depth, $"web page: {(web.Source as UrlWebViewSource)?.Url ?? (web.Source as HtmlWebViewSource)?.BaseUrl ?? "html"}");
                    return;
                case ListView list:
                    DrawItems(list, depth, ((ITemplatedItemsView<Cell>)list).TemplatedItems.Select((cell, i) => ((object)cell.BindingContext, TextOf(cell), (Action)(() => list.NotifyRowTapped(i, cell)))));
                    return;
            }

            var itemsSource = element.GetType().GetProperty("ItemsSource")?.GetValue(element) as IEnumerable;
            var tapItem = element.GetType().GetMethod("TapItem");
            if (itemsSource != null && (!(element is Layout) || tapItem != null))
            {
                var selected = element.GetType().GetProperty("SelectedItem");
                DrawItems(element, depth, itemsSource.Cast<object>().Select(item => (item, TextOf(ItemView(element, item)) ?? item?.ToString(),
                    tapItem != null ? () => tapItem.Invoke(element, new[] { item }) : selected?.CanWrite == true ? () => selected.SetValue(element, item) : (Action)null)));
                return;
            }

            foreach (var child in Children(element))
            {
                DrawView(child, depth);
            }
        }

        void DrawItems(Element list, int depth, IEnumerable<(object Item, string Text, Action Pick)> items)
        {
            var any = false;
            foreach (var (item, text, pick) in items)
            {
                any = true;
                Add(depth, $"item {text}", pick, isItem: true, label: text);
            }

            if (!any)
            {
                Line(depth, "(empty list)");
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

        /// <summary>The texts an element shows, joined; null when it shows none.</summary>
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

        void Add(int depth, string text, Action tap, Action<string> type = null, bool enabled = true, bool isItem = false, string label = null)
        {
            if (!enabled)
            {
                Line(depth, $"{text} (disabled)");
                return;
            }

            _targets.Add(new Target { Text = label ?? text, Tap = tap, Type = type, IsItem = isItem });
            Line(depth, $"[{_targets.Count}] {text}");
        }

        /// <summary>Runs one typed command on the main thread.</summary>
        public void Execute(string line)
        {
            Draw();
            var parts = line.Split(' ', 2);
            var argument = parts.Length > 1 ? parts[1].Trim() : string.Empty;
            switch (parts[0].ToLowerInvariant())
            {
                case "show":
                    Refresh(true);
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
                    Back();
                    return;
                default:
                    Console.WriteLine("[screen] commands: tap <text or n>, type <n> <text>, pick <n>, flyout, back, show, wait [seconds], quit");
                    return;
            }
        }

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
