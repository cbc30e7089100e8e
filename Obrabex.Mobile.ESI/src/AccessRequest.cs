using System;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;
using Obrabex.Mobile.Common.Contracts;

namespace Obrabex.Mobile.ESI
{
	/// <summary>
	/// Represents an access request from an ESI client.
	/// </summary>
	public class AccessRequest : IAccessRequest
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="AccessRequest"/> class.
		/// </summary>
		/// <param name="accessRequest">The ESI access request.</param>
		public AccessRequest(Sdx.ClientServer.CSLib.cp.v1.AccessRequest accessRequest)
		{
			Id = accessRequest.RequestId;
			CreatedUtc = accessRequest.CreatedUtc;
			EmailAddress = accessRequest.From.EmailAddress;
			DisplayName = accessRequest.From.DisplayName;
			Message = accessRequest.Message;
		}

		/// <summary>
		/// The unique identifier of the request.
		/// </summary>
		public Guid Id { get; }

		/// <summary>
		/// The date that the request was created.
		/// </summary>
		public DateTime CreatedUtc { get; }

		/// <summary>
		/// The message sent by the user with their request.
		/// </summary>
		public string Message { get; }

		/// <summary>
		/// The email address of the requesting user.
		/// </summary>
		public string EmailAddress { get; }

		/// <summary>
		/// The display name given by the requesting user.
		/// </summary>
		public string DisplayName { get; }
	}
}
