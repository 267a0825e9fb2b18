/*
 * Tracks which map tile the player has selected and pushes that choice into the UI panel. The
 * constructor reads GameEngine.Graphics, so the graphics object must exist first.
 */
using System.Linq;
using System.Windows.Forms;
using Empires.Core;
using Empires.Gui.DirectX.Engine;

namespace Empires.Gui.DirectX.Renders {
    public sealed class GameStateManager {
        /// <summary>
        /// Starts null, so the first left click on any tile selects it.
        /// </summary>
        private Tile selectedTile;

        public GameStateManager() {
            var map = GameEngine.Graphics.WorldMap;
            map.TileClick += (o, e) => {
                Tile tile = (Tile) o;
                // Reselecting the same tile does nothing. A right click never changes the
                // selection.
                if (e.Button == MouseButtons.Left && selectedTile != tile) {
                    selectedTile = tile;
                    GameEngine.Graphics.UIPanel.SelectedLocation = selectedTile;
                    // Shows the first unit on the tile, or null when it has none.
                    GameEngine.Graphics.UIPanel.SelectedUnit = selectedTile.UnitsOn.FirstOrDefault();
                }
            };
        }
    }
}
