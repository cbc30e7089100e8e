/*
 * Navigation parameters that also take a ready-made key and value pair, as made by
 * ObrabexViewModelBase.CreateNavigationParam.
 */
using System.Collections.Generic;
using Prism.Navigation;

namespace Obrabex.Mobile.Mail.ViewModels.BaseViewModels
{
    public class ObrabexNavigationParameters : NavigationParameters
    {
        public void Add(KeyValuePair<string, object> parameter)
        {
            Add(parameter.Key, parameter.Value);
        }
    }
}
