/*
 * Shows exactly one of seven placeholder panels from the companion markup, chosen by page state
 * and, for folder and reader states, by folder type. Changing either bindable property runs the
 * same static Reflow callback, which hides every panel and then reveals one, so the two values can
 * be set in any order. A tap on the failure panel's retry button is raised as the Retry event. On
 * each size change the folder, reader and search images are resized to a square as wide as the
 * container's content area.
 */
using System;
using System.Windows.Input;
using Obrabex.Mobile.Mail.Common.Models;
using Obrabex.Mobile.Mail.ViewModels.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Obrabex.Mobile.Mail.UI.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MessageEmptyState : ContentView
    {
        /// <summary>
        /// The default is Loading, and the callback only runs when the value changes, so the
        /// Loading panel (the only one not hidden in markup) stays visible until another state is
        /// set.
        /// </summary>
        public static BindableProperty MessagePageStateProperty = BindableProperty.Create(
            nameof(MessagePageState), typeof(MessagePageState), typeof(MessageEmptyState), MessagePageState.Loading, BindingMode.OneWay, null, Reflow);

        public static BindableProperty MailboxFolderTypeProperty = BindableProperty.Create(
            nameof(MailboxFolderType), typeof(MailboxFolderType), typeof(MessageEmptyState), null, BindingMode.OneWay, null, Reflow);

        /// <summary>
        /// There is no change callback, so setting this never changes which panel is visible.
        /// </summary>
        public static BindableProperty IntuneEnrollCommandProperty = BindableProperty.Create(
            nameof(IntuneEnrollCommand), typeof(ICommand), typeof(MessageEmptyState), null, BindingMode.OneWay);

        public MessageEmptyState()
        {
            InitializeComponent();
        }

        #region ------------ Properties ------------

        public MessagePageState MessagePageState
        {
            get { return (MessagePageState)GetValue(MessagePageStateProperty); }
            set { SetValue(MessagePageStateProperty, value); }
        }

        public MailboxFolderType MailboxFolderType
        {
            get { return (MailboxFolderType)GetValue(MailboxFolderTypeProperty); }
            set { SetValue(MailboxFolderTypeProperty, value); }
        }

        public ICommand IntuneEnrollCommand
        {
            get { return (ICommand)GetValue(IntuneEnrollCommandProperty); }
            set { SetValue(IntuneEnrollCommandProperty, value); }
        }

        #endregion

        #region ------------ Binding ------------

        private static void Reflow(BindableObject obj, object oldValue, object newValue)
        {
            if (obj is MessageEmptyState view)
            {
                // Clearing all seven panels first keeps at most one visible; without it the
                // previously shown panel would stay up beside the new one.
                ResetVisibility(view);

                switch (view.MessagePageState)
                {
                    case MessagePageState.SearchMode:
                        view.SearchMode.IsVisible = true;
                        break;

                    case MessagePageState.Loading:
                        view.Loading.IsVisible = true;
                        break;

                    case MessagePageState.FetchDataFailed:
                        view.Failed.IsVisible = true;
                        break;

                    case MessagePageState.IntuneSignIn:
                        view.IntuneLogin.IsVisible = true;
                        break;

                    // Both states defer to the folder type, e.g. page state ReaderMode with folder
                    // type Trash shows the Trash panel, not the reader instructions.
                    case MessagePageState.FolderMode:
                    case MessagePageState.ReaderMode:
                        SetFolderVisibility(view.MailboxFolderType, view);
                        break;

                    // Any state not listed falls back to the loading panel rather than leaving
                    // every panel hidden.
                    default:
                        view.Loading.IsVisible = true;
                        break;
                }
            }
        }

        private static void SetFolderVisibility(MailboxFolderType folderType, MessageEmptyState view)
        {
            switch (folderType)
            {
                case MailboxFolderType.Trash:
                    view.Trash.IsVisible = true;
                    break;

                case MailboxFolderType.ReaderMode:
                    view.ReaderMode.IsVisible = true;
                    break;

                // Every folder type other than Trash and ReaderMode gets the generic empty-folder
                // panel.
                default:
                    view.Folder.IsVisible = true;
                    break;
            }
        }

        private static void ResetVisibility(MessageEmptyState view)
        {
            view.IntuneLogin.IsVisible = false;
            view.Failed.IsVisible = false;
            view.SearchMode.IsVisible = false;
            view.ReaderMode.IsVisible = false;
            view.Folder.IsVisible = false;
            view.Trash.IsVisible = false;
            view.Loading.IsVisible = false;
        }

        #endregion

        #region ------------ Events ------------

        public event EventHandler Retry;

        private void Retry_Clicked(object sender, EventArgs e)
        {
            // Re-raised with this control as sender and empty arguments; nothing happens when no
            // handler is attached.
            Retry?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            // The side length is the container width minus its left and right margins; e.g. if the
            // container is laid out 350 wide with the markup's margins of 8, each image becomes
            // 334 by 334.
            var dimention = Container.Width - Container.Margin.Left - Container.Margin.Right;

            // Only these three images are resized; the trash, loading and failure images keep
            // their fixed 160 size from markup.
            EmptyImage.WidthRequest = dimention;
            EmptyImage.HeightRequest = dimention;

            ReaderImage.WidthRequest = dimention;
            ReaderImage.HeightRequest = dimention;

            SearchImage.WidthRequest = dimention;
            SearchImage.HeightRequest = dimention;
        }
    }
}
