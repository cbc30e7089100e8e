/*
 * Root of the obrabex view models: property change notification (from Prism's BindableBase), the
 * services most screens use, and the navigation parameter helpers. A navigation info travels as one
 * value of the parameters; GetParameter finds it by type, so one parameter set can carry several.
 */
using System.Collections.Generic;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Contracts;
using Prism.Mvvm;
using Prism.Navigation;

namespace Obrabex.Mobile.Mail.ViewModels.BaseViewModels
{
    public abstract class ObrabexViewModelBase : BindableBase
    {
        protected ObrabexViewModelBase()
        {
        }

        protected ObrabexViewModelBase(INavigationService navigationService)
        {
            NavigationService = navigationService;
        }

        protected ObrabexViewModelBase(INavigationService navigationService, IDeviceServices deviceServices, ILogger logger, IStringLocalizer stringLocalizer) : this(navigationService)
        {
            DeviceServices = deviceServices;
            Logger = logger;
            Localizer = stringLocalizer;
        }

        public INavigationService NavigationService { get; set; }

        protected IDeviceServices DeviceServices { get; }

        protected ILogger Logger { get; }

        protected IStringLocalizer Localizer { get; }

        protected string Localize(string text) => Localizer.Localize(text);

        /// <summary>Creates navigation parameters carrying the given navigation info.</summary>
        public static ObrabexNavigationParameters CreateNavigationParams<T>(T info)
        {
            var parameters = new ObrabexNavigationParameters();
            parameters.Add(CreateNavigationParam(info));
            return parameters;
        }

        /// <summary>Creates one navigation parameter, to add to a parameter set that carries another info.</summary>
        public static KeyValuePair<string, object> CreateNavigationParam<T>(T info)
            => new KeyValuePair<string, object>(info?.GetType().FullName ?? typeof(T).FullName, info);

        /// <summary>Creates the parameters that a page hands back to the page below it.</summary>
        public static ObrabexNavigationParameters CreateNavBackParams<T>(T info) => CreateNavigationParams(info);

        /// <summary>The first parameter value that is a <typeparamref name="T"/>, else the default.</summary>
        protected static T GetParameter<T>(INavigationParameters parameters)
        {
            if (parameters != null)
            {
                foreach (var parameter in parameters)
                {
                    if (parameter.Value is T value)
                    {
                        return value;
                    }
                }
            }

            return default;
        }
    }
}
