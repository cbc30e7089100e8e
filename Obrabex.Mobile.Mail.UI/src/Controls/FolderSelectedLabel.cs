/*
 * Folder name label of the flyout: drawn in SelectedColor while its folder is selected, in
 * SentPackagesColor for the sent packages folder of a full mailbox, else in UnselectedColor.
 */
using Obrabex.Mobile.Mail.Common.Models;
using Xamarin.Forms;

namespace Obrabex.Mobile.Mail.UI.Controls
{
    public class FolderSelectedLabel : Label
    {
        /// <summary>
        /// Each property is registered through Create below, so a change to any of them (selection,
        /// mailbox kind, folder type or a colour) recomputes TextColor.
        /// </summary>
        public static readonly BindableProperty IsSelectedProperty = Create(nameof(IsSelected), typeof(bool), false);
        public static readonly BindableProperty IsFullMailboxProperty = Create(nameof(IsFullMailbox), typeof(bool), false);
        public static readonly BindableProperty FolderTypeProperty = Create(nameof(FolderType), typeof(MailboxFolderType), MailboxFolderType.Normal);
        public static readonly BindableProperty SelectedColorProperty = Create(nameof(SelectedColor), typeof(Color), Color.Default);
        public static readonly BindableProperty UnselectedColorProperty = Create(nameof(UnselectedColor), typeof(Color), Color.Default);
        public static readonly BindableProperty SentPackagesColorProperty = Create(nameof(SentPackagesColor), typeof(Color), Color.Default);

        public bool IsSelected { get => (bool)GetValue(IsSelectedProperty); set => SetValue(IsSelectedProperty, value); }
        public bool IsFullMailbox { get => (bool)GetValue(IsFullMailboxProperty); set => SetValue(IsFullMailboxProperty, value); }
        public MailboxFolderType FolderType { get => (MailboxFolderType)GetValue(FolderTypeProperty); set => SetValue(FolderTypeProperty, value); }
        public Color SelectedColor { get => (Color)GetValue(SelectedColorProperty); set => SetValue(SelectedColorProperty, value); }
        public Color UnselectedColor { get => (Color)GetValue(UnselectedColorProperty); set => SetValue(UnselectedColorProperty, value); }
        public Color SentPackagesColor { get => (Color)GetValue(SentPackagesColorProperty); set => SetValue(SentPackagesColorProperty, value); }

        /// <summary>
        /// Registers a property owned by this label, with the one callback that all six share; the
        /// default value must fit the given type, or BindableProperty.Create rejects it.
        /// </summary>
        private static BindableProperty Create(string name, System.Type type, object defaultValue)
        {
            return BindableProperty.Create(name, type, typeof(FolderSelectedLabel), defaultValue,
                propertyChanged: (bindable, oldValue, newValue) => ((FolderSelectedLabel)bindable).UpdateColor());
        }

        /// <summary>
        /// Selection wins over everything, so a selected sent packages folder is drawn in
        /// SelectedColor. Only when the folder is not selected do a full mailbox and the
        /// SentPackages type together choose SentPackagesColor; a sent packages folder outside a
        /// full mailbox, or a full-mailbox folder of another type, gets UnselectedColor. Default
        /// values raise no callback, so TextColor stays untouched until one property changes.
        /// </summary>
        private void UpdateColor()
        {
            TextColor = IsSelected ? SelectedColor
                : IsFullMailbox && FolderType == MailboxFolderType.SentPackages ? SentPackagesColor
                : UnselectedColor;
        }
    }
}
