/*
 * Attached properties that let a WPF PasswordBox take part in data binding, since its own Password
 * is not a dependency property. Setting Attach to true hooks the box's PasswordChanged event, so
 * each edit is copied into the bindable Password property. A Password value that arrives through a
 * binding is written into the box. The private IsUpdating flag marks the box-to-property
 * direction, so that echo is not written back into the box.
 */
using System.Windows;
using System.Windows.Controls;

namespace ___codefort
{
    public static partial class PasswordBoxHelper
    {
        /// <summary>
        /// Defaults to an empty string and binds two-way without the binding having to set Mode.
        /// </summary>
        public static readonly DependencyProperty PasswordProperty = DependencyProperty.RegisterAttached("Password", typeof(string), typeof(PasswordBoxHelper), new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnPasswordPropertyChanged));
        public static readonly DependencyProperty AttachProperty = DependencyProperty.RegisterAttached("Attach", typeof(bool), typeof(PasswordBoxHelper), new PropertyMetadata(false, OnAttachPropertyChanged));
        /// <summary>
        /// Registered in the static constructor and true only while OnPasswordChanged copies the
        /// box's text into Password.
        /// </summary>
        private static readonly DependencyProperty IsUpdatingProperty;

        static PasswordBoxHelper()
        {
            PasswordBoxHelper.IsUpdatingProperty = DependencyProperty.RegisterAttached("IsUpdating", typeof(bool), typeof(PasswordBoxHelper));
        }

        public static void SetAttach(DependencyObject dp, bool value)
        {
            dp.SetValue(PasswordBoxHelper.AttachProperty, value);
        }

        public static bool GetAttach(DependencyObject dp)
        {
            return (bool)dp.GetValue(PasswordBoxHelper.AttachProperty);
        }

        public static string GetPassword(DependencyObject dp)
        {
            return (string)dp.GetValue(PasswordBoxHelper.PasswordProperty);
        }

        public static void SetPassword(DependencyObject dp, string value)
        {
            dp.SetValue(PasswordBoxHelper.PasswordProperty, value);
        }

        private static bool GetIsUpdating(DependencyObject dp)
        {
            return (bool)dp.GetValue(PasswordBoxHelper.IsUpdatingProperty);
        }

        private static void SetIsUpdating(DependencyObject dp, bool value)
        {
            dp.SetValue(PasswordBoxHelper.IsUpdatingProperty, value);
        }

        /// <summary>
        /// Writes a bound Password into the box, unless the change came from the box itself.
        /// </summary>
        private static void OnPasswordPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            PasswordBox passwordBox = sender as PasswordBox;
            if (passwordBox == null)
                return;
            // The handler is detached during the write, so setting passwordBox.Password does not
            // raise OnPasswordChanged and feed the value back into this property.
            passwordBox.PasswordChanged -= PasswordBoxHelper.OnPasswordChanged;
            if (!PasswordBoxHelper.GetIsUpdating(passwordBox))
                passwordBox.Password = (string)e.NewValue;
            passwordBox.PasswordChanged += PasswordBoxHelper.OnPasswordChanged;
        }

        /// <summary>
        /// Attach = true makes the box copy every change of its password into Password.
        /// </summary>
        private static void OnAttachPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            PasswordBox passwordBox = sender as PasswordBox;
            if (passwordBox == null)
                return;
            // The box is unhooked when the old value was true and hooked when the new value is
            // true, so each change of Attach is followed.
            if ((bool)e.OldValue)
                passwordBox.PasswordChanged -= PasswordBoxHelper.OnPasswordChanged;
            if ((bool)e.NewValue)
                passwordBox.PasswordChanged += PasswordBoxHelper.OnPasswordChanged;
        }

        private static void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            PasswordBox passwordBox = sender as PasswordBox;
            // The flag surrounds the SetPassword call. OnPasswordPropertyChanged runs inside that
            // call, sees the flag and does not write the same text back into the box.
            PasswordBoxHelper.SetIsUpdating(passwordBox, true);
            PasswordBoxHelper.SetPassword(passwordBox, passwordBox.Password);
            PasswordBoxHelper.SetIsUpdating(passwordBox, false);
        }
    }
}
