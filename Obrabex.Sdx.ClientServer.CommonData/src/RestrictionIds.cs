/*
 * Holds the string ids of document restrictions, lists them all in KnownIds, and parses the Reply
 * restriction's value into option flags.
 */
using System;
using System.Collections.Generic;

namespace Obrabex.Sdx.ClientServer.CommonData
{
	public static class RestrictionIds
	{
		public const string DisableFileExtraction = "NoExtract";
		public const string DependentFiles = "DependentFiles";
		public const string RequireSecureDesktop = "SDesktop";
		public const string CanRemoveSecurity = "CanRemoveSecurity";
		public const string DisablePrint = "NoPrint";
		public const string ViewerModes = "VModes";
		public const string AllowEml = "AllowEml";
		public const string SignInRecommended = "SignInRecommended";
		public const string Watermark = "Watermark";
		public const string WatermarkOpacity = "WatermarkOpacity";
		public const string SmartAuth = "SmartAuth";
		public const string Reply = "Reply";

		/// <summary>
		/// Splits on commas or spaces and ORs together every part that names an enum member,
		/// ignoring case. Parts that fail to parse, including empty ones from doubled separators,
		/// are skipped. A blank value, or one where nothing parses, gives Default.
		/// </summary>
		public static RestrictionReplyOptions ParseReply(string restrictionValue)
		{
			if (string.IsNullOrWhiteSpace(restrictionValue))
			{
				return RestrictionReplyOptions.Default;
			}

			RestrictionReplyOptions? res = null;

			foreach (var part in restrictionValue.Split(',', ' '))
			{
				RestrictionReplyOptions option;
				if (Enum.TryParse(part, true, out option))
				{
					res = res.GetValueOrDefault() | option;
				}
			}

			return res ?? RestrictionReplyOptions.Default;
		}

		public static readonly IReadOnlyCollection<string> KnownIds = new string[]
		{
			DisableFileExtraction, DependentFiles, RequireSecureDesktop, CanRemoveSecurity,
			DisablePrint, ViewerModes, AllowEml, SignInRecommended,
			Watermark, WatermarkOpacity, SmartAuth, Reply
		};
	}
}
