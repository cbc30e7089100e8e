/*
 * Asks the page to let the user pick one of the given classifications.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obrabex.Mobile.Common.Models
{
    public class SelectClassificationEventArgs : EventArgs
    {
        public SelectClassificationEventArgs(IEnumerable<Classification> classifications)
        {
            Classifications = classifications.ToArray();
        }

        public Classification[] Classifications { get; }
    }
}
