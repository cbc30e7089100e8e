/*
 * The offline page shows a fixed text; it has nothing to bind.
 */
using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;

namespace Obrabex.Mobile.Mail.ViewModels
{
    public class OfflineErrorViewModel : ObrabexViewModelBase
    {
    }
}
