/*
 * Brings the list in line with a new set of suggestions, keeping existing items in their order,
 * then raises one Reset instead of an event per change.
 */
using Obrabex.Mobile.Common.Models;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace Obrabex.Mobile.Mail.ViewModels.Models
{
    public class SuggestionCollection : ObrabexObservableCollection<MailRecipient>
    {
        public void Merge(IEnumerable<MailRecipient> changes)
        {
            using (SuppressEvents())
            {
                foreach (MailRecipient item in changes)
                {
                    if (!Contains(item))
                    {
                        Add(item);
                    }
                }
                // ToArray snapshots stale items so Remove does not alter the list being
                // enumerated; merging [A,B] with [B,C] appends C, then removes A, giving [B,C].
                foreach (MailRecipient item in Items.Where(s => !changes.Contains(s)).ToArray())
                {
                    Remove(item);
                }
            }
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
