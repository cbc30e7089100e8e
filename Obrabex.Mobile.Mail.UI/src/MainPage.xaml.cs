/*
 * Wires up the page's behavior once InitializeComponent has built its controls. The flyout closes
 * when a folder is tapped or when the folder view model raises CloseDraw. On iOS the detail page
 * fades while the flyout shows, and on a theme change the detail page is recoloured. The folder
 * tree widens as deeper levels open, and when a FolderExpandEvent arrives, folders marked as
 * expanded are opened again. Tree nodes carry NavigationMenuItem content, whose Folder reports
 * whether it is expanded and whether it has subfolders.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Extensions;
using Obrabex.Mobile.Mail.Common.Messaging;
using Obrabex.Mobile.Mail.Common.Navigation;
using Obrabex.Mobile.Mail.UI.Controls;
using Obrabex.Mobile.Mail.Common.Models;
using Obrabex.Mobile.Mail.ViewModels;
using Prism.Events;
using Prism.Ioc;
using Syncfusion.TreeView.Engine;
using Syncfusion.XForms.TreeView;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;
using FolderItem = Obrabex.Mobile.Mail.Common.Navigation.NavigationMenuItem;

namespace Obrabex.Mobile.Mail.UI
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainPage : MailFlyoutPage
    {
        public MainPage()
        {
            // InitializeComponent must run first: it creates FolderList, which the lines below
            // use.
            InitializeComponent();
            IsPresentedChanged += OnIsPresentedChanged;
            Application.Current.RequestedThemeChanged += UpdateBackgroundColor;
            FolderList.BindingContextChanged += FolderListOnBindingContextChanged;
            // The tree listens both for collection changes and for property changes on its bound
            // items.
            FolderList.NotificationSubscriptionMode = NotificationSubscriptionMode.CollectionChange | NotificationSubscriptionMode.PropertyChange;
            // The aggregator comes from Prism's container, and FolderListLoaded runs on each
            // FolderExpandEvent.
            ContainerLocator.Container.Resolve<IEventAggregator>().GetEvent<FolderExpandEvent>().Subscribe(FolderListLoaded);
        }

        private void FolderListOnBindingContextChanged(object sender, EventArgs e)
        {
            // The tree raises this event, but the handler checks the page's own BindingContext.
            // Each change that finds a MainPageViewModel attaches another CloseDraw handler.
            if (BindingContext is MainPageViewModel viewModel)
            {
                viewModel.FolderViewModel.CloseDraw += (c, a) =>
                {
                    if (IsPresented && CanChangeIsPresented)
                    {
                        IsPresented = false;
                    }
                };
            }
        }

        /// <summary>
        /// This is null unless Detail is a NavigationPage whose current page is a ContentPage. The
        /// plain ContentPage that InitializeComponent assigns does not qualify.
        /// </summary>
        private ContentPage CurrentPage => (Detail as NavigationPage)?.CurrentPage as ContentPage;

        private void UpdateBackgroundColor(object sender, AppThemeChangedEventArgs eventArgs)
        {
            // With event args, the newly requested theme picks the dictionary; with null args, the
            // application's current theme does. If the value is not a Color, or there is no
            // current page, nothing changes.
            object background = eventArgs != null ? eventArgs.RequestedTheme == OSAppTheme.Dark
                    ? DarkTheme["BackgroundColor"] : LightTheme["BackgroundColor"]
                : Application.Current.RequestedTheme == OSAppTheme.Dark ? DarkTheme["BackgroundColor"] : LightTheme["BackgroundColor"];
            if (background is Color backgroundColor && CurrentPage != null)
            {
                CurrentPage.BackgroundColor = backgroundColor;
            }
        }

        private void OnIsPresentedChanged(object sender, EventArgs e)
        {
            UpdateFadeState();
        }

        private void UpdateFadeState()
        {
            // Only iOS is affected, and only when the current detail page has content. While the
            // flyout shows, the page and its content take a fixed colour and fade to half opacity.
            // When the flyout hides, they take the app's BackgroundColor, if it is a Color, and
            // fade back to full opacity.
            if (Device.RuntimePlatform == Device.iOS)
            {
                if (CurrentPage?.Content == null)
                {
                    return;
                }

                if (IsPresented)
                {
                    CurrentPage.BackgroundColor = Color.FromRgb(28, 28, 30);
                    CurrentPage.Content.BackgroundColor = Color.FromRgb(28, 28, 30);
                    CurrentPage.Content.FadeTo(0.5);
                    CurrentPage.FadeTo(0.5);
                }
                else
                {
                    object background = Application.Current.Resources["BackgroundColor"];
                    if (background is Color backgroundColor)
                    {
                        CurrentPage.BackgroundColor = backgroundColor;
                        CurrentPage.Content.BackgroundColor = backgroundColor;
                    }

                    CurrentPage.Content.FadeTo(1);
                    CurrentPage.FadeTo(1);
                }
            }
        }

        private void FolderList_OnNodeCollapsed(object sender, NodeExpandedCollapsedEventArgs e)
        {
            ResizeFolderList();
        }

        private void FolderList_OnNodeExpanding(object sender, NodeExpandingCollapsingEventArgs e)
        {
            ResizeFolderList(nodeLevel: e.Node.Level);
        }

        /// <summary>
        /// The width is 250 plus 10 per level of the deepest visible node, the same step as the
        /// tree's Indentation. Example: a deepest expanded descendant at level 2 with nodeLevel 1
        /// gives 250 + 2 × 10 = 270.
        /// </summary>
        private void ResizeFolderList(int nodeLevel = 0)
        {
            var level = 0;
            // Finding folder tree depth
            FolderList.Nodes.Where(node => node.IsExpanded)
                .ForEach(node =>
            {
                var deepestSubNode = DeepestSubNode(node);
                if (deepestSubNode.Level > level)
                {
                    level = deepestSubNode.Level;
                }
            });

            // The level that the expanding handler passes in sets a minimum for the result.
            if (nodeLevel > level)
            {
                level = nodeLevel;
            }

            FolderList.WidthRequest = 250 + level * 10;
        }

        /// <summary>
        /// Returns the node itself when its parent is collapsed. Otherwise it returns the deepest
        /// result among its children whose parent is expanded, or the node itself when none is
        /// deeper. Root nodes have no parent, so they always search their children.
        /// </summary>
        private TreeViewNode DeepestSubNode(TreeViewNode node)
        {
            var deepestNode = node;
            var parentNode = node.ParentNode;
            if (parentNode != null && !parentNode.IsExpanded)
            {
                return node;
            }

            foreach (var childNode in node.ChildNodes)
            {
                var deepestSubNode = DeepestSubNode(childNode);
                var index = deepestSubNode.Level;
                if (deepestSubNode.ParentNode.IsExpanded && index > deepestNode.Level)
                {
                    deepestNode = deepestSubNode;
                }
            }

            return deepestNode;
        }

        private void FolderListLoaded()
        {
            // Nothing is expanded unless a top-level node holds the Inbox folder. That node is
            // expanded regardless of its saved state.
            var folderNode = FolderList.Nodes.FirstOrDefault(node => ((FolderItem)node.Content).Type == MailboxFolderType.Inbox);
            if (folderNode != null)
            {
                // Any exception during expansion is caught and dropped, so nodes expanded before
                // it stay expanded.
                try
                {
                    FolderList.ExpandNode(folderNode);
                    foreach (var rootNode in FolderList.Nodes)
                    {
                        // A descent starts only from a top-level folder that is marked expanded
                        // and has subfolders.
                        if (((FolderItem)rootNode.Content).Folder.IsExpanded && ((FolderItem)rootNode.Content).Folder.HasSubFolders)
                        {
                            ExpandRecursive(rootNode);
                        }
                    }
                }
                catch (Exception)
                {
                    // ignored
                }
            }
        }

        /// <summary>
        /// Recursion stops at content that is not a FolderItem, or at a folder that is not marked
        /// expanded or has no subfolders. The children below that point stay collapsed.
        /// </summary>
        private void ExpandRecursive(TreeViewNode node)
        {
            if (node.Content is FolderItem folderItem && folderItem.Folder.IsExpanded && folderItem.Folder.HasSubFolders)
            {
                FolderList.ExpandNode(node);
                node.ChildNodes.ForEach(ExpandRecursive);
            }
        }

        private void FolderList_OnItemTapped(object sender, ItemTappedEventArgs e)
        {
            // A tap closes the flyout only when it is shown and the page allows IsPresented to
            // change.
            if (IsPresented && CanChangeIsPresented)
            {
                IsPresented = false;
            }
        }
    }
}
