/*
 * Except with a predicate: the items for which the predicate does not hold.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obrabex.Mobile.Mail.UI.Extensions
{
    public static class EnumerableExtensions
    {
        public static IEnumerable<T> Except<T>(this IEnumerable<T> source, Func<T, bool> predicate)
        {
            return source.Where(item => !predicate(item));
        }
    }
}
