using System;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Markup;

namespace ___codefort
{
    public sealed partial class ResourceExtension : MarkupExtension
    {
        private object key;
        private object source;

        public ResourceExtension(object key)
        {
            this.key = key;
        }

        /// <summary>
        /// The resource stored under the key in the application resources; null when there is
        /// none.
        /// </summary>
        public object Value
        {
            get
            {
                if (Application.Current == null)
                {
                    return null;
                }
                return Application.Current.TryFindResource(key);
            }
        }

        /// <summary>
        /// Returns Value whenever the markup is evaluated; the key and source fields are not used
        /// in this method.
        /// </summary>
        public override object ProvideValue(IServiceProvider sp)
        {
            return Value;
        }
    }

}
