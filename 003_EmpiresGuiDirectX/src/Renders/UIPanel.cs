/*
 * Draws the bottom-right information panel: text lines for the selected tile, the selected unit
 * and its group, plus a row of clickable unit icons for the units standing on the selected tile.
 * Changing the selected tile and the unit create, remove and move events only mark the panel
 * dirty, and the next Render rebuilds the icon layout before drawing one instanced model per unit
 * type. A click inside an icon rectangle sets SelectedUnit, which raises UnitSelect, and the
 * constructor's handler refreshes the unit text. The panel owns the instancing models and disposes
 * them when a type leaves the tile, when the panel is cleared or on Dispose.
 */
namespace Empires.Gui.DirectX.Renders {
  using Core;
  using Core.Event;
  using Engine;
  using SharpDX;
  using SharpDX.Direct3D11;
  using SharpDX.Windows;
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using Utils.Collections;
  using static Engine.GameEngine;
  using static Engine.Text;
  using RectangleF = System.Drawing.RectangleF;

  public sealed class UIPanel : IDisposable {
    /// <summary>
    /// Pixel size of the bottom-right area, and the text starts this far from the form's right and
    /// bottom edges.
    /// </summary>
    public const int Height = 200;
    private const int UnitPadding = 4;
    private const int UnitSize = 32;
    private bool disposed;


    public event UnitHandler UnitSelect;
    public delegate void UnitHandler(object sender, EventArgs e);

    /// <summary>
    /// Starts true so the first Render writes the tile text and clears the icon row.
    /// </summary>
    bool tilePanelDirty = true;
    Tile selectedLocation;
    Sentence selectedLocationText;
    Sentence selectedUnitText;
    Sentence selectedUnitGroupText;
    Unit selectedUnit;
    /// <summary>
    /// Holds one instanced icon model per unit type on the selected tile and owns each model's
    /// disposal.
    /// </summary>
    readonly Dictionary<UnitType, InstancingModel> unitsModels = new Dictionary<UnitType, InstancingModel>();
    /// <summary>
    /// Click areas in client pixels with y pointing down, rebuilt together with the icon positions.
    /// </summary>
    readonly Dictionary<RectangleF, Unit> unitsShown = new Dictionary<RectangleF, Unit>();

    public UIPanel(D3D d3d, Text text) {
      InitialiseInformation(d3d, text);
      Form.MouseClick += (sender, args) => {
        // Rectangles lie UnitSize + UnitPadding apart on one row, so at most one contains the
        // click, and a click outside every rectangle leaves the selection as it was.
        foreach(KeyValuePair<RectangleF, Unit> kvp in unitsShown) {
          if(kvp.Key.Contains(args.X, args.Y)) {
            SelectedUnit = kvp.Value;
          }
        }
      };
      // Icon positions depend on the form size, so the layout is rebuilt at once instead of
      // waiting for the dirty flag.
      Form.Resize += (sender, args) => {
        if(selectedLocation != null) {
          UpdateTilePanel();
        }
      };
      UnitSelect += (sender, args) => {
        // The sender is the newly selected unit, or null when the selection is cleared.
        var unit = (Unit)sender;
        if(unit != null) {
          selectedUnitText.Text = "Selected Unit: " + unit.Type.Name + " (" + unit.Id + ")";
          selectedUnitText.Color = unit.Owner.Colour.ToColor();
          if(unit.IsGrouped) {
            // Turns the zero-based index into a one-based position, so the third of five members
            // shows 3/5.
            int groupNumber = unit.Group.Members.IndexOf(unit) + 1;
            selectedUnitGroupText.Text = "Selected Unit Group: " + unit.Group.Id + " (" + groupNumber + "/" + unit.Group.Members.Count + ")";
            selectedUnitGroupText.Color = unit.Group.Owner.Colour.ToColor();
          } else {
            selectedUnitGroupText.Text = string.Empty;
            selectedUnitGroupText.Color = new Color4(1f, 1f, 1f, 1f);
          }
        } else {
          selectedUnitText.Text = "Selected Unit: -";
          selectedUnitText.Color = new Color4(1f, 1f, 1f, 1f);
          selectedUnitGroupText.Text = string.Empty;
          selectedUnitGroupText.Color = new Color4(1f, 1f, 1f, 1f);
        }
      };

      Manager.Register(new string[] { "CreateUnit", "RemoveUnit" }, args => {
        Unit unit = (Unit)args["Unit"];
        // The tile's unit list changes, so the icons are rebuilt and the selection is dropped,
        // because the selected unit may be gone.
        if(unit.Location == SelectedLocation) {
          tilePanelDirty = true;
          SelectedUnit = null;
        }
      });

      Manager.Register(new string[] { "UnitMove", "UnitGroupMove" }, args => {
        Tile from = (Tile)args["From"];
        Tile to = (Tile)args["To"];
        if(from == SelectedLocation || to == SelectedLocation) {
          tilePanelDirty = true;
          SelectedUnit = null;
        }
      });
    }

    public void Dispose() {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing) {
      if(!disposed) {
        disposed = true;

        // The models are released only on explicit disposal, and the finalizer path skips them.
        if(disposing) {
          unitsModels.Values.DisposeAll();
        }
      }
    }

    ~UIPanel() {
      Dispose(false);
    }

