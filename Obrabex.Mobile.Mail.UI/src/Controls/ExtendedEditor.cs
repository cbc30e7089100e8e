/*
 * A Xamarin.Forms Editor that, once IsExpandable is set, asks its layout to measure it again after
 * each text change, so its size can follow the text.
 */
using Xamarin.Forms;

namespace Obrabex.Mobile.Mail.UI.Controls
{
    public class ExtendedEditor : Editor
    {
        #region Constructors

        public ExtendedEditor()
        {
            // Every instance subscribes here; the handler itself checks IsExpandable on each edit.
            TextChanged += onTextChanged;
        }

        ~ExtendedEditor()
        {
            TextChanged -= onTextChanged;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The default is false, so editors keep their measured size unless a caller or binding
        /// turns this on.
        /// </summary>
        public static BindableProperty IsExpandableProperty = BindableProperty.Create(nameof(IsExpandable),
                                                                  typeof(bool),
                                                                  typeof(ExtendedEditor),
                                                                  default(bool),
                                                                  BindingMode.OneWay);
        public bool IsExpandable
        {
            get
            {
                return (bool)GetValue(IsExpandableProperty);
            }
            set
            {
                SetValue(IsExpandableProperty, value);
            }
        }

        #endregion

        #region Event Handlers

        private void onTextChanged(object sender, TextChangedEventArgs args)
        {
            if (IsExpandable)
            {
                // Invalidating the measure makes the parent layout measure the editor again, so
                // added or removed lines can change its height.
                InvalidateMeasure();
            }
        }

        #endregion
    }
}
