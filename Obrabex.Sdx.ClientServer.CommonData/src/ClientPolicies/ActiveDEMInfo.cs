/*
 * Holds the DEM elements offered for a request, keyed by each element's Mechanism.Id, along with
 * request settings such as the label, tags, recipients and captured matches. Lookups by mechanism
 * type, a single selection and a message-text builder all read the same list. The selection lives
 * in the elements' Selected flags, so SelectedIndex and SelectedItem read and write the items
 * rather than storing an index.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Schema;
using System.Xml.Serialization;
using Obrabex.Sdx.ClientServer.CommonData;

namespace Obrabex.Sdx.ClientServer.CommonData.ClientPolicies
{
	[Serializable]
	public class ActiveDEMInfo : KeyedCollection<string, ActiveDEMElement>
	{
		public bool SkipWizard;
        public string SecurityLabelId;
        public string MessageText;
        public RequestTagDetails RequestTag;
        public string StopRuleId;
        public string[] Tags;
        public string[] AddRecipients;
        public RequestSecurityLabelDetails RequestSecurityLabel;
		public CapturedMatch[] CapturedMatches;
		public CapturedMatch[] CapturedMatchesHash;
        public string[] Keywords;
		public string SkipId;

		public ActiveDEMInfo()
		{
		}

		/// <summary>
		/// A later element replaces an earlier one with the same Mechanism.Id and is appended at
		/// the end, so the keyed collection never meets a duplicate key.
		/// </summary>
		public ActiveDEMInfo(IEnumerable<ActiveDEMElement> collection) 
		{
			if (collection != null)
			{
                foreach (var elem in collection)
                {
                    for (int i = 0; i < this.Count; ++i)
                    {
                        var itm = this[i];
                        if (itm.Mechanism.Id == elem.Mechanism.Id)
                        {
                            this.RemoveAt(i);
                            break;
                        }
                    }

                    this.Add(elem);
                }
			}
		}
		
		/// <summary>
		/// Returns the position of the first element whose mechanism has the given type, skipping
		/// disabled ones when enabledOnly is set; returns -1 when none qualifies.
		/// </summary>
		public int FindIndexOf(DEMType type, bool enabledOnly)
		{
			for (int i = 0; i < this.Count; ++i)
			{
				var item = this.Items[i];
				if (item.Mechanism.Type == type)
				{
					if (!enabledOnly || item.Enabled)
						return i;
				}
			}

			return -1;
		}

		public ActiveDEMElement Find(DEMType type, bool enabledOnly)
		{
			int i = this.FindIndexOf(type, enabledOnly);
			return i == -1 ? null : this[i];
		}
		
		public int SelectedIndex
		{
  			// Returns the first element flagged Selected, so if several are flagged only the
  			// earliest counts.
  			get
			{
				for (int i = 0; i < this.Count; ++i)
					if (this.Items[i].Selected)
						return i;
				return -1;
			}
			// Every other element is unflagged; a value outside the range, such as -1, clears them
			// all.
			set
			{
				for (int i = 0; i < this.Count; ++i)
					if (i == value)
						this.Items[i].Selected = true;
					else
						this.Items[i].Selected = false;
			}
		}

		public ActiveDEMElement SelectedItem
		{
			get
			{
				var idx = this.SelectedIndex;
				return idx == -1 ? null : this.Items[idx];
			}
			// Matches by Mechanism.Id rather than by reference; an item not in the collection
			// clears the selection.
			set
			{
				if (value == null ||  value.Mechanism == null)
				{
					this.SelectedIndex = -1;
				}
				else
				{
					for (int i = 0; i < this.Count; ++i)
						if (this.Items[i].Mechanism.Id == value.Mechanism.Id)
						{
							this.SelectedIndex = i;
							return;
						}
					this.SelectedIndex = -1;
				}
			}
		}

		protected override string GetKeyForItem(ActiveDEMElement item)
		{
			return item.Mechanism.Id;
		}

        /// <summary>
        /// The order of precedence is MessageText, then the request tag's title and question
        /// (joined by a blank line when both are present, otherwise whichever exists), then the
        /// security label's non-empty title and subtitle on separate lines. A label with neither
        /// gives an empty string, and null is returned when none is set.
        /// </summary>
        public string GetMessageText()
        {
            if (!String.IsNullOrEmpty(this.MessageText))
                return this.MessageText;
            if (!String.IsNullOrEmpty(this.RequestTag?.Question) || !String.IsNullOrEmpty(this.RequestTag?.Title))
            {
				var s = this.RequestTag?.Title;
				if (!string.IsNullOrEmpty(s))
				{
					if (!string.IsNullOrEmpty(this.RequestTag?.Question))
						s = s.Trim() + Environment.NewLine + Environment.NewLine + this.RequestTag.Question.Trim();
                }
                else
				{
					s = this.RequestTag?.Question;
                }
				return s;
            }
            if (this.RequestSecurityLabel != null)
            {
                return String.Join(Environment.NewLine, new String[]
                {
                    this.RequestSecurityLabel?.Title, this.RequestSecurityLabel?.Subtitle
                }.Where(x => !String.IsNullOrEmpty(x)).ToArray());
            }
            return null;
        }
	}
}
