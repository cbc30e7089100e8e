/*
 * Pairs a method that receives a selected item with an event carrying TArg arguments.
 */
using System;

namespace Obrabex.Mobile.Common.Contracts
{
  public interface ISelectHandler<TItem, TArg>
  {
    event EventHandler<TArg> SelectItem;
    void ItemSelected(TItem selectedItem);
  }
}
