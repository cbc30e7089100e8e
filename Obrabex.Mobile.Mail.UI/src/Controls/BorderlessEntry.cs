using Xamarin.Forms;

namespace Obrabex.Mobile.Mail.UI.Controls
{
    /// <summary>
    /// Represents an <see cref="Entry"/> control that has no border 
    /// or character limit.
    /// </summary>
    public class BorderlessEntry : Entry
    {
        /// <summary>
        /// Creates a new instance of the <see cref="BorderlessEntry"/> class
        /// </summary>
        public BorderlessEntry() : base()
        {
        }
    }
}
