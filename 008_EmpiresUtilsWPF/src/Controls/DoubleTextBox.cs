using System.Windows.Controls;
using System.Windows.Input;
using System.Diagnostics.Contracts;

namespace Empires.Utils.WPF.Controls
{
	public sealed class DoubleTextBox : TextBox
	{
		protected override void OnPreviewTextInput(TextCompositionEventArgs e)
		{
			// Input is accepted only if appending it to the current text still parses as a double
			// under the current culture, or would with one more digit, as "-" or "1e-" do.
			e.Handled = !AreAllValidChars(e.Text);
			base.OnPreviewTextInput(e);
		}
		
		[Pure]
		private bool AreAllValidChars(string str)
		{
			double x;
			return double.TryParse(this.Text + str, out x) || double.TryParse(this.Text + str + "0", out x);
		}
	}
}
