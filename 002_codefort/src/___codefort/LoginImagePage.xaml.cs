/*
 * Code-behind of a user control that only loads the layout defined in its XAML.
 */
namespace ___codefort
{
    using System.Windows.Controls;

    public sealed partial class LoginImagePage : UserControl
    {
        public LoginImagePage()
        {
            this.InitializeComponent();
        }
    }
}
