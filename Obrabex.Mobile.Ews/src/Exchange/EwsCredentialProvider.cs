/*
 * Builds and checks Exchange Web Services connections from supplied or stored device credentials.
 * GetExchangeService uses the device credentials when passed null, points the service at the
 * patched server URL, and chooses how to split the login from the email format.
 * ValidateCredentials builds such a service and makes one small folder lookup so that bad
 * credentials surface as an exception, which is logged and rethrown.
 */
using System;
using System.Threading.Tasks;
using Obrabex.Mobile.Common;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common;
using Obrabex.Mobile.Mail.Common.Contracts;
using Microsoft.Exchange.WebServices.Data;

namespace Obrabex.Mobile.Ews.Exchange
{
	public class EwsCredentialProvider : IEwsCredentialProvider
	{
		private readonly IDeviceServices _deviceServices;
		private readonly ILogger _logger;

		public EwsCredentialProvider(IDeviceServices deviceServices, ILogger logger)
		{
			_deviceServices = deviceServices;
			_logger = logger;
		}

		public async Task<MailRecipient> GetAccountDetails()
		{
			try
			{
				var creds = await _deviceServices.Credentials.GetCredentials();
				var email = creds.Email.FormatExchangeUsername();
				return new MailRecipient(email);
			}
			catch (Exception exception)
			{
				_logger.FailedGettingAccountDetails(exception, "EWS");
				throw;
			}
		}

		public async Task ValidateCredentials(Credentials credsToTest)
		{
			try
			{
				var service = await GetExchangeService(credsToTest);

				// Asks for at most one folder under the root; the result is discarded, since only
				// success or failure matters.
				await service.FindFolders(WellKnownFolderName.MsgFolderRoot, new FolderView(1));
			}
			catch (Exception exception)
			{
				_logger.FailedLogin(exception);
				throw;
			}
		}

		public async Task<ExchangeService> GetExchangeService(Credentials creds)
		{
			creds ??= await _deviceServices.Credentials.GetCredentials();
			var service = new ExchangeService(ExchangeVersion.Exchange2015)
			{
				Url = new Uri(EwsMailbox.PatchUrl(creds.Server))
			};

			// When the email passes IsNonDomainUsername, the formatted email is the whole login;
			// otherwise the username and domain parts go to WebCredentials separately.
			if (creds.Email.IsNonDomainUsername())
			{
				service.Credentials = new WebCredentials(creds.Email.FormatExchangeUsername(), creds.Password);
			}
			else
			{
				service.Credentials = new WebCredentials(creds.GetUsernamePart(), creds.Password,
					creds.GetDomainPart());
			}
			return service;
		}
	}
}
