// Stand-in for Microsoft.WindowsAPICodePack's common file dialog, which no registry serves: the
// members the map editor (004) calls, shown through the WinForms folder and file dialogs.
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
	public enum CommonFileDialogResult { None, Ok, Cancel }

	public class CommonOpenFileDialog
	{
		public string Title { get; set; }
		public bool IsFolderPicker { get; set; }
		public bool EnsurePathExists { get; set; }
		public string InitialDirectory { get; set; }
		public string FileName { get; private set; }

		public CommonFileDialogResult ShowDialog()
		{
			if (IsFolderPicker)
			{
				using (var dialog = new FolderBrowserDialog { Description = Title, SelectedPath = InitialDirectory, ShowNewFolderButton = !EnsurePathExists })
					return Result(dialog.ShowDialog(), dialog.SelectedPath);
			}
			using (var dialog = new OpenFileDialog { Title = Title, InitialDirectory = InitialDirectory, CheckPathExists = EnsurePathExists })
				return Result(dialog.ShowDialog(), dialog.FileName);
		}

		private CommonFileDialogResult Result(DialogResult result, string name)
		{
			FileName = name;
			return result == DialogResult.OK ? CommonFileDialogResult.Ok : CommonFileDialogResult.Cancel;
		}
	}
}
