/*
 * Builds the rendering pipeline (device, camera, shaders, text, UI panel and world map drawer) and
 * drives one frame through it on each Frame call. The constructor reads GameEngine.Form and the
 * first world of Game.Universe, so both must exist first. It also hooks form and map events that
 * keep the debug text and camera aspect ratio current. Three named sentences are created here and
 * later fetched by the same names, so those names must stay in step. Frame moves the camera,
 * advances the map, refreshes the FPS text and then draws.
 */
using System;
using System.Linq;
using Empires.Core;
using Empires.Gui.DirectX.Renders;
using SharpDX;

namespace Empires.Gui.DirectX.Engine {
    public sealed class Graphics : IDisposable {
        private bool disposed;
        private readonly UIPanel uiPanel;
        private readonly D3D d3d;
        private readonly Camera camera;
        private readonly InstanceTextureShader textureShader;
        private readonly ColouredInstanceTextureShader colouredTextureShader;
        private readonly WorldMapDrawer worldMap;
        private readonly Text text;
        private Color4 fpsColour = new Color4(1, 0, 0, 1);
        private static readonly Color4 backgroundColour = new Color4(0.5f, 0.5f, 1, 1);
        private static readonly Color4 whiteColour = new Color4(1, 1, 1, 1);

        /// <summary>
        /// Camera setup runs before the shaders and drawers are built from the device.
        /// </summary>
        public Graphics() {
            d3d = new D3D(true);
            camera = new Camera();
            camera.Eye = new Vector3(0, 0, -1);
            camera.Target = new Vector3(0, 0, 0);
            camera.FieldOfView = (float) (Math.PI / 4);
            // The aspect ratio is width divided by height; a window of 800 by 600 gives about
            // 1.33.
            camera.AspectRatio = (float) GameEngine.Form.ClientRectangle.Width / GameEngine.Form.ClientRectangle.Height;
            camera.NearPlane = 10000.0f;
            camera.FarPlane = 1.0f;
            // The base view matrix is taken after Eye and Target are set, so it holds this
            // starting view.
            camera.BaseViewMatrix = camera.ViewMatrix;
            textureShader = new InstanceTextureShader(d3d);
            colouredTextureShader = new ColouredInstanceTextureShader(d3d);
            text = new Text(d3d);
            uiPanel = new UIPanel(d3d, text);
            // First() throws if the universe holds no worlds.
            worldMap = new WorldMapDrawer(d3d, text, Game.Universe.Worlds.First());

            // The keys given here are the ones UpdateTileText and UpdateFPSText pass to
            // GetSentence.
            Text.Sentence mousePosSentence = text.CreateSentence(d3d, "MousePosition", Text.Sentence.ScreenPosition.Static, 32);
            Text.Sentence tileSentence = text.CreateSentence(d3d, "Tile", Text.Sentence.ScreenPosition.Static, 32);
            Text.Sentence fpsSentence = text.CreateSentence(d3d, "FPS", Text.Sentence.ScreenPosition.Static, 32);
            mousePosSentence.Location = new Vector2(20, 60);
            mousePosSentence.Color = whiteColour;
            tileSentence.Location = new Vector2(20, 90);
            fpsSentence.Location = new Vector2(20, 120);
            // These handlers capture the sentences and camera and stay subscribed for the life of
            // the form.
            GameEngine.Form.MouseMove += (o, e) => mousePosSentence.Text = $"Mouse Position: ({e.X},{e.Y})";
            GameEngine.Form.Resize += (o, e) =>
                camera.AspectRatio = (float) GameEngine.Form.ClientRectangle.Width / GameEngine.Form.ClientRectangle.Height;
            // The event's sender is cast to Tile, and that cast may yield null, which
            // UpdateTileText shows as NONE.
            worldMap.TileHoverChanged += (o, e) => UpdateTileText((Tile)o);
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The flag is set first, so later calls do nothing. Dependent objects are released before
        /// the device they were created from.
        /// </summary>
        private void Dispose(bool disposing) {
            if (!disposed) {
                disposed = true;
                if (disposing) {
                    worldMap?.Dispose();
                    uiPanel?.Dispose();
                    text?.Dispose();
                    textureShader?.Dispose();
                    colouredTextureShader?.Dispose();
                    d3d?.Dispose();
                }
            }
        }

        /// <summary>
        /// With disposing false nothing is released here.
        /// </summary>
        ~Graphics() {
            Dispose(false);
        }

        public void Frame() {
            // Passes the map's full extent in world units, tile size times tile count, as the
            // camera's movement range.
            camera.HandleMovement(0, WorldMapDrawer.Size * worldMap.World.WorldMap.Width, 0, WorldMapDrawer.Size * worldMap.World.WorldMap.Height);
            worldMap.Frame();
            // The FPS text is refreshed before Render so each frame draws the current value.
            UpdateFPSText();
            Render();
        }

        private void UpdateTileText(Tile tile) {
            // Unowned tiles and the no-tile case keep white.
            Color4 colour = whiteColour;
            string str;
            if (tile != null) {
                // The ref overload writes the owner's colour over the white default.
                if (tile.Owner != null)
                    tile.Owner.Colour.ToColor(ref colour);
                str = $"Tile: ({tile.Name})";
            }
            else {
                str = "Tile: (NONE)";
            }
            Text.Sentence sentence = text.GetSentence("Tile");
            sentence.Text = str;
            sentence.Color = colour;
        }

        private void UpdateFPSText() {
            // Values above 9999 are clamped so the text never grows past four digits.
            int fps = GameEngine.FPS.Count;
            if (fps > 9999)
                fps = 9999;
            // Below 30 the text is red, from 30 to 59 yellow (red plus green), and from 60 up
            // green; blue and alpha keep their initial 0 and 1.
            if (fps < 30) {
                fpsColour.Red = 1;
                fpsColour.Green = 0;
            }
            else if (fps < 60) {
                fpsColour.Red = 1;
                fpsColour.Green = 1;
            }
            else {
                fpsColour.Red = 0;
                fpsColour.Green = 1;
            }
            Text.Sentence sentence = text.GetSentence("FPS");
            sentence.Text = "FPS: " + fps;
            sentence.Color = fpsColour;
        }

        private void Render() {
            // With depth testing off, drawing order decides overlap: map first, then UI panel,
            // then text on top.
            d3d.BeginScene(backgroundColour);
            d3d.TurnZBufferOff();
            d3d.TurnOnAlphaBlending();
            worldMap.Render(d3d, camera, textureShader, colouredTextureShader);
            uiPanel.Render(d3d, camera, textureShader);
            text.Render(d3d, camera);
            // Blending and depth are restored before EndScene, in the reverse of the order they
            // were changed.
            d3d.TurnOffAlphaBlending();
            d3d.TurnZBufferOn();
            d3d.EndScene();
        }

        public D3D D3D => d3d;
        public Camera Camera => camera;
        public Text Text => text;
        public WorldMapDrawer WorldMap => worldMap;
        public UIPanel UIPanel => uiPanel;
    }
}
