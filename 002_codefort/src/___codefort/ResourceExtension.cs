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

        public ResourceExtension()
        {
        }

        public ResourceExtension(object key)
        {
            this.key = key;
        }

        /// <summary>
        /// The resource key to look up.
        /// </summary>
        public object Key
        {
            get { return key; }
            set { key = value; }
        }

        /// <summary>
        /// The ResourceDictionary to look in; without one the application resources are used.
        /// </summary>
        public object Source
        {
            get { return source; }
            set { source = value; }
        }

        /// <summary>
        /// The resource stored under Key in Source, or in the application resources; null when
        /// there is none.
        /// </summary>
        public object Value
        {
            get
            {
                ResourceDictionary dictionary = source as ResourceDictionary;
                if (dictionary != null)
                {
                    return dictionary[key];
                }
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
