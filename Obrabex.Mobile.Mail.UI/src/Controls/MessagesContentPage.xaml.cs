/*
 * Base page that holds multi-select state for a message list: a bindable selected count, a mode
 * flag and a mark flag, plus Action hooks that the owner assigns for clear, move, delete, mark and
 * tint.
 */
using System;
using Xamarin.Forms;

namespace Obrabex.Mobile.Mail.UI.Controls
{
    public class MessagesContentPage : ContentPage
    {
        public static readonly BindableProperty SelectedCountProperty = BindableProperty.Create(nameof(SelectedCount), typeof(int), typeof(MessagesContentPage));
        public static readonly BindableProperty MultiSelectProperty = BindableProperty.Create(nameof(MultiSelect), typeof(bool), typeof(MessagesContentPage));
        public static readonly BindableProperty MarkReadProperty = BindableProperty.Create(nameof(MarkRead), typeof(bool), typeof(MessagesContentPage));


        public int SelectedCount
        {
            get => (int)GetValue(SelectedCountProperty);
            set => SetValue(SelectedCountProperty, value);
        }


        public bool MultiSelect
        {
            get => (bool)GetValue(MultiSelectProperty);
            set => SetValue(MultiSelectProperty, value);
        }


        public bool MarkRead
        {
            get => (bool)GetValue(MarkReadProperty);
            set => SetValue(MarkReadProperty, value);
        }


        /// <summary>
        /// These delegates stay null until they are assigned, and this class never calls them.
        /// </summary>
        public Action ClearSelected { get; set; }
        public Action MoveItems { get; set; }
        public Action DeleteItems { get; set; }
        public Action MarkItems { get; set; }
        public Action TintIcons { get; set; }

        /// <summary>
        /// CanMove is a plain property, not a bindable one, so changing it sends bindings no change
        /// notification.
        /// </summary>
        public bool CanMove { get; set; }
    }
}
