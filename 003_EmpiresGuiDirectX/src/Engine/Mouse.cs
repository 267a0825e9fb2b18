using SharpDX;
using SharpDX.Windows;
using System.Windows.Forms;

namespace Empires.Gui.DirectX.Engine
{
  /// <summary>
  /// Handles user input from the mouse.
  /// </summary>
  public sealed class Mouse
  {
    private Vector2 position = new Vector2();

    /// <summary>
    /// Initialises a new instance of the <see cref="Mouse"/> class.
    /// </summary>
    public Mouse()
    {
      // Coordinates come from the form's client area, in pixels from its top-left corner.
      var mouseMoved = new MouseEventHandler((o, e) =>
      {
        position.X = e.X;
        position.Y = e.Y;
      });
      // Never unsubscribed, so the handler lives as long as the form.
      GameEngine.Form.MouseMove += mouseMoved;
    }

    /// <summary>
    /// Gets the current position of the mouse.
    /// </summary>
    public Vector2 Position
    {
      get
      {
        return position;
      }
    }
  }
}
