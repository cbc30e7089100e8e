/*
 * One password rule: a pattern that must occur between MinCount and MaxCount times.
 */
namespace Obrabex.Mobile.Common.Models
{
    public class EsiPasswordConstraint
    {
        public int MinCount { get; set; }
        public int MaxCount { get; set; }
        public string Pattern { get; set; }
    }
}
