using System;

namespace Rebex.Utils {
    /// <summary>
    /// Marks a field as read-only.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class ReadOnlyFieldAttribute : Attribute {
        /// <summary>
        /// Initializes a new instancen of the <see cref="ReadOnlyFieldAttribute"/> class.
        /// </summary>
        public ReadOnlyFieldAttribute() {
        }
    }
}
