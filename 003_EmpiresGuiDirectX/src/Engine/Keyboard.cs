using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Empires.Gui.DirectX.Engine
{
  /// <summary>
  /// Handles user input from the keyboard.
  /// </summary>
  public sealed class Keyboard : IDisposable
  {
    /// <summary>
    /// Set once so that repeated Dispose calls do nothing.
    /// </summary>
    private bool disposed;
    // Contains a list of all pressed keys.
    private readonly HashSet<Keys> keys = new HashSet<Keys>();

    /// <summary>
    /// Initialises a new instance of the <see cref="Keyboard"/> class.
    /// </summary>
    public Keyboard()
    {
      // The form must already exist, so GameEngine.Initialise creates it before constructing this
      // class.
      GameEngine.Form.KeyDown += KeyDown;
      GameEngine.Form.KeyUp += KeyUp;
    }

    /// <summary>
    /// Releases all unmanaged resources used.
    /// </summary>
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Releases all unmanaged resources used.
    /// </summary>
    /// <param name="disposing">
    /// Whether to suppress the finalizer. By default, this value is set to true.
    ///   <see langword="true"/> If the <see cref="IDisposable"/> has been disposed programically;
    /// otherwise, false.
    /// </param>
    private void Dispose(bool disposing)
    {
      if (!disposed)
      {
        disposed = true;
        if (disposing)
        {
          // Unsubscribing releases the form's reference to this instance; the finalizer path skips
          // it because it touches another managed object.
          GameEngine.Form.KeyDown -= KeyDown;
          GameEngine.Form.KeyUp -= KeyUp;
        }
      }
    }

    ~Keyboard()
    {
      Dispose(false);
    }

    /// <summary>
    /// Gets whether the specified key is currently in the pressed state.
    /// </summary>
    /// <param name="key">The key to test.</param>
    /// <returns>
    /// true if the key is pressed. false if the key is not pressed.
    /// </returns>
    public bool IsDown(Keys key)
    {
      return keys.Contains(key);
    }

    private void KeyDown(object sender, KeyEventArgs e)
    {
      // A held key repeats KeyDown; the set ignores the duplicates.
      keys.Add(e.KeyCode);
    }

    private void KeyUp(object sender, KeyEventArgs e)
    {
      // A key released while the form lacks focus never raises KeyUp, so it stays reported as
      // pressed.
      keys.Remove(e.KeyCode);
    }
  }
}
