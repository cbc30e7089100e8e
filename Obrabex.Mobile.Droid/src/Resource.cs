/*
 * Refreshes Android resource ID values once, before any Resource member is used.
 */
#pragma warning disable 1591

namespace Obrabex.Mobile.Droid {
	public partial class Resource {
		static Resource () {
			global::Android.Runtime.ResourceIdManager.UpdateIdValues ();
		}
	}
}
