/*
 * A user control whose constructor only loads its markup.
 */
using System.Windows.Controls;

namespace ___codefort
{
    public sealed partial class RadioUserControl : UserControl
    {
        public RadioUserControl()
        {
            this.InitializeComponent();
        }
    }
}
