using System.Windows.Controls;
using System.Windows.Input;
using System.Diagnostics.Contracts;

namespace Empires.Utils.WPF.Controls
{
	public sealed class IntegerTextBox : TextBox
	{
		protected override void OnPreviewTextInput(TextCompositionEventArgs e)
		{
			// Input is accepted only if appending it to the current text still parses as an int, or
			// is the lone sign that starts a negative one. The caret position and any selection
			// are ignored.
			e.Handled = !AreAllValidChars(e.Text);
			base.OnPreviewTextInput(e);
		}
		
		[Pure]
		private bool AreAllValidChars(string str)
		{
			int i;
			return int.TryParse(this.Text + str, out i) || this.Text + str == "-";
		}
	}
}
