/*
 * Code-behind for the setup user control; it only loads its markup.
 */
using ImprovedSetup.Controllers.Setup;
using System.Windows.Controls;

namespace ImprovedSetup.UserInterface
{
    public partial class SetupView : UserControl
    {
        public SetupView()
        {
            InitializeComponent();
        }
    }
}
