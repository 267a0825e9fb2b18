/*
 * Modal dialog for new-map settings: Create or Cancel sets Process and closes, and the caller then
 * checks Process and asks GetGenerator for a generator built by the window's model.
 */
using Empires.Core.Map;
using Empires.MapEditor.Models;
using System.Windows;
using System.Windows.Controls;

namespace Empires.MapEditor.Windows
{
    /// <summary>
    /// Interaction logic for NewMapWindow.xaml
    /// </summary>
    public partial class NewMapWindow : Window
    {
        /// <summary>
        /// Defaults to false, so closing by the title bar counts as cancelling.
        /// </summary>
        public bool Process
        {
            get;
            private set;
        }

        public NewMapWindow()
        {
            InitializeComponent();
        }

        private void CancelMapButton_Click(object sender, RoutedEventArgs e)
        {
            Process = false;
            Close();
        }

        private void CreateMapButton_Click(object sender, RoutedEventArgs e)
        {
            Process = true;
            Close();
        }

        public Generator GetGenerator()
        {
            return Model.GetGenerator();
        }
    }
}
