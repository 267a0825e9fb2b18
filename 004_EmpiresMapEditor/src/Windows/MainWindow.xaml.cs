/*
 * Runs a WPF tile-map editor. At startup the user picks an assets folder, and options, scripting,
 * resources and tile images load from it. A map comes from a JSON file, from a generator set up in
 * NewMapWindow, or from running that generator again. Each of these replaces map, then ResetMap
 * builds one Image per tile and DrawMap positions them on MapCanvas. Clicking a tile shows its
 * values in the combo boxes, and editing those writes back to the tile and its neighbours.
 * isChangingTile mutes those handlers during programmatic updates, and hasChanged drives the save
 * prompt on close.
 */
using Empires.Core;
using Empires.Core.Map;
using Empires.Core.Serialization;
using Empires.MapEditor.Models;
using Empires.Utils.WPF;
using Microsoft.Win32;
using Microsoft.WindowsAPICodePack.Dialogs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Empires.MapEditor.Windows
{
    /// <summary>
    /// Description for MainWindow.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MainWindow"/> class.
        /// </summary>
        public MainWindow()
        {
            // Field initializers have already run, so assetsPath still holds its relative default
            // here, resolved against the current directory; any dialog result but Ok ends the
            // process before the window is built.
            var openFileDialog = new CommonOpenFileDialog()
            {
                Title = "Select the directory assets are in...",
                IsFolderPicker = true,
                EnsurePathExists = true,
                InitialDirectory = Path.GetFullPath(assetsPath)
            };

            if (openFileDialog.ShowDialog() != CommonFileDialogResult.Ok)
                Environment.Exit(0);

            // Assigning the readonly field is legal because this is the constructor; every later
            // resource load uses the chosen folder.
            assetsPath = openFileDialog.FileName;

            // Load options
            try
            {
                // Options, scripting and resources load in this order; any failure shows the full
                // exception text and exits with code 1, so the window is never built without them.
                Game.ReadOptions(assetsPath);
                GameResources.InitScripting();
                GameResources.LoadAllResources(assetsPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());

                Environment.Exit(1);
            }

            // Only writes each generator type and its properties to the log; no state changes
            // here.
            Debug.Info("Map generators available: ");

            foreach (Type type in Generator.GetEnumerableOfType())
            {
                Debug.Info("\tFor type named [{0}]", type.FullName);

                foreach (PropertyInfo prop in Generator.GetProperties(type))
                    Debug.Info("\t\tproperty: [{0}] of type {1}", prop.Name, prop.PropertyType.Name);
            }

            // The XAML controls are created only after the game resources have loaded.
            InitializeComponent();

            // Initialize the assets manager
            ImageResourceManager.Assets = assetsPath;

            // Unlike the loads above, a failure loading images is only shown, and the window still
            // opens.
            try
            {
                ImageResourceManager.LoadImages();
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }

            // Show and Activate bring the main window to the front after the startup dialogs.
            this.Show();
            this.Activate();
        }
        
        #region Fields
        
        /// <summary>
        /// Pixel size of one tile; each zoom step doubles or halves both, so 32 becomes 64 on zoom
        /// in or 16 on zoom out.
        /// </summary>
        private double imageWidth = 32;
        private double imageHeight = 32;

        private readonly string assetsPath = @".\Assets";

        private WorldMap map = null;
        private string filename = "";
        /// <summary>
        /// Indexed by Tile.Index and rebuilt by ResetMap; AddImage reads from it, so it matches the
        /// current map only after ResetMap has run.
        /// </summary>
        Image[] tileImages;
        private bool hasChanged = false;
        /// <summary>
        /// True while code sets the combo boxes from a tile, so their SelectionChanged handlers
        /// return at once instead of writing the shown values back.
        /// </summary>
        private bool isChangingTile = false;

        #endregion

        #region Properties

        /// <summary>
        /// The setter keeps the window title in step: an empty name gives just "World Map Editor",
        /// otherwise the path is appended.
        /// </summary>
        private string Filename
        {
            get
            {
                return filename;
            }
            set
            {
                filename = value;

                this.Title = "World Map Editor";

                if (filename.Length > 0)
                    this.Title += " - " + filename;
            }
        }

        public Generator Generator { get; set; }

        #endregion
        
        #region Event Handlers 

        /// <summary>
        /// Shortcuts fire only when Control is the sole modifier, so Ctrl+Shift+S does nothing;
        /// Key.Add and Key.Subtract are the numeric keypad plus and minus.
        /// </summary>
        private void KeyDownEventHandler(object sender, KeyEventArgs e)
        {
            if (Keyboard.Modifiers == ModifierKeys.Control)
                switch (e.Key)
                {
                    case Key.O:
                        Open_Click(sender, e);
                        break;

                    case Key.N:
                        New_Click(sender, e);
                        break;

                    case Key.G:
                        Regenerate_Click(sender, e);
                        break;

                    case Key.S:
                        Save_Click(sender, e);
                        break;

                    case Key.Add:
                        ZoomIn_Click(sender, e);
                        break;

                    case Key.Subtract:
                        ZoomOut_Click(sender, e);
                        break;
                }
        }

        private void ZoomIn_Click(object sender, RoutedEventArgs e)
        {
            imageWidth *= 2;
            imageHeight *= 2;

            // The images already exist, so only DrawMap is needed to reposition and resize them.
            DrawMap();
        }

        private void ZoomOut_Click(object sender, RoutedEventArgs e)
        {
            imageWidth /= 2;
            imageHeight /= 2;

            DrawMap();
        }

        private void Open_Click(object sender, RoutedEventArgs e)
        {
            // Configure open file dialog box 
            var dialog = new OpenFileDialog();
            dialog.FileName = "";
            dialog.DefaultExt = ".json";
            dialog.Filter = "JSON Map Files (.json)|*.json";

            if (dialog.ShowDialog(this) == true)
            {
                // A file that is not a map is reported, and the current map stays.
                try
                {
                    using (StreamReader sr = File.OpenText(dialog.FileName))
                    using (JsonTextReader jr = new JsonTextReader(sr))
                    {
                        var jobj = JObject.Load(jr);

                        // The parsed JObject is used twice: once so World.CreateWorldMap can build
                        // the map object, then to fill it in; map is replaced only after both
                        // steps succeed.
                        var loaded = World.CreateWorldMap(null, jobj);

                        loaded.Deserialize(jobj);
                        map = loaded;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.ToString());

                    return;
                }

                Filename = dialog.FileName;

                isChangingTile = true;
                    MapTypeTextBlock.Text = map.Type.ToString();
                isChangingTile = false;

                // ResetMap must precede DrawMap, because it sizes tileImages for the new map and
                // AddImage indexes into that array.
                ResetMap();

                DrawMap();

                // A freshly opened map has no unsaved edits.
                hasChanged = false;
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Saving needs a map with at least one tile; the dialog starts on the current
            // Filename, which is empty for a generated map.
            if (map != null && map.Tiles.Count > 0)
            {
                // Configure save file dialog box 
                var dialog = new SaveFileDialog();
                dialog.FileName = Filename;
                dialog.DefaultExt = ".json";
                dialog.Filter = "JSON Map Files (.json)|*.json";

                // Show save file dialog box
                if (dialog.ShowDialog(this) == true)
                {
                    // The dialog gives the name its ".json", so Filename is the file saved.
                    SaveFile(dialog.FileName);

                    Filename = dialog.FileName;

                    hasChanged = false;
                }
            }
            else
            {
                MessageBox.Show("There is no active map, so you cannot save.");
            }
        }

        private void SaveFile(string filename)
        {
            // EndsWith here is case-sensitive, so "world" is written as "world.json" and
            // "world.JSON" as "world.JSON.json".
            if (!filename.EndsWith(".json"))
                filename += ".json";

            // FileMode.Create truncates an existing file. The map writes itself as tab-indented
            // JSON at SerializeLevel.Minimum.
            using (FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.Write))
            using (StreamWriter sw = new StreamWriter(fs, Encoding.UTF8))
            using (JsonTextWriter jsonWriter = new JsonTextWriter(sw))
            {
                jsonWriter.Formatting = Newtonsoft.Json.Formatting.Indented;
                jsonWriter.IndentChar = '\t';
                jsonWriter.Indentation = 1;

                map.Serialize(jsonWriter, SerializeLevel.Minimum);
            }
        }

        private void New_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is modal; its Process stays false unless its Create button was pressed.
            var window = new NewMapWindow();

            window.Focus();
            window.Activate();
            window.ShowDialog();

            // Cancelling, or a generator error, keeps the current map.
            if (window.Process)
            {
                try
                {
                    // Generator is assigned only if GetGenerator returns, so a failure leaves the
                    // previous generator, map and Filename in place.
                    Generator = window.GetGenerator();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.ToString());

                    return;
                }

                // Clearing Filename resets the title and makes the next save dialog start with no
                // name.
                Filename = "";

                // The generator stays in Generator, so Ctrl+G can run it again later.
                map = Generator.Generate();

                isChangingTile = true;
                    MapTypeTextBlock.Text = map.Type.ToString();
                isChangingTile = false;

                ResetMap();

                DrawMap();

                // A generated map has never been saved, so it counts as changed.
                hasChanged = true;
            }
        }

        /// <summary>
        /// Before any successful New there is no generator, and this does nothing. Filename is not
        /// cleared, so a later save offers the previous name.
        /// </summary>
        private void Regenerate_Click(object sender, RoutedEventArgs e)
        {
            if (Generator != null)
            {
                map = Generator.Generate();

                isChangingTile = true;
                    MapTypeTextBlock.Text = map.Type.ToString();
                isChangingTile = false;

                ResetMap();

                DrawMap();

                hasChanged = true;
            }
        }

        /// <summary>
        /// Handlers are detached from the old images so they are no longer wired to Tile_Click and
        /// Tile_Enter once replaced.
        /// </summary>
        private void ResetMap()
        {
            if (tileImages != null)
            foreach (var image in tileImages)
            {
                image.MouseDown -= Tile_Click;
                image.MouseEnter -= Tile_Enter;
            }

            MapCanvas.Children.Clear();

            MapCanvas.MaxHeight = map.Height * imageHeight;
            MapCanvas.MaxWidth = map.Width * imageWidth;

            // Create the image matrix for tile images
            tileImages = new Image[map.Height * map.Width];
            
            // The array holds Height × Width slots and each tile's Index picks its slot, so every
            // Index must lie in 0 to Height × Width − 1.
            foreach (Tile t in map)
            {
                var image = new Image();

                image.Name = t.Name;
                // Tag carries the tile, and Tile_Click and Tile_Enter read it back from the
                // clicked or hovered image.
                image.Tag = t;
                
                image.MouseDown += Tile_Click;
                image.MouseEnter += Tile_Enter;

                tileImages[t.Index] = image;

                MapCanvas.Children.Add(image);
            }

            // Calling Tile_Click with a null sender clears the selection panel, so nothing from
            // the replaced map stays selected.
            Tile_Click(null, null);
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            var aboutWindow = new AboutWindow();

            aboutWindow.ShowDialog();
        }

        /// <summary>
        /// Ensures that relief and flora are empty if <paramref name="tile"/> has water.
        /// </summary>
        private void EnsureReliefFloraWhenOcean(Tile tile)
        {
            // These combo box assignments happen outside isChangingTile, so each one that actually
            // changes the selection runs that box's SelectionChanged handler, which writes the
            // value to the tile and its patch.
            if (tile.Landscape.IsWater)
            {
                // Automatically apply coast lands.
                tile.UpdateCoast();

                // Never go above water without changing the relief.
                ReliefComboBox.SelectedItem = MainWindowModel.None;

                // Only flora marked InWater survives on water; a tile with no flora also resets
                // the box to None.
                if (tile.Flora == null || !tile.Flora.InWater)
                    // Also, you cannot have a some flora down under.
                    FloraComboBox.SelectedItem = MainWindowModel.None;
            }
        }

        /// <summary>
        /// Apply the effects to neighboring tiles or tile patches.
        /// </summary>
        private void ApplyEffectSurrounding(Tile tile)
        {
            // The text is parsed as an integer. Effect 0 changes only the clicked tile but still
            // refreshes tiles within radius 1, so nearby coasts redraw. Effect 2 changes and
            // refreshes every tile within radius 2.
            var effect = Convert.ToInt32(EffectComboBox.Text);
            var radius = (effect == 0) ? 1 : effect;

            // Get the array of surrounding tiles in the specified radius.
            var tiles = tile.SurroundingTiles(radius, true).ToArray();

            var tilesToChange = (effect == 0) ? new Tile[] { tile } : tiles;
            
            // Update each tile in the tile patch.
            foreach (Tile t in tilesToChange)
            {
                // All four values are copied from the source tile, so a patch takes the tile's
                // full state, not just the one value that was edited.
                t.Landscape = tile.Landscape;
                t.Relief = tile.Relief;
                t.Flora = tile.Flora;
                t.Resource = tile.Resource;
            }

            // Update border patch tiles and add images.
            foreach (Tile t in tiles)
            {
                // UpdateCoast runs on each tile before its image is redrawn, so the image reflects
                // the new coast.
                t.UpdateCoast();

                AddImage(t);
            }
        }

        /// <summary>
        /// Maps the None sentinel to null; the comparison is by reference against that single
        /// object.
        /// </summary>
        private T SelectedToItem<T>(object selected) where T : NamedResource<T>
        {
            if (selected != MainWindowModel.None)
                return (T)selected;
            else
                return null;
        }

        /// <summary>
        /// Inverse of SelectedToItem: a null tile value is shown as None.
        /// </summary>
        private object ItemToSelected<T>(T selected) where T : NamedResource<T>
        {
            if (selected != null)
                return selected;
            else
                return MainWindowModel.None;
        }

        /// <summary>
        /// Event handler to change the terrain with the mouse.
        /// </summary>
        private void LandscapeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Set when Tile_Click or a loader fills the boxes; those updates must not write back
            // to tiles.
            if (isChangingTile) return;

            // TileTextBlock.Tag holds the tile selected by Tile_Click; it is null when nothing is
            // selected.
            var tile = (Tile)TileTextBlock.Tag;

            if (tile == null)
                return;

            tile.Landscape = SelectedToItem<Landscape>(LandscapeComboBox.SelectedItem);
            
            // Picking a land landscape while relief is None selects Flat; that selection runs the
            // relief handler, which writes Flat to the tile.
            if (!tile.Landscape.IsWater && ReliefComboBox.SelectedItem == MainWindowModel.None)
                ReliefComboBox.SelectedItem = NamedResource<Relief>.Obtain("Flat");

            EnsureReliefFloraWhenOcean(tile);

            ApplyEffectSurrounding(tile);

            // UpdateLayout applies the changed image sources and positions immediately.
            MapCanvas.UpdateLayout();

            hasChanged = true;
        }

        /// <summary>
        /// Event handler to change the relief with the mouse.
        /// </summary>
        private void ReliefComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (isChangingTile) return;

            var tile = (Tile)TileTextBlock.Tag;

            if (tile == null)
                return;

            tile.Relief = SelectedToItem<Relief>(ReliefComboBox.SelectedItem);
            
            EnsureReliefFloraWhenOcean(tile);

            ApplyEffectSurrounding(tile);

            MapCanvas.UpdateLayout();

            hasChanged = true;
        }

        /// <summary>
        /// Event handler to change the flora with the mouse.
        /// </summary>
        private void FloraComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (isChangingTile) return;

            var tile = (Tile)TileTextBlock.Tag;

            if (tile == null)
                return;

            tile.Flora = SelectedToItem<Flora>(FloraComboBox.SelectedItem);
            
            EnsureReliefFloraWhenOcean(tile);

            ApplyEffectSurrounding(tile);

            MapCanvas.UpdateLayout();

            hasChanged = true;
        }

        /// <summary>
        /// Event handler to change the resource with the mouse.
        /// </summary>
        private void ResourceComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (isChangingTile) return;

            var tile = (Tile)TileTextBlock.Tag;

            if (tile == null)
                return;

            // Resources do not affect water rules, so this handler skips
            // EnsureReliefFloraWhenOcean.
            tile.Resource = SelectedToItem<Resource>(ResourceComboBox.SelectedItem);

            ApplyEffectSurrounding(tile);

            MapCanvas.UpdateLayout();

            hasChanged = true;
        }

        /// <summary>
        /// Triggered when a map tile was clicked with the mouse.
        /// </summary>
        public void Tile_Click(object sender, MouseEventArgs e)
        {
            // A null sender, as from ResetMap, gives a null tile and clears the panel.
            var tileImage = (Image)sender;
            var tile = (tileImage == null) ? null : (Tile)tileImage.Tag;

            // The flag covers all four SelectedItem assignments, so none of them writes back to
            // the tile.
            isChangingTile = true;

            if (tile == null)
            {
                TileTextBlock.Text = string.Empty;
                TileTextBlock.Tag = null;
                
                LandscapeComboBox.SelectedItem = MainWindowModel.None;
                ReliefComboBox.SelectedItem = MainWindowModel.None;
                FloraComboBox.SelectedItem = MainWindowModel.None;
                ResourceComboBox.SelectedItem = MainWindowModel.None;

            }
            else
            {
                TileTextBlock.Text = tile.Name;
                TileTextBlock.Tag = tile;

                LandscapeComboBox.SelectedItem = ItemToSelected<Landscape>(tile.Landscape);
                ReliefComboBox.SelectedItem = ItemToSelected<Relief>(tile.Relief);
                FloraComboBox.SelectedItem = ItemToSelected<Flora>(tile.Flora);
                ResourceComboBox.SelectedItem = ItemToSelected<Resource>(tile.Resource);
            }

            isChangingTile = false;
        }

        /// <summary>
        /// Triggers when a tile with the MainWindow was hovered with the mouse.
        /// </summary>
        public void Tile_Enter(object sender, MouseEventArgs e)
        {
            // Dragging with the left button held paints each entered tile with the values from the
            // hover combo boxes, not the main ones. The selection panel is not changed.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                if (EnableHoverChangeCheckBox.IsChecked == true)
                {
                    var tileImage = (Image)sender;
                    var tile = (Tile)tileImage.Tag;

                    tile.Landscape = SelectedToItem<Landscape>(LandscapeHoverComboBox.SelectedItem);
                    tile.Relief = SelectedToItem<Relief>(ReliefHoverComboBox.SelectedItem);
                    tile.Flora = SelectedToItem<Flora>(FloraHoverComboBox.SelectedItem);
                    tile.Resource = SelectedToItem<Resource>(ResourceHoverComboBox.SelectedItem);

                    ApplyEffectSurrounding(tile);

                    hasChanged = true;
                }
            }
        }

        /// <summary>
        /// Draw the entire map.
        /// </summary>
        private void DrawMap()
        {
            if (map == null)
                return;

            // Both the size and its maximum are set, so 50 rows at 32 pixels give a
            // 1600-pixel-high canvas.
            MapCanvas.Height = MapCanvas.MaxHeight = map.Height * imageHeight;
            MapCanvas.Width = MapCanvas.MaxWidth = map.Width * imageWidth;

            foreach (Tile t in map.Tiles)
                AddImage(t);

            MapCanvas.UpdateLayout();
        }

        private void AddImage(Tile tile)
        {
            Image image = tileImages[tile.Index];

            // Rows and columns are 1-based, so row 1, column 1 sits at (0, 0) and row 3 at 32
            // pixels has top 64. Canvas uses Left and Top when Right and Bottom are also set.
            Canvas.SetTop(image, (tile.RowAsInt - 1) * imageHeight);
            Canvas.SetBottom(image, tile.RowAsInt * imageHeight);
            Canvas.SetLeft(image, (tile.Column - 1) * imageWidth);
            Canvas.SetRight(image, tile.Column * imageWidth);

            // The source is looked up again on each call, so it reflects the tile's current
            // values.
            image.Source = ImageResourceManager.GetImageSource(tile, false);

            image.Height = imageHeight;
            image.Width = imageWidth;
        }

        #endregion

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (hasChanged)
            {
                var result = MessageBox.Show("Do you want to save your changes?",
                  "Confirmation", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    Debug.Log(Debug.Type.Info, "Saving changes...");
                    // A save dialog that is cancelled keeps the window open with its changes.
                    Save_Click(sender, null);
                    // Save_Click clears hasChanged only after a save completes, so cancelling the
                    // dialog or having no map to save both keep hasChanged true.
                    e.Cancel = hasChanged;
                }
                else if (result == MessageBoxResult.Cancel)
                {
                    e.Cancel = true;
                }
            }

            // A close that Cancel keeps open keeps logging too.
            if (e.Cancel)
                return;

            // Logging stops only when the window really closes.
            Debug.Log(Debug.Type.Info, "Closing GUI.");
            Debug.StopLogging();
        }
    }
}