    public void Render(D3D d3d, Camera camera, InstanceTextureShader textureShader) {

      // Rebuilding here batches several changes made between frames into one layout pass.
      if(tilePanelDirty) {
        tilePanelDirty = false;
        if(selectedLocation != null) {
          selectedLocationText.Text = "Selected Tile: " + selectedLocation.Name;
          selectedLocationText.Color = selectedLocation.Owner == null ? new Color4(1f, 1f, 1f, 1f) : selectedLocation.Owner.Colour.ToColor();

          UpdateTilePanel();
        } else {
          selectedLocationText.Text = "Selected Tile: -";
          selectedLocationText.Color = new Color4(1f, 1f, 1f, 1f);

          ClearTilePanel();
        }
      }

      // Uses the base view and orthographic matrices so the icons stay fixed on screen however the
      // map camera moves.
      textureShader.SetConstantBuffer(d3d, Camera.WorldMatrix, camera.BaseViewMatrix, camera.OrthoMatrix);
      foreach(KeyValuePair<UnitType, InstancingModel> kvp in unitsModels) {
        kvp.Value.Render(d3d);
        ShaderResourceView resourceView = GameEngine.Graphics.WorldMap.GetTexture(d3d, kvp.Key);
        // Draws one call per unit type, with as many instances as that type has units on the tile.
        textureShader.Render(d3d, kvp.Value.VertexCount, kvp.Value.InstanceCount, resourceView);
      }
    }

    private void InitialiseInformation(D3D d3d, Text text) {
      RenderForm form = Form;
      int x = form.Width - Height;
      int y = form.Height - Height;

      selectedLocationText = text.CreateSentence(d3d, "SelectedTile", Sentence.ScreenPosition.Static, UnitSize);
      selectedLocationText.Text = "Selected Tile: -";
      selectedLocationText.Location = new Vector2(x, y);
      selectedLocationText.Color = new Color4(1f, 1f, 1f, 1f);

      selectedUnitText = text.CreateSentence(d3d, "SelectedUnit", Sentence.ScreenPosition.Static, UnitSize);
      selectedUnitText.Text = "Selected Unit: -";
      // The text lines sit 20 pixels apart below the tile line.
      selectedUnitText.Location = new Vector2(x, y + 20);
      selectedUnitText.Color = new Color4(1f, 1f, 1f, 1f);

      selectedUnitGroupText = text.CreateSentence(d3d, "SelectedUnitGroup", Sentence.ScreenPosition.Static, UnitSize);
      selectedUnitGroupText.Text = string.Empty;
      selectedUnitGroupText.Location = new Vector2(x, y + 40);
      selectedUnitGroupText.Color = new Color4(1f, 1f, 1f, 1f);
    }

    public Tile SelectedLocation {
      get {
        return selectedLocation;
      }
      set {
        // Assigning the tile that is already selected does nothing, which keeps the current unit
        // selection.
        if(selectedLocation != value) {
          selectedLocation = value;
          SelectedUnit = null;
          tilePanelDirty = true;
        }
      }
    }

    private void ClearTilePanel() {
      unitsShown.Clear();
      // The models are disposed before the dictionary is cleared so that their resources are
      // released and not just dropped.
      unitsModels.Values.DisposeAll();
      unitsModels.Clear();
    }

    private void UpdateTilePanel() {
      unitsShown.Clear();
      IEnumerable<Unit> shownUnits = selectedLocation.UnitsOn;
      // Icon positions use centred coordinates with y pointing up. With a form height of 800 and a
      // client area of 1000 by 760, the start moves from (154, -600) to (-346, -220), and the
      // click rectangle maps back to (154, 600).
      Vector3 position = new Vector3(154, -Form.Height + Height, 1);

      float x = Form.ClientRectangle.Width / 2f;
      float y = Form.ClientRectangle.Height / 2f;
      position.X -= x;
      position.Y += y;

      MultiValueDictionary<UnitType, Vector3> unitPositions = new MultiValueDictionary<UnitType, Vector3>();
      foreach(Unit unit in shownUnits) {
        unitPositions.Add(unit.Type, position);

        var rect = new RectangleF(position.X + x, -(position.Y - y), UnitSize, UnitSize);
        unitsShown.Add(rect, unit);
        // Each unit moves the next icon 36 pixels to the right.
        position.X += UnitSize + UnitPadding;
      }
      SetUpBitmapsHelper(unitPositions, unitsModels);
    }

    /// <summary>
    /// Reuses the existing model for each type, creates any missing ones and loads their instance
    /// positions, then disposes the models of types that are no longer present.
    /// </summary>
    private void SetUpBitmapsHelper<T>(IReadOnlyMultiValueDictionary<T, Vector3> map, Dictionary<T, InstancingModel> localModels) {
      D3D d3d = GameEngine.Graphics.D3D;
      foreach(T unitType in map.Keys) {
        if(!localModels.TryGetValue(unitType, out InstancingModel model)) {
          model = new InstancingModel(d3d, UnitSize, UnitSize);
          localModels.Add(unitType, model);
        }
        model.UpdateInstancePositions(d3d, map[unitType]);
      }

      // The keys are copied with ToArray because removing entries while enumerating Keys would
      // throw.
      var toRemove = localModels.Keys.Except(map.Keys).ToArray();
      foreach(T tile in toRemove) {
        localModels[tile].Dispose();
        _ = localModels.Remove(tile);
      }
    }

    public Unit SelectedUnit {
      get {
        return selectedUnit;
      }
      set {
        selectedUnit = value;
        // Unlike SelectedLocation, the event is raised on every assignment, including null and a
        // repeated value.
        UnitSelect?.Invoke(value, EventArgs.Empty);
      }
    }
  }
}
