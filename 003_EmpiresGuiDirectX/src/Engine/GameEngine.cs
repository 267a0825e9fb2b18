using System;
using System.Windows.Forms;
using Empires.Gui.DirectX.Renders;
using SharpDX.Windows;
using Debug = Empires.Core.Debug;

namespace Empires.Gui.DirectX.Engine
{
  public static class GameEngine
  {
    public static RenderForm Form
    {
      get;
      private set;
    }

    /// <summary>
    /// Gets the <see cref="Graphics"/> encapsulating the graphics processing unit.
    /// </summary>
    public static Graphics Graphics
    {
      get;
      private set;
    }

    /// <summary>
    /// Gets the <see cref="Keyboard"/> to process keyboard input from the user.
    /// </summary>
    public static Keyboard Keyboard
    {
      get;
      private set;
    }

    /// <summary>
    /// Gets the <see cref="Mouse"/> to process mouse input from the user.
    /// </summary>
    public static Mouse Mouse
    {
      get;
      private set;
    }

    /// <summary>
    /// Gets the time between frames.
    /// </summary>
    public static Timer Timer
    {
      get;
      private set;
    }

    /// <summary>
    /// Gets the current frame rate.
    /// </summary>
    public static FPS FPS
    {
      get;
      private set;
    }

    public static GameStateManager GameState
    {
      get;
      private set;
    }

    /// <summary>
    /// Prepares the game engine to run the game.
    /// </summary>
    public static void Initialise()
    {
      // Created first because Keyboard and Mouse subscribe to its events in their constructors.
      Form = new RenderForm("Engine")
      {
        Width = 1440,
        Height = 900,
        StartPosition = FormStartPosition.CenterScreen
      };
      Graphics = new Graphics();
      Keyboard = new Keyboard();
      Mouse = new Mouse();
      Timer = new Timer();
      FPS = new FPS();
      GameState = new GameStateManager();

      Form.Show();
      Form.BringToFront();
    }

    /// <summary>
    /// Destroys the game engine and releases all resources used.
    /// </summary>
    public static void Dispose()
    {
      // Disposes in reverse dependency order: input handlers, then graphics, then the form they
      // attach to.
      if (Keyboard != null)
      {
        Keyboard.Dispose();
        Keyboard = null;
      }

      if (Graphics != null)
      {
        Graphics.Dispose();
        Graphics = null;
      }

      if (Form != null)
      {
        Form.Dispose();
        Form = null;
      }
    }

    public static void Run()
    {
      // Calls the frame callback repeatedly while the form is open, between window message
      // processing.
      RenderLoop.Run(Form, () =>
      {
        try
        {
          Frame();
        }
        catch (Exception ex)
        {
          // Logs and then rethrows, so an exception still ends the loop.
          Debug.Error(ex.Message);
          throw;
        }
      });
    }

    private static void Frame()
    {
      // The timer goes first so the rest of the frame sees this frame's elapsed time.
      Timer.Frame();
      FPS.Frame();
      Graphics.Frame();
    }
  }
}
