/*
 * Drives the game's DirectX window in tests: a class fixture builds a new game, gives Rome tile B2
 * with a warrior and a worker on it and starts GameEngine once, and every fact shares that window
 * and tile. Input reaches the form by invoking Control's protected On handlers through reflection,
 * and time passes by calling GameEngine's private static Frame method, so each fact raises events
 * and then steps as many frames as their effects need. Results are read back from the camera, the
 * viewport, the UI panel, the hovered tile and the named text sentences.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Empires.Core;
using Empires.Gui.DirectX.Engine;
using SharpDX;
using Xunit;

namespace Empires.Tests
{
	/// <summary>Starts the server's window once, on map "3" with two empires; runs under Xvfb.</summary>
	public sealed class GuiFixture : IDisposable
	{
		public GuiFixture()
		{
			World world = TestGame.NewGame();
			// Rome holds B2, near the map's top left, with two units on it.
			Tile = world.WorldMap.Get("B2");
			Tile.Owner = TestGame.Rome;
			foreach (string type in new[] { "Warrior", "Worker" })
				world.CreateUnit(NamedResource<UnitType>.Obtain(type), TestGame.Rome, Tile);
			GameEngine.Initialise();
			// DoEvents lets the new form handle its pending startup messages before any fact
			// raises input.
			Application.DoEvents();
		}

		public Tile Tile { get; }

		public void Dispose() => GameEngine.Dispose();
	}

	/// <summary>The window's jobs through GameEngine and Graphics on the Direct3D stand-in.</summary>
	public class GuiTests : IClassFixture<GuiFixture>
	{
		readonly Tile tile;

		public GuiTests(GuiFixture fixture) => tile = fixture.Tile;

		/// <summary>
		/// Invokes Control's protected OnName handler on the engine's form, so "MouseWheel" runs
		/// OnMouseWheel with the given arguments.
		/// </summary>
		static void Raise(string name, EventArgs args) =>
			typeof(Control).GetMethod("On" + name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(GameEngine.Form, new object[] { args });

		static void Frames(int count)
		{
			// Each invocation runs one frame of the engine, so a fact decides exactly how many
			// updates happen.
			MethodInfo frame = typeof(GameEngine).GetMethod("Frame", BindingFlags.NonPublic | BindingFlags.Static);
			for (int i = 0; i < count; i++)
				frame.Invoke(null, null);
		}

		static string Text(string sentence) => GameEngine.Graphics.Text.GetSentence(sentence).Text;

		/// <summary>Where the centre of a tile shows in the window, as the camera projects it.</summary>
		static Vector3 ScreenPoint(Tile tile)
		{
			Camera camera = GameEngine.Graphics.Camera;
			Matrix matrix = Camera.WorldMatrix * camera.ViewMatrix * camera.ProjectionMatrix;
			// Tiles are 256 units square, counted from 1, with rows going down the negative Y
			// axis, so the centre sits 128 in; column 3, row 2 gives (640, -384, 1).
			var centre = new Vector3((tile.Column - 1) * 256 + 128, -(tile.RowAsInt - 1) * 256 - 128, 1);
			Viewport viewport = GameEngine.Graphics.D3D.Viewport;
			// Projects the point through the combined world, view and projection matrix into
			// pixels of the current viewport.
			return Vector3.Project(centre, 0, 0, viewport.Width, viewport.Height, viewport.MinDepth, viewport.MaxDepth, matrix);
		}

		static void MoveMouse(int x, int y) => Raise("MouseMove", new MouseEventArgs(MouseButtons.None, 0, x, y, 0));

		/// <summary>Zooms out as far as the wheel goes, so the whole map shows, and points at the tile.</summary>
		static Tile HoverOn(Tile tile)
		{
			// A huge negative delta zooms out to the limit, whatever zoom an earlier fact on the
			// shared window left.
			Raise("MouseWheel", new MouseEventArgs(MouseButtons.None, 0, 0, 0, -100000));
			Frames(1);
			Vector3 point = ScreenPoint(tile);
			MoveMouse((int)point.X, (int)point.Y);
			Frames(2);
			return GameEngine.Graphics.WorldMap.HoverTile;
		}

		[Fact]
		public void HoveringNamesTheTileUnderTheMouseInItsOwnersColour()
		{
			Assert.Equal(tile, HoverOn(tile));
			Assert.Equal($"Tile: ({tile.Name})", Text("Tile"));
			Color4 colour = new Color4();
			TestGame.Rome.Colour.ToColor(ref colour);
			Assert.Equal(colour, GameEngine.Graphics.Text.GetSentence("Tile").Color);
			Vector3 point = ScreenPoint(tile);
			Assert.Equal($"Mouse Position: ({(int)point.X},{(int)point.Y})", Text("MousePosition"));

			// A point near the bottom of the form lies on the panel, where no tile is hovered and
			// the text falls back to NONE.
			MoveMouse(10, GameEngine.Form.Height - 100); // the bottom panel
			Frames(1);
			Assert.Null(GameEngine.Graphics.WorldMap.HoverTile);
			Assert.Equal("Tile: (NONE)", Text("Tile"));
		}

		[Fact]
		public void ALeftClickSelectsTheHoveredTileAndItsFirstUnit()
		{
			Unit first = tile.UnitsOn.First();
			HoverOn(tile);
			Vector3 point = ScreenPoint(tile);
			Raise("MouseClick", new MouseEventArgs(MouseButtons.Left, 1, (int)point.X, (int)point.Y, 0));
			Frames(1);

			Assert.Equal(tile, GameEngine.Graphics.UIPanel.SelectedLocation);
			Assert.Equal(first, GameEngine.Graphics.UIPanel.SelectedUnit);
			Assert.Equal("Selected Tile: " + tile.Name, Text("SelectedTile"));
			Assert.Equal($"Selected Unit: {first.Type.Name} ({first.Id})", Text("SelectedUnit"));

			// The panel shows an icon per unit on the tile, 36 pixels apart; a click on one selects it.
			Unit second = tile.UnitsOn.ElementAt(1);
			// The second icon starts at x 154 + 36 and y 200 above the form's bottom; the click
			// lands 16 pixels into it.
			Raise("MouseClick", new MouseEventArgs(MouseButtons.Left, 1, 154 + 36 + 16, GameEngine.Form.Height - 200 + 16, 0));
			Frames(1);
			Assert.Equal(second, GameEngine.Graphics.UIPanel.SelectedUnit);
			Assert.Equal($"Selected Unit: {second.Type.Name} ({second.Id})", Text("SelectedUnit"));
		}

		[Fact]
		public void KeysAndTheWheelMoveTheCameraWithinTheMap()
		{
			Camera camera = GameEngine.Graphics.Camera;
			float x = camera.Eye.X;
			// Right is held for ten frames and then, with Z also down, for 400 more, long enough
			// for the eye to stop at half the client width short of the map's right edge.
			Raise("KeyDown", new KeyEventArgs(Keys.Right));
			Frames(10);
			Assert.True(camera.Eye.X > x);
			Raise("KeyDown", new KeyEventArgs(Keys.Z));
			Frames(400);
			Raise("KeyUp", new KeyEventArgs(Keys.Right));
			Raise("KeyUp", new KeyEventArgs(Keys.Z));
			Frames(30);
			int width = GameEngine.Graphics.WorldMap.World.WorldMap.Width * 256;
			Assert.Equal(width - GameEngine.Form.ClientRectangle.Width / 2f, camera.Eye.X);

			Raise("MouseWheel", new MouseEventArgs(MouseButtons.None, 0, 0, 0, -100000));
			Raise("MouseWheel", new MouseEventArgs(MouseButtons.None, 0, 0, 0, 120));
			Assert.Equal(-9998 + 240, camera.Eye.Z); // each notch moves the eye 240 units, no further than -9998
			// An equally large positive delta zooms in to the other limit, an eye Z of -1.
			Raise("MouseWheel", new MouseEventArgs(MouseButtons.None, 0, 0, 0, 100000));
			Assert.Equal(-1, camera.Eye.Z);
		}

		[Fact]
		public void AResizeKeepsTheAspectRatioAndTheViewport()
		{
			System.Drawing.Size size = GameEngine.Form.ClientSize;
			// The old client size is restored in finally because the later facts share this
			// window.
			try
			{
				GameEngine.Form.ClientSize = new System.Drawing.Size(1000, 700);
				Application.DoEvents();
				Frames(1);
				Assert.Equal(1000f / 700f, GameEngine.Graphics.Camera.AspectRatio);
				Viewport viewport = GameEngine.Graphics.D3D.Viewport;
				Assert.Equal((1000, 700), (viewport.Width, viewport.Height));
			}
			finally
			{
				GameEngine.Form.ClientSize = size;
				Application.DoEvents();
			}
		}

		[Fact]
		public void TheFPSTextCountsFramesInItsColour()
		{
			// Eighty frames give the counter time to publish a count, which must fall between 1
			// and 70.
			Frames(80);
			Match fps = Regex.Match(Text("FPS"), @"^FPS: (\d+)$");
			Assert.True(fps.Success, Text("FPS"));
			int count = int.Parse(fps.Groups[1].Value);
			Assert.InRange(count, 1, 70);
			Color4 colour = GameEngine.Graphics.Text.GetSentence("FPS").Color;
			// Green is 0 below 30 frames a second and 1 from 30 up.
			Assert.Equal(count < 30 ? 0 : 1, colour.Green);
		}

		[Fact]
		public void ASettlementsLabelFollowsItsRenameAndGoesWithIt()
		{
			// Text's private sentences dictionary is read so settlement labels can be found by
			// their text rather than by a known key.
			var labels = (System.Collections.Generic.Dictionary<string, Empires.Gui.DirectX.Engine.Text.Sentence>)typeof(Empires.Gui.DirectX.Engine.Text)
				.GetField("sentences", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(GameEngine.Graphics.Text);
			Settlement carthage = TestGame.Capital(Game.Universe.GetEmpire("Carthage"));
			carthage.Name = "Utica";
			Frames(1);
			Assert.Contains(labels.Values, label => label.Text == "Utica");

			carthage.World.RemoveSettlement(carthage.Location);
			Frames(1);
			Assert.DoesNotContain(labels.Values, label => label.Text == "Utica");
		}

		[Fact]
		public void TheFontReadsItsMetricsWhateverTheCulture()
		{
			System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CurrentCulture;
			// de-DE writes decimals with a comma, so this checks that the metrics in the font
			// file, written with points, parse the same under any culture.
			System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
			try
			{
				using (var font = new Empires.Gui.DirectX.FontEngine.Font(GameEngine.Graphics.D3D, @"Assets\Font\fontdata.txt", @"Assets\Font\font.dds"))
				{
					var vertices = new TypeProvider.VertexType[6];
					font.BuildVertexArray(vertices, "!", 0, 0);
					// fontdata.txt: "33 ! 0.003180 0.007949 3"
					Assert.Equal((0.003180f, 0.007949f), (vertices[0].Texture.X, vertices[1].Texture.X));
				}
			}
			finally
			{
				System.Globalization.CultureInfo.CurrentCulture = culture;
			}
		}
	}
}
