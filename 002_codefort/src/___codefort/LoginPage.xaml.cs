/*
 * Code-behind of a login control that only loads the layout defined in its XAML.
 */
namespace ___codefort
{
    using System.Windows.Controls;

    public sealed partial class LoginPage : UserControl
    {
        public LoginPage()
        {
            this.InitializeComponent();
        }
    }
}
