/*
 * The classification chosen for one message: its id and, where known, its sensitivity.
 */
namespace Obrabex.Mobile.Common.Models
{
    public class MessageClassification
    {
        public string Id { get; set; }
        public int Sensitivity { get; set; }
    }
}
