#pragma warning disable 1591

namespace Obrabex.Mobile.DeviceServices.Droid {
    
    /// <summary>
    ///  Helper class that wraps access to the set of resources compiled into
    ///  this assembly.  Provides short access to commonly-used methods like
    ///  Activity.FindViewById and Resources.GetString.
    /// </summary>
    public partial class Resource {
        
        public partial class Style {
            
            private Style() {
            }
        }
    }
}
#pragma warning restore 1591
