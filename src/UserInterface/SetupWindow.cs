/*
 * Main setup window: loads its markup, looks up named child views and can be dragged.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ImprovedSetup.UserInterface
{
    public partial class SetupWindow : Window
    {
        public SetupWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns null if no element has this name or the element is not a UserControl.
        /// </summary>
        public UserControl GetSetupView(string setupViewName)
        {
            return FindName(setupViewName) as UserControl;
        }

        /// <summary>
        /// DragMove needs the left button held down.
        /// </summary>
        void OnMouseLeftButtonDrag(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }
    }
}
