/*
 * A WPF user control whose only logic loads its XAML layout.
 */
using System.Windows.Controls;

public sealed partial class PackageSupportPage : UserControl
{
    public PackageSupportPage()
    {
        // Builds the markup's element tree; controls are unusable before this.
        InitializeComponent();
    }
}
