/*
 * Draws the world map as instanced textured quads, with one instancing model per terrain kind,
 * coast side, river direction, unit type, resource, improvement and owner colour, each holding the
 * positions of all tiles of that kind. The constructor builds every layer once and subscribes to
 * game events whose handlers only set dirty flags. Frame, called each frame, tracks the tile under
 * the mouse. When a flag is set, Frame snapshots the affected positions under a read lock on the
 * game state and rebuilds those models after the lock is released. Render then draws all layers
 * with the camera matrices. Landscape, relief, flora and coast models are only built in the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Runtime.CompilerServices;
using Empires.Core;
using Resource = Empires.Core.Resource;
using Empires.Core.Event;
using Empires.Core.Locking;
using Empires.Gui.DirectX.Engine;
using Empires.Utils.Collections;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.Windows;
using Device = SharpDX.Direct3D11.Device;
using Rectangle = SharpDX.Rectangle;
using Sentence = Empires.Gui.DirectX.Engine.Text.Sentence;

namespace Empires.Gui.DirectX.Renders
{
	/// <summary>
	/// Owns the models, cached textures and settlement sentences it creates; Dispose releases the
	/// textures and models.
	/// </summary>
	public sealed class WorldMapDrawer : IDisposable
	{
		public delegate void TileMouseHandler(object sender, System.Windows.Forms.MouseEventArgs e);
		/// <summary>
		/// Raised from the form's mouse click with the hovered tile as sender; clicks while no tile
		/// is hovered raise nothing.
		/// </summary>
		public event TileMouseHandler TileClick;

		public delegate void TileHandler(object sender, EventArgs e);
		/// <summary>
		/// Raised by Frame when the hovered tile changes, with the new tile, possibly null, as
		/// sender.
		/// </summary>
		public event TileHandler TileHoverChanged;

		/// <summary>
		/// Edge length of a tile in world units; column c and row r map to X = (c - 1) * Size and Y
		/// = -(r - 1) * Size.
		/// </summary>
		public const int Size = 256;
		public const int GapBetweenTiles = 0;
		/// <summary>
		/// Thickness of a river strip; horizontal river models are Size by RiverWidth and vertical
		/// ones RiverWidth by Size.
		/// </summary>
		public const int RiverWidth = 16;

		private readonly World world;
		/// <summary>
		/// Last tile found under the mouse; it also narrows the next pick search to its
		/// surroundings.
		/// </summary>
		public Tile HoverTile { get; private set; }

		/// <summary>
		/// Set by game event handlers and consumed by Frame, which rebuilds only the matching
		/// layers.
		/// </summary>
		private bool unitsDirty;
		private bool improvementsDirty;
		private bool settlementTextDirty;
		private bool resourcesDirty;
		private bool riversDirty;
		private bool tileColourDirty;

		private bool disposed;

		/// <summary>
		/// Textures cached by file path, loaded once and disposed with this drawer.
		/// </summary>
		private readonly Dictionary<string, ShaderResourceView> textures;
		private readonly Dictionary<Landscape, InstancingModel> landscapesModels;
		private readonly Dictionary<Relief, InstancingModel> reliefsModels;
		private readonly Dictionary<Flora, InstancingModel> florasModels;
		/// <summary>
		/// Coast and river models are keyed by asset path, which the string RenderModels overload
		/// also uses as the texture location.
		/// </summary>
		private readonly Dictionary<string, InstancingModel> coastsModels;
		private readonly Dictionary<string, InstancingModel> riversModels;
		private readonly Dictionary<UnitType, InstancingModel> unitsModels;
		private readonly Dictionary<Resource, InstancingModel> resourcesModels;
		private readonly Dictionary<Improvement, InstancingModel> improvementsModels;
		private readonly Dictionary<EmpireColour, InstancingModel> tileColourModels;
		/// <summary>
		/// One name sentence per settlement known at the last UpdateSettlementText call.
		/// </summary>
		private readonly Dictionary<Settlement, Sentence> settlementNames;

		/// <summary>
		/// Resource paths cached by the resource's Name, so ResourcePath is asked once per name.
		/// </summary>
		private readonly Dictionary<string, string> modelPaths;

		[Pure]
		public World World
		{
			get { return world; }
		}

		public WorldMapDrawer(D3D d3d, Text text, World world)
		{
			Contract.Requires<ArgumentNullException>(d3d != null);
			Contract.Requires<ArgumentNullException>(text != null);
			Contract.Requires<ArgumentNullException>(world != null);

			this.textures = new Dictionary<string, ShaderResourceView>();
			this.landscapesModels = new Dictionary<Landscape, InstancingModel>();
			this.reliefsModels = new Dictionary<Relief, InstancingModel>();
			this.florasModels = new Dictionary<Flora, InstancingModel>();
			this.coastsModels = new Dictionary<string, InstancingModel>();
			this.riversModels = new Dictionary<string, InstancingModel>();
			this.unitsModels = new Dictionary<UnitType, InstancingModel>();
			this.resourcesModels = new Dictionary<Resource, InstancingModel>();
			this.improvementsModels = new Dictionary<Improvement, InstancingModel>();
			this.tileColourModels = new Dictionary<EmpireColour, InstancingModel>();
			this.settlementNames = new Dictionary<Settlement, Sentence>();
			this.modelPaths = new Dictionary<string, string>();

			this.world = world;
			// Uses HoverTile as last set by Frame, so a click while Frame has found no tile, as
			// over the UI panel, raises nothing.
			GameEngine.Form.MouseClick += (o, e) =>
			{
				var tile = HoverTile;
				if (tile != null && TileClick != null)
					this.TileClick(tile, e);
			};

			// Each handler only raises a flag, and Frame does the rebuild; landscape, relief,
			// flora and coast layers have no event and keep their initial models.
			Manager.Register(new[] { "CreateUnit", "RemoveUnit", "UnitMove", "UnitGroupMove" },
				args => unitsDirty = true);

			Manager.Register(new[] { "CreateImprovement", "RemoveImprovement" },
				args => improvementsDirty = true);

			Manager.Register(new[] { "CreateSettlement", "RemoveSettlement", "SettlementRenamed" },
				args => settlementTextDirty = true);

			Manager.Register("ChangeTileResource",
				args => resourcesDirty = true);

			Manager.Register(new[] { "AddRiver", "RemoveRiver" },
				args => riversDirty = true);

			Manager.Register("ChangeTileOwner",
				args => tileColourDirty = true);

			// Builds every layer and the settlement names straight from the world, without the
			// game lock that Frame takes.
			SetUpInitialTileBitmaps(d3d);
			UpdateSettlementText(d3d, text);
		}

		public void Frame()
		{
			// The hover tile is refreshed every frame, before and apart from the lock and the
			// dirty work.
			var hoverTile = GetTilePointedTo();

			if (hoverTile != HoverTile)
			{
				HoverTile = hoverTile;
				if (TileHoverChanged != null)
					TileHoverChanged(HoverTile, EventArgs.Empty);
			}

			if (unitsDirty || improvementsDirty || settlementTextDirty || resourcesDirty || riversDirty || tileColourDirty)
			{
				var d3d = GameEngine.Graphics.D3D;

				HashSet<Tile> dirtyHorizontalRivers = null;
				HashSet<Tile> dirtyVerticalRivers = null;
				MultiValueDictionary<Resource, Tile> dirtyResources = null;
				MultiValueDictionary<Improvement, Tile> dirtyImprovements = null;
				MultiValueDictionary<UnitType, Tile> dirtyUnits = null;
				MultiValueDictionary<EmpireColour, Tile> dirtyTileColours = null;
				bool success = false;
				using (var lockManager = new LockManager(GameLock.Lock))
				{
					// If the read lock is not granted for argument 8, success stays false, every
					// flag stays set and the whole update is retried next frame.
					if (lockManager.TryEnterReadLock(8))
					{
						success = true;

						if (unitsDirty)
							dirtyUnits = GetUnitPositions();

						if (improvementsDirty)
							dirtyImprovements = GetImprovementPositions();

						if (settlementTextDirty)
						{
							// Settlement text is rebuilt inside the lock because it reads
							// settlement names and owners directly instead of from a snapshot.
							UpdateSettlementText(d3d, GameEngine.Graphics.Text);
							settlementTextDirty = false;
						}

						if (resourcesDirty)
							dirtyResources = GetResourcePositions();

						if (riversDirty)
							GetRiverPositions(out dirtyHorizontalRivers, out dirtyVerticalRivers);

						if (tileColourDirty)
							dirtyTileColours = GetTileColours();

						// Game events fire under the write lock, so clearing the flags while this
						// read lock is held loses none: an event after the snapshots sets its flag
						// again for the next frame.
						unitsDirty = improvementsDirty = resourcesDirty = riversDirty = tileColourDirty = false;
					}
				}

				if (!success)
					return;

				// A non-null snapshot shows that its flag was set while the lock was held.
				if (dirtyUnits != null)
				{
					SetUpBitmapsHelper(d3d, dirtyUnits, unitsModels);
				}

				if (dirtyImprovements != null)
				{
					SetUpBitmapsHelper(d3d, dirtyImprovements, improvementsModels);
				}

				if (dirtyResources != null)
				{
					SetUpBitmapsHelper(d3d, dirtyResources, resourcesModels);
				}

				// GetRiverPositions fills both sets together, so both are non-null exactly when
				// riversDirty was set.
				if (dirtyVerticalRivers != null && dirtyHorizontalRivers != null)
				{
					SetUpBitmapsHelper(d3d, "Assets\\Art\\Tiles\\River\\Horizontal.png", dirtyHorizontalRivers, riversModels, true, Size, RiverWidth);
					SetUpBitmapsHelper(d3d, "Assets\\Art\\Tiles\\River\\Vertical.png", dirtyVerticalRivers, riversModels, false, RiverWidth, Size);
				}

				if (dirtyTileColours != null)
				{
					SetUpBitmapsHelper(d3d, dirtyTileColours, tileColourModels);
				}
			}
		}

		/// <summary>
		/// The only place the landform layers are built.
		/// </summary>
		private void SetUpInitialTileBitmaps(D3D d3d)
		{
			MultiValueDictionary<Landscape, Tile> landscapes;
			MultiValueDictionary<Relief, Tile> reliefs;
			MultiValueDictionary<Flora, Tile> florasTemp;
			MultiValueDictionary<string, Tile> coasts;
			GetLandformPositions(out landscapes, out reliefs, out florasTemp, out coasts);
			SetUpBitmapsHelper(d3d, landscapes, this.landscapesModels);
			SetUpBitmapsHelper(d3d, reliefs, this.reliefsModels);
			SetUpBitmapsHelper(d3d, florasTemp, this.florasModels);
			SetUpBitmapsHelper(d3d, coasts, this.coastsModels);

			HashSet<Tile> h;
			HashSet<Tile> v;
			GetRiverPositions(out h, out v);
			SetUpBitmapsHelper(d3d, "Assets\\Art\\Tiles\\River\\Horizontal.png", h, riversModels, true, Size, RiverWidth);
			SetUpBitmapsHelper(d3d, "Assets\\Art\\Tiles\\River\\Vertical.png", v, riversModels, false, RiverWidth, Size);

			MultiValueDictionary<Resource, Tile> resources = GetResourcePositions();
			SetUpBitmapsHelper(d3d, resources, resourcesModels);

			MultiValueDictionary<Improvement, Tile> improvements = GetImprovementPositions();
			SetUpBitmapsHelper(d3d, improvements, improvementsModels);

			MultiValueDictionary<UnitType, Tile> units = GetUnitPositions();
			SetUpBitmapsHelper(d3d, units, unitsModels);

			MultiValueDictionary<EmpireColour, Tile> tileColours = GetTileColours();
			SetUpBitmapsHelper(d3d, tileColours, tileColourModels);
		}

		[Pure]
		private void GetLandformPositions(out MultiValueDictionary<Landscape, Tile> landscapes, out MultiValueDictionary<Relief, Tile> reliefs, out MultiValueDictionary<Flora, Tile> floras, out MultiValueDictionary<string, Tile> coasts)
		{
			landscapes = new MultiValueDictionary<Landscape, Tile>();
			reliefs = new MultiValueDictionary<Relief, Tile>();
			floras = new MultiValueDictionary<Flora, Tile>();
			coasts = new MultiValueDictionary<string, Tile>();
			// Flat relief gets no model, so flat land shows only its landscape.
			Relief flat = NamedResource<Relief>.Obtain("Flat");
			foreach (Tile t in world.WorldMap)
			{
				landscapes.Add(t.Landscape, t);

				// Water tiles get just their landscape; relief, flora and coast images are only
				// placed on land.
				if (!t.Landscape.IsWater)
				{
					if (t.Relief != null && t.Relief != flat)
						reliefs.Add(t.Relief, t);
					if (t.Flora != null)
						floras.Add(t.Flora, t);
					if (t.Coast != null)
						foreach (string side in t.Coast.BordersWaterOn)
							coasts.Add(@"Assets\Art\Tiles\Coast\" + side + ".png", t);
				}
			}
		}

		[Pure]
		private MultiValueDictionary<Resource, Tile> GetResourcePositions()
		{
			var resources = new MultiValueDictionary<Resource, Tile>();
			foreach (Tile t in world.WorldMap.Where(tile => tile.Resource != null))
				resources.Add(t.Resource, t);

			return resources;
		}

		[Pure]
		private MultiValueDictionary<Improvement, Tile> GetImprovementPositions()
		{
			var improvements = new MultiValueDictionary<Improvement, Tile>();
			foreach (KeyValuePair<Tile, Improvement> pair in world.Improvements)
				improvements.Add(pair.Value, pair.Key);

			return improvements;
		}

		[Pure]
		private MultiValueDictionary<UnitType, Tile> GetUnitPositions()
		{
			var units = new MultiValueDictionary<UnitType, Tile>();
			foreach (Unit unit in world.Units)
			{
				// Only the first unit met on a tile is kept, so a stack of units shows one unit
				// model, chosen by the order of world.Units.
				if (!units.ContainsValue(unit.Location))
					units.Add(unit.Type, unit.Location);
			}

			return units;
		}

		[Pure]
		private MultiValueDictionary<EmpireColour, Tile> GetTileColours()
		{
			var colours = new MultiValueDictionary<EmpireColour, Tile>();

			foreach (Tile t in World.WorldMap)
			{
				// Unowned tiles get no tint; owners sharing a colour share one model.
				if (t.Owner != null)
					colours.Add(t.Owner.Colour, t);
			}

			return colours;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		[Pure]
		private static void GetTilePosition(Tile tile, ref Vector3 position)
		{
			// Column 3, row 2 gives X = 512, Y = -256: columns grow right and rows grow toward
			// negative Y, all on the plane Z = 1.
			position.X = (tile.Column - 1) * Size + 0;
			position.Y = (-1) * (tile.RowAsInt - 1) * Size - 0;
			position.Z = 1;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		[Pure]
		private static Vector3 GetTilePosition(Tile tile)
		{
			var position = new Vector3();
			GetTilePosition(tile, ref position);
			return position;
		}

		/// <summary>
		/// Updates one model per key and creates missing ones at Size by Size; keys no longer in
		/// map are disposed and removed, and ToArray lets the dictionary change while they are
		/// walked.
		/// </summary>
		private void SetUpBitmapsHelper<T>(D3D d3d, IReadOnlyMultiValueDictionary<T, Tile> map, Dictionary<T, InstancingModel> localModels)
		{
			foreach (T p in map.Keys)
			{
				// Positions are computed in parallel without ordering, so instance order does not
				// follow tile order.
				ParallelQuery<Vector3> v = map.GetValues(p).AsParallel().Select(GetTilePosition);
				InstancingModel model;
				if (!localModels.TryGetValue(p, out model))
				{
					model = new InstancingModel(d3d, WorldMapDrawer.Size, WorldMapDrawer.Size);
					localModels.Add(p, model);
				}
				model.UpdateInstancePositions(d3d, v);
			}
			foreach (T p in localModels.Keys.Except(map.Keys).ToArray())
			{
				localModels[p].Dispose();
				localModels.Remove(p);
			}
		}

		private void GetRiverPositions(out HashSet<Tile> horizontalRivers, out HashSet<Tile> verticalRivers)
		{
			horizontalRivers = new HashSet<Tile>();
			verticalRivers = new HashSet<Tile>();
			foreach (RiverKey river in world.WorldMap.Rivers)
			{
				// Rivers whose B equals A.Adjust(1, 0) go to the horizontal set and all others to
				// the vertical one; both sets hold tile B.
				if (river.B == river.A.Adjust(1, 0))
					horizontalRivers.Add(river.B);
				else
					verticalRivers.Add(river.B);
			}
		}

		[Pure]
		private static void GetRiverPosition(Tile tile, bool horizontal, ref Vector3 position)
		{
			if (horizontal)
			{
				position.X = (tile.Column - 1) * Size + 0;
				// Horizontal strips move up by RiverWidth / 2 = 8 and vertical ones left by 8, so
				// for column 3, row 2 they sit at (512, -248) and (504, -256).
				position.Y = (-1) * (tile.RowAsInt - 1) * Size - 0 + RiverWidth / 2;
				position.Z = 1;
			}
			else
			{
				position.X = (tile.Column - 1) * Size + 0 - RiverWidth / 2;
				position.Y = (-1) * (tile.RowAsInt - 1) * Size - 0;
				position.Z = 1;
			}
		}

		[Pure]
		private static Vector3 GetRiverPosition(Tile tile, bool horizontal)
		{
			var position = new Vector3();
			GetRiverPosition(tile, horizontal, ref position);
			return position;
		}

		/// <summary>
		/// Unlike the generic overload it never removes a model: when no river of a direction is
		/// left, the model keeps its entry and gets an empty position sequence.
		/// </summary>
		private static void SetUpBitmapsHelper(D3D d3d, string location, IEnumerable<Tile> values, Dictionary<string, InstancingModel> localModels, bool horizontal, int width, int height)
		{
			ParallelQuery<Vector3> v = values.AsParallel().Select(b => GetRiverPosition(b, horizontal));
			InstancingModel model;
			if (!localModels.TryGetValue(location, out model))
			{
				model = new InstancingModel(d3d, width, height);
				localModels.Add(location, model);
			}
			model.UpdateInstancePositions(d3d, v);
		}

		#region Resources
		/// <summary>
		/// Loads a file once and caches it; a failed load is rethrown with the path added, and
		/// nothing is cached for that path.
		/// </summary>
		public ShaderResourceView GetTexture(D3D d3d, string location)
		{
			ShaderResourceView texture;
			if (!textures.TryGetValue(location, out texture))
			{
				Device device = d3d.Device;
				try
				{
					texture = ShaderResourceView.FromFile(device, location);
				}
				catch (Exception e)
				{
					throw new Exception("Unabled to load file " + location, e);
				}
				textures.Add(location, texture);
			}
			return texture;
		}

		/// <summary>
		/// Maps the resource to its file path through the modelPaths cache, then shares the file
		/// texture cache.
		/// </summary>
		public ShaderResourceView GetTexture<T>(D3D d3d, T named) where T : NamedResource<T>
		{
			string path;
			if (!modelPaths.TryGetValue(named.Name, out path))
			{
				path = named.ResourcePath();
				modelPaths.Add(named.Name, path);
			}
			return GetTexture(d3d, path);
		}

		/// <summary>
		/// Every colour uses the same border image; the tint comes from the coloured shader, which
		/// RenderModels passes the colour's ToColor value.
		/// </summary>
		public ShaderResourceView GetTexture(D3D d3d, EmpireColour colour)
		{
			return GetTexture(d3d, @"Assets\Art\Tiles\Border.png");
		}
		#endregion

		#region Rendering
		private void RenderModels(D3D d3d, InstanceTextureShader textureShader, IReadOnlyDictionary<string, InstancingModel> dict)
		{
			foreach (var pair in dict)
			{
				// Each model's Render is called before the shader draws with that model's vertex
				// and instance counts.
				pair.Value.Render(d3d);
				ShaderResourceView texture = GetTexture(d3d, pair.Key);
				textureShader.Render(d3d, pair.Value.VertexCount, pair.Value.InstanceCount, texture);
			}
		}

		private void RenderModels<T>(D3D d3d, InstanceTextureShader textureShader, IReadOnlyDictionary<T, InstancingModel> dict) where T : NamedResource<T>
		{
			foreach (var pair in dict)
			{
				pair.Value.Render(d3d);
				ShaderResourceView texture = GetTexture(d3d, pair.Key);
				textureShader.Render(d3d, pair.Value.VertexCount, pair.Value.InstanceCount, texture);
			}
		}

		private void RenderModels(D3D d3d, ColouredInstanceTextureShader textureShader, IReadOnlyDictionary<EmpireColour, InstancingModel> dict)
		{
			foreach (var pair in dict)
			{
				pair.Value.Render(d3d);
				ShaderResourceView texture = GetTexture(d3d, pair.Key);
				textureShader.Render(d3d, pair.Value.VertexCount, pair.Value.InstanceCount, texture, pair.Key.ToColor());
			}
		}

		/// <summary>
		/// Both shaders get the camera matrices before any draw. Terrain layers are drawn first,
		/// then coasts, rivers and owner tints, with units, resources and improvements last.
		/// </summary>
		public void Render(D3D d3d, Camera camera, InstanceTextureShader textureShader, ColouredInstanceTextureShader colouredTextureShader)
		{
			textureShader.SetConstantBuffer(d3d, Camera.WorldMatrix, camera.ViewMatrix, camera.ProjectionMatrix);
			colouredTextureShader.SetConstantBuffer(d3d, Camera.WorldMatrix, camera.ViewMatrix, camera.ProjectionMatrix);

			RenderModels(d3d, textureShader, landscapesModels);
			RenderModels(d3d, textureShader, reliefsModels);
			RenderModels(d3d, textureShader, florasModels);
			RenderModels(d3d, textureShader, coastsModels);
			RenderModels(d3d, textureShader, riversModels);
			RenderModels(d3d, colouredTextureShader, tileColourModels);

			RenderModels(d3d, textureShader, unitsModels);
			RenderModels(d3d, textureShader, resourcesModels);
			RenderModels(d3d, textureShader, improvementsModels);
		}
		#endregion

		#region Mouse
		[Pure]
		public Tile GetTilePointedTo()
		{
			// Mouse positions over the bottom UI panel hit no tile.
			if (GameEngine.Mouse.Position.Y >= GameEngine.Form.Height - UIPanel.Height)
				return null;

			D3D d3d = GameEngine.Graphics.D3D;
			Camera camera = GameEngine.Graphics.Camera;

			Matrix matrix = Camera.WorldMatrix * camera.ViewMatrix * camera.ProjectionMatrix;

			// Unprojecting the cursor at depth 0 and again at depth 1 gives the near and far
			// points of the pick ray.
			Vector3 position = new Vector3(GameEngine.Mouse.Position, 0);
			Vector3 near;
			Vector3 far;
			Vector3.Unproject(ref position, 0, 0, d3d.Viewport.Width, d3d.Viewport.Height,
				d3d.Viewport.MinDepth, d3d.Viewport.MaxDepth, ref matrix, out near);

			position.Z = 1;
			Vector3.Unproject(ref position, 0, 0, d3d.Viewport.Width, d3d.Viewport.Height,
				d3d.Viewport.MinDepth, d3d.Viewport.MaxDepth, ref matrix, out far);

			Vector3 direction = far-near;
			direction.Normalize();

			var ray = new Ray(near, direction);

			// With a hover tile only its surroundings are tested; if the mouse leaves them within
			// one frame this returns null, and the next frame, with HoverTile null, searches the
			// whole map.
			IEnumerable<Tile> tiles = HoverTile == null ? world.WorldMap : HoverTile.SurroundingTiles1(true);
			foreach (Tile start in tiles)
			{
				var box = new BoundingBox();
				GetTilePosition(start, ref box.Minimum);
				// The box spans the tile square from its corner, Size to the right and Size down
				// in Y, and is flat at Z = 1 like the tiles.
				box.Maximum.X = box.Minimum.X + Size + GapBetweenTiles;
				box.Maximum.Y = box.Minimum.Y - Size - GapBetweenTiles;
				box.Maximum.Z = box.Minimum.Z;
				if (ray.Intersects(ref box))
					return start;
			}

			return null;
		}
		#endregion

		public void UpdateSettlementText(D3D d3d, Text text)
		{
			Vector3 pos = new Vector3();
			// New settlements get a sentence at the tile centre: for column 3, row 2 the corner
			// (512, -256) becomes (640, 384), with Y negated to a positive value.
			foreach (Settlement settlement in world.Settlements.Except(settlementNames.Keys))
			{
				// Each sentence is registered under "Settlement" plus the settlement's tile, which a
				// rename does not change, and removal uses that same key.
				Sentence sentence = text.CreateSentence(d3d, "Settlement" + settlement.Location.CompleteName, Sentence.ScreenPosition.Game, 32);

				settlementNames.Add(settlement, sentence);
				GetTilePosition(settlement.Location, ref pos);
				sentence.Location = new Vector2(pos.X + Size / 2, -pos.Y + Size / 2);
				sentence.Align = Sentence.TextAlign.Centre;
			}
			// Settlements no longer in the world lose their sentence; ToArray lets settlementNames
			// change during the loop.
			foreach (Settlement settlement in settlementNames.Keys.Except(world.Settlements).ToArray())
			{
				text.RemoveSentence("Settlement" + settlement.Location.CompleteName);
				settlementNames.Remove(settlement);
			}
			// Text and colour are reset for every tracked settlement, which is how renames and
			// owner changes reach the screen.
			foreach (KeyValuePair<Settlement, Sentence> pair in settlementNames)
			{
				pair.Value.Text = pair.Key.Name;
				pair.Value.Color = pair.Key.Owner.Colour.ToColor();
			}
		}

		#region IDisposable
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// The disposed flag makes repeated calls do nothing; from the finalizer disposing is
		/// false, so managed textures and models are left alone.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (!disposed)
			{
				disposed = true;
				if (disposing)
				{
					// Get rid of managed resources.

					textures.Values.DisposeAll();
					landscapesModels.Values.DisposeAll();
					reliefsModels.Values.DisposeAll();
					florasModels.Values.DisposeAll();
					coastsModels.Values.DisposeAll();
					riversModels.Values.DisposeAll();
					unitsModels.Values.DisposeAll();
					resourcesModels.Values.DisposeAll();
					improvementsModels.Values.DisposeAll();
					tileColourModels.Values.DisposeAll();
				}
			}
		}

		~WorldMapDrawer()
		{
			this.Dispose(false);
		}
		#endregion
	}
}
