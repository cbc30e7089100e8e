/*
 * Immutable classification entry with an id, name, visibility, sensitivity and default flags.
 */
namespace Obrabex.Mobile.Common.Models
{
    public class Classification
    {
        /// <summary>
        /// The optional parameters come sensitivity first, then isDefault, then isDefaultReply, and
        /// they default to zero or false.
        /// </summary>
        public Classification(string id, string name, bool isVisible, int sensitivity = 0, bool isDefault = false, bool isDefaultReply = false)
        {
            Id = id;
            Name = name;
            IsVisible = isVisible;
            IsDefault = isDefault;
            Sensitivity = sensitivity;
            IsDefaultReply = isDefaultReply;
        }

        public string Id { get; }
        public string Name { get; }
        public int Sensitivity { get; }
        public bool IsDefault { get; }
        public bool IsDefaultReply { get; }

        public bool IsVisible { get; }
    }
}
