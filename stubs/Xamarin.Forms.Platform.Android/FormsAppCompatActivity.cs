// Stand-in for Xamarin.Forms.Platform.Android.FormsAppCompatActivity (Xamarin.Forms' Android host activity):
// LoadApplication puts the application on the headless platform, and the activity's lifecycle reaches the
// application as on a device: start, sleep when paused, resume, and the back key to the page on show.
using System.Linq;

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : global::AndroidX.AppCompat.App.AppCompatActivity
    {
        Xamarin.Forms.Application _application;
        bool _started;
        bool _sleeping;

        protected void LoadApplication(Xamarin.Forms.Application application)
        {
            _application = application;
            Xamarin.Forms.Application.SetCurrentApplication(application);
            Forms.LoadApplication(application);
        }

        protected override void OnStart()
        {
            base.OnStart();
            if (_application != null && !_started)
            {
                _started = true;
                _application.SendStart();
            }
        }

        protected override void OnResume()
        {
            base.OnResume();
            if (_application != null && _sleeping)
            {
                _sleeping = false;
                _application.SendResume();
            }
        }

        protected override void OnStop()
        {
            base.OnStop();
            if (_application != null && !_sleeping)
            {
                _sleeping = true;
                _application.SendSleep();
            }
        }

        /// <summary>The back key goes to the top modal page (closing it when it does not take the key), else to the main page.</summary>
        public override void OnBackPressed()
        {
            var modal = _application?.MainPage?.Navigation.ModalStack.LastOrDefault();
            if (modal != null)
            {
                if (!modal.SendBackButtonPressed())
                {
                    _application.MainPage.Navigation.PopModalAsync();
                }
            }
            else if (_application?.MainPage?.SendBackButtonPressed() != true)
            {
                base.OnBackPressed();
            }
        }
    }
}
