/*
 * A WPF text box with an extra string property, Icon, registered as a dependency property whose
 * default is null.
 */
using System.Windows.Controls;
using System.Windows;

sealed class IconTextBox : TextBox
{

    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register("Icon", typeof(string),
        typeof(IconTextBox));

    public string Icon
    {
        get { return (string)GetValue(IconProperty); }
        set { SetValue(IconProperty, value); }
    }

}
