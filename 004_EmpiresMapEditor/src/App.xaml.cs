/*
 * Starts the WPF application on an STA thread and opens the main window from its XAML.
 */
using System.Windows;

namespace Empires.MapEditor
{


    public class App : Application
    {
	    public void InitializeComponent()
	    {
		    this.StartupUri = new System.Uri("Windows/MainWindow.xaml", System.UriKind.Relative);
        }


	    [System.STAThreadAttribute()]
	    public static void Main()
	    {
		    App app = new App();
		    app.InitializeComponent();
		    app.Run();
	    }
    }

}
