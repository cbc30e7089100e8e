#pragma warning disable 1591

namespace Obrabex.Mobile.Droid {
    public partial class Resource {
        public partial class Drawable {
            // aapt resource value: 0x7f080000
            public const int ic_arrow_back = 2131230720;
            // aapt resource value: 0x7f080001
            public const int ic_menu = 2131230721;
            // aapt resource value: 0x7f080002
            public const int ic_stat_name = 2131230722;
            // aapt resource value: 0x7f080003
            public const int icon = 2131230723;
            static Drawable() {
                global::Android.Runtime.ResourceIdManager.UpdateIdValues();
            }
            private Drawable() {
            }
        }
        public partial class Id {
            // aapt resource value: 0x7f0b0000
            public const int action_bar = 2131427328;
            static Id() {
                global::Android.Runtime.ResourceIdManager.UpdateIdValues();
            }
            private Id() {
            }
        }
        public partial class Style {
            static Style() {
                global::Android.Runtime.ResourceIdManager.UpdateIdValues();
            }
            private Style() {
            }
        }
    }
}
