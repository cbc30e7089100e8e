/*
 * The text box of an input alert.
 */
namespace Obrabex.Mobile.Common.Contracts
{
    public class TextField
    {
        /// <summary>
        /// Type defaults to FieldType.Text; pass FieldType.Secret, or its alias Password, for a
        /// masked box. Values cannot change afterwards.
        /// </summary>
        public TextField(string text, string placeHolder, FieldType type = FieldType.Text)
        {
            Text = text;
            PlaceHolder = placeHolder;
            Type = type;
        }

        public string Text { get; }
        public string PlaceHolder { get; }
        public FieldType Type { get; }
    }
}
