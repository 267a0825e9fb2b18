/*
 * Shows the About window, whose content comes from its XAML.
 */
using System.Windows;

namespace Empires.MapEditor.Windows
{


    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            this.InitializeComponent();
        }
    }

}
