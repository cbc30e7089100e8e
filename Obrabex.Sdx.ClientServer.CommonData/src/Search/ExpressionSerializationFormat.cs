/*
 * Chooses between legacy and new expression serialization: the setter changes a process-wide
 * default, while each instance sets a per-thread override that Dispose restores, for use in nested
 * using blocks.
 */
using System;

namespace Obrabex.Sdx.ClientServer.CommonData.Search
{
	public class ExpressionSerializationFormat : IDisposable
	{
		public const string Namespace = Namespaces.QueryV1;

		static bool s_defaultLegacy = true;

		[ThreadStatic]
		static bool? _isLegacyOverride;

		public static bool IsNew
		{
			get
			{
				return !(_isLegacyOverride ?? s_defaultLegacy);
			}
			set
			{
				s_defaultLegacy = !value;
			}
		}

		bool? _old;
		public ExpressionSerializationFormat(bool legacy)
		{
			_old = _isLegacyOverride;
			_isLegacyOverride = legacy;
		}

		public void Dispose()
		{
			_isLegacyOverride = _old;
		}
	}
}
