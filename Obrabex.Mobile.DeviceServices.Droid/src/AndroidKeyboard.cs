/*
 * Hides the soft keyboard and clears focus from the current activity's window, acting only when
 * the resolved context is an Activity and the input method service is available.
 */
using Android.App;
using Android.Content;
using Android.Views.InputMethods;
using Obrabex.Mobile.Common.Contracts;
using Xamarin.Essentials;

namespace Obrabex.Mobile.DeviceServices.Droid
{
	public class AndroidKeyboard : IKeyboard
	{
		public void Hide()
		{
			Context context = (Context)Platform.CurrentActivity ?? Application.Context;
			var inputMethodManager = context.GetSystemService(Context.InputMethodService) as InputMethodManager;
			if (inputMethodManager != null && context is Activity)
			{
				var currentActivity = (context as Activity);
				// Token is null when no view has focus.
				var token = (context as Activity).CurrentFocus?.WindowToken;
				inputMethodManager.HideSoftInputFromWindow(token, HideSoftInputFlags.None);
				currentActivity.Window.DecorView.ClearFocus();
			}
		}
	}
}
