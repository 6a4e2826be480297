using System.Windows;
using System.Windows.Controls;

namespace ___codefort
{
    public static partial class PasswordBoxHelper
    {
        public static readonly DependencyProperty PasswordProperty = DependencyProperty.RegisterAttached("Password", typeof(string), typeof(PasswordBoxHelper), new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnPasswordPropertyChanged));
        public static readonly DependencyProperty AttachProperty = DependencyProperty.RegisterAttached("Attach", typeof(bool), typeof(PasswordBoxHelper), new PropertyMetadata(false, OnAttachPropertyChanged));
        private static readonly DependencyProperty IsUpdatingProperty;

        static PasswordBoxHelper()
        {
            PasswordBoxHelper.IsUpdatingProperty = DependencyProperty.RegisterAttached("IsUpdating", typeof(bool), typeof(PasswordBoxHelper));
        }

        public static void SetAttach(DependencyObject dp, bool value)
        {
            dp.SetValue(PasswordBoxHelper.AttachProperty, (object)value);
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
            dp.SetValue(PasswordBoxHelper.PasswordProperty, (object)value);
        }

        private static bool GetIsUpdating(DependencyObject dp)
        {
            return (bool)dp.GetValue(PasswordBoxHelper.IsUpdatingProperty);
        }

        private static void SetIsUpdating(DependencyObject dp, bool value)
        {
            dp.SetValue(PasswordBoxHelper.IsUpdatingProperty, (object)value);
        }

        /// <summary>
        /// Writes a bound Password into the box, unless the change came from the box itself.
        /// </summary>
        private static void OnPasswordPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            PasswordBox pBox = sender as PasswordBox;
            if (pBox == null)
                return;
            pBox.PasswordChanged -= PasswordBoxHelper.OnPasswordChanged;
            if (!PasswordBoxHelper.GetIsUpdating((DependencyObject)pBox))
                pBox.Password = (string)e.NewValue;
            pBox.PasswordChanged += PasswordBoxHelper.OnPasswordChanged;
        }

        /// <summary>
        /// Attach = true makes the box copy every change of its password into Password.
        /// </summary>
        private static void OnAttachPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            PasswordBox pBox = sender as PasswordBox;
            if (pBox == null)
                return;
            if ((bool)e.OldValue)
                pBox.PasswordChanged -= PasswordBoxHelper.OnPasswordChanged;
            if ((bool)e.NewValue)
                pBox.PasswordChanged += PasswordBoxHelper.OnPasswordChanged;
        }

        private static void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            PasswordBox pBox = sender as PasswordBox;
            PasswordBoxHelper.SetIsUpdating((DependencyObject)pBox, true);
            PasswordBoxHelper.SetPassword((DependencyObject)pBox, pBox.Password);
            PasswordBoxHelper.SetIsUpdating((DependencyObject)pBox, false);
        }
    }
}
