/*
 * Loads every art file under Assets\Art into static lookup tables, then layers those bitmaps into
 * tile, unit, mission and specialist images. Set Assets first, then call LoadImages once, before
 * any GetImageSource call. Several lookups use the dictionary indexer, which throws
 * KeyNotFoundException when a file is missing. The tile overloads stack images in this order:
 * landscape, relief, flora, coast, resource, river, improvements, first unit, then overlays. A
 * missing layer image makes the whole result the "Error" image, and tiles hidden by fog of war get
 * "Empty".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics.Contracts;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Linq;
using Empires.Core;

namespace Empires.Utils.WPF
{
	public static class ImageResourceManager
	{
		/// <summary>
		/// Root folder for the art files; LoadImages reads from Assets\Art\&lt;subfolder&gt;. A
		/// null value fails the contract.
		/// </summary>
		public static string Assets
		{
			get
			{
				return assets;
			}
			set
			{
				Contract.Requires<ArgumentNullException>(value != null);
				assets = value;
			}
		}
		
		/// <summary>
		/// Runs eleven loads at once, one per dictionary, so no Dictionary is written by two tasks.
		/// A missing folder, or a second call that re-adds existing keys, throws, and
		/// Parallel.Invoke wraps that in an AggregateException.
		/// </summary>
		public static void LoadImages()
		{
			Parallel.Invoke(
				() => LoadImagesFor(miscImages, "Tiles"),
				() => LoadImagesFor(coastImages, @"Tiles\Coast"),
				() => LoadImagesFor(riverImages, @"Tiles\River"),
				() => LoadImagesFor(floraImages, @"Tiles\Flora"),
				() => LoadImagesFor(landscapeImages, @"Tiles\Landscape"),
				() => LoadImagesFor(reliefImages, @"Tiles\Relief"),
				() => LoadImagesFor(resourceImages, @"Resources"),
				() => LoadImagesFor(improvementImages, @"Improvements"),
				() => LoadImagesFor(unitImages, @"Units"),
				() => LoadImagesFor(missionImages, @"Missions"),
				() => LoadImagesFor(specialistImages, @"Specialists")
			);
		}

		/// <summary>
		/// Keyed by the side strings that Coast.BordersWaterOn yields, so file names must match
		/// those strings.
		/// </summary>
		private static readonly
			Dictionary<string, BitmapImage>
		coastImages = new Dictionary<string, BitmapImage>();
		
		/// <summary>
		/// Read through the indexer with the keys "Top", "Left", "Right" and "Bottom", so all four
		/// files must exist.
		/// </summary>
		private static readonly
			Dictionary<string, BitmapImage>
		riverImages = new Dictionary<string, BitmapImage>();
		
		private static readonly
			Dictionary<Flora, BitmapImage>
		floraImages = new Dictionary<Flora, BitmapImage>();
		
		private static readonly
			Dictionary<Landscape, BitmapImage>
		landscapeImages = new Dictionary<Landscape, BitmapImage>();
		
		private static readonly
			Dictionary<Relief, BitmapImage>
		reliefImages = new Dictionary<Relief, BitmapImage>();
		
		private static readonly
			Dictionary<Resource, BitmapImage>
		resourceImages = new Dictionary<Resource, BitmapImage>();
		
		/// <summary>
		/// Loaded only from the top level of Tiles, because GetFiles does not recurse. Lookups need
		/// "Error", "Empty", "FOW", "CanNotWork", "Working" and "FocusOn".
		/// </summary>
		private static readonly
			Dictionary<string, BitmapImage>
		miscImages = new Dictionary<string, BitmapImage>();
		
		private static readonly
			Dictionary<Improvement, BitmapImage>
		improvementImages = new Dictionary<Improvement, BitmapImage>();
		
		private static readonly
			Dictionary<UnitType, BitmapImage>
		unitImages = new Dictionary<UnitType, BitmapImage>();
		
		private static readonly
			Dictionary<UnitMission, BitmapImage>
		missionImages = new Dictionary<UnitMission, BitmapImage>();
		
		private static readonly
			Dictionary<Specialist, BitmapImage>
		specialistImages = new Dictionary<Specialist, BitmapImage>();
		
		private static string assets = "";
		
		/// <summary>
		/// Each file becomes one entry whose key is NamedResource&lt;T&gt;.Obtain applied to the
		/// name without its extension, so "Forest.png" is stored under Obtain("Forest").
		/// </summary>
		private static void
		LoadImagesFor<T>(Dictionary<T, BitmapImage> dict, string directory)
			where T : NamedResource<T>
		{
			DirectoryInfo di = new DirectoryInfo(Path.Combine(Assets, "Art", directory));
			
			foreach(FileInfo f in di.GetFiles())
			{
				BitmapImage image = new BitmapImage(
					new Uri(f.FullName, UriKind.Absolute)
				);
				
				image.CacheOption = BitmapCacheOption.Default;
				
				if(image.CanFreeze)
				{
					// Freezing matters here because the bitmaps are created on Parallel.Invoke
					// worker threads but used later by the UI thread.
					image.Freeze();  // Make this object thread-safe
				}
				
				// Two files with the same base name, such as A.png and A.jpg, make Add throw
				// ArgumentException.
				dict.Add(
					NamedResource<T>.Obtain(Path.GetFileNameWithoutExtension(f.Name)),
					image
				);
			}
		}
		
		/// <summary>
		/// Same as the generic overload, but the key is the raw file name without its extension.
		/// </summary>
		private static void
		LoadImagesFor(Dictionary<string, BitmapImage> dict, string directory)
		{
			DirectoryInfo di = new DirectoryInfo(Path.Combine(Assets, "Art", directory));
			
			foreach(FileInfo f in di.GetFiles())
			{
				BitmapImage image = new BitmapImage(
					new Uri(f.FullName, UriKind.Absolute)
				);
				
				image.CacheOption = BitmapCacheOption.Default;
				
				if(image.CanFreeze)
				{
					image.Freeze();  // Make this object thread-safe
				}
				
				dict.Add(Path.GetFileNameWithoutExtension(f.Name), image);
			}
		}
		
		/// <summary>
		/// With enableFOW false, the tile is drawn as if fully visible: no fog overlay, but also no
		/// improvements or units.
		/// </summary>
		[Pure]
		public static ImageSource GetImageSource(Tile tile, bool enableFOW = true)
		{
			Contract.Requires<ArgumentNullException>(tile != null);
			
			// A tile is drawn when fog is off, when there is no current empire, or when the empire
			// sees it or has discovered it. Any other tile gets the "Empty" image.
			if(!enableFOW || Game.CurrentEmpire == null || Game.CurrentEmpire.CanSee(tile) || Game.CurrentEmpire.HasDiscovered(tile))
			{
				// http://www.dotnetforums.org/wpf-windows-presentation-foundation/1295-how-merge-images.html
				
				List<BitmapImage> images = new List<BitmapImage>();
				
				// Once set, every later layer is skipped and the "Error" image replaces the whole
				// stack.
				bool showError = false;
				
				if(!showError && tile.Landscape != null)
				{
					BitmapImage
						landscape
					;
					
					if(landscapeImages.TryGetValue(tile.Landscape, out landscape))
					{
						images.Add(landscape);
					}
					else
					{
						showError = true;
					}
				}
				
				if(!showError && tile.Relief != null)
				{
					BitmapImage
						relief
					;
					
					if(reliefImages.TryGetValue(tile.Relief, out relief))
					{
						images.Add(relief);
					}
					else
					{
						showError = true;
					}
				}
				
				if(!showError && tile.Flora != null)
				{
					BitmapImage
						flora
					;
					
					if(floraImages.TryGetValue(tile.Flora, out flora))
					{
						images.Add(flora);
					}
					else
					{
						showError = true;
					}
				}
				
				if(!showError && tile.Coast != null)
				{
					// Adds one overlay per side that borders water; a missing side image sets the
					// error flag but the loop keeps going.
					foreach(string side in tile.Coast.BordersWaterOn)
					{
						BitmapImage
							coast
						;
						
						if(coastImages.TryGetValue(side, out coast))
						{
							images.Add(coast);
						}
						else
						{
							showError = true;
						}
					}
				}
				
				if(!showError && tile.Resource != null)
				{
					BitmapImage
						resource
					;
					
					if(resourceImages.TryGetValue(tile.Resource, out resource))
					{
						images.Add(resource);
					}
					else
					{
						showError = true;
					}
				}
				
				if(!showError && tile.IsOnRiver())
				{
					// Neighbours come from Adjust; a null result means there is no tile on that
					// side.
					Tile
						top = tile.Adjust(-1, 0),
						left = tile.Adjust(0, -1),
						right = tile.Adjust(0, 1),
						bottom = tile.Adjust(1, 0)
					;
					
					// Draws a river segment only towards neighbours that WorldMap says share a
					// river with this tile.
					if(top != null && tile.WorldMap.HasRiver(tile, top))
						images.Add(riverImages["Top"]);

					if(left != null && tile.WorldMap.HasRiver(tile, left))
						images.Add(riverImages["Left"]);
					
					if(right != null && tile.WorldMap.HasRiver(tile, right))
						images.Add(riverImages["Right"]);
					
					if(bottom != null && tile.WorldMap.HasRiver(tile, bottom))
						images.Add(riverImages["Bottom"]);
				}
				
				// Improvements and units are drawn only on tiles visible now. A tile that was
				// discovered but is not visible gets the fog overlay on top of its terrain.
				if(enableFOW && Game.CurrentEmpire != null)
				{
				if(Game.CurrentEmpire.CanSee(tile))
				{
					if(!showError)
					{
						foreach(Improvement i in tile.Improvements)
						{
							BitmapImage improvement;
							
							if(improvementImages.TryGetValue(i, out improvement))
							{
								images.Add(improvement);
							}
							else
							{
								showError = true;
							}
						}
					}
					
					if(!showError)
					{
						// Only the first unit on the tile is drawn.
						Unit unit = tile.UnitsOn.FirstOrDefault();
					
						if(unit != null)
						{
							BitmapImage
								unitImage
							;
							
							if(unitImages.TryGetValue(unit.Type, out unitImage))
							{
								images.Add(unitImage);
							}
							else
							{
								showError = true;
							}
						}
					}
				}
				else if(Game.CurrentEmpire.HasDiscovered(tile))
				{
					images.Add(miscImages["FOW"]);
				}
				}
				
				// Layers added later are drawn on top, because a DrawingGroup renders its children
				// in order.
				return showError
					? miscImages["Error"]
					: CombineBitmapImages(images)
				;
			}
			else
			{
				return miscImages["Empty"];
			}
		}
		
		/// <summary>
		/// The indexer throws KeyNotFoundException if no image was loaded for this type.
		/// </summary>
		[Pure]
		public static ImageSource GetImageSource(UnitType unitType)
		{
			Contract.Requires<ArgumentNullException>(unitType != null);
			return unitImages[unitType];
		}
		
		[Pure]
		public static ImageSource GetImageSource(UnitMission unitMission)
		{
			Contract.Requires<ArgumentNullException>(unitMission != null);
			return missionImages[unitMission];
		}
		
		[Pure]
		public static ImageSource GetImageSource(Specialist specialist)
		{
			Contract.Requires<ArgumentNullException>(specialist != null);
			return specialistImages[specialist];
		}
		
		/// <summary>
		/// Game.CurrentEmpire is dereferenced without a null check, so a current empire must exist.
		/// Unlike the other tile overload, no river overlays are drawn; work-state overlays are
		/// added instead.
		/// </summary>
		[Pure]
		public static ImageSource GetImageSource(Settlement settlement, Tile tile)
		{
			Contract.Requires<ArgumentNullException>(settlement != null);
			Contract.Requires<ArgumentNullException>(tile != null);
			
			if(Game.CurrentEmpire.CanSee(tile) || Game.CurrentEmpire.HasDiscovered(tile))
			{
				// http://www.dotnetforums.org/wpf-windows-presentation-foundation/1295-how-merge-images.html
				
				List<BitmapImage> images = new List<BitmapImage>();
				
				bool showError = false;
				
				if(!showError && tile.Landscape != null)
				{
					BitmapImage
						landscape
					;
					
					if(landscapeImages.TryGetValue(tile.Landscape, out landscape))
					{
						images.Add(landscape);
					}
					else
					{
						showError = true;
					}
				}
				
				if(!showError && tile.Relief != null)
				{
					BitmapImage
						relief
					;
					
					if(reliefImages.TryGetValue(tile.Relief, out relief))
					{
						images.Add(relief);
					}
					else
					{
						showError = true;
					}
				}
				
				if(!showError && tile.Flora != null)
				{
					BitmapImage
						flora
					;
					
					if(floraImages.TryGetValue(tile.Flora, out flora))
					{
						images.Add(flora);
					}
					else
					{
						showError = true;
					}
				}
				
				if(!showError && tile.Coast != null)
				{
					foreach(string side in tile.Coast.BordersWaterOn)
					{
						BitmapImage
							coast
						;
						
						if(coastImages.TryGetValue(side, out coast))
						{
							images.Add(coast);
						}
						else
						{
							showError = true;
						}
					}
				}
				
				if(!showError && tile.Resource != null)
				{
					BitmapImage
						resource
					;
					
					if(resourceImages.TryGetValue(tile.Resource, out resource))
					{
						images.Add(resource);
					}
					else
					{
						showError = true;
					}
				}
				
				if(Game.CurrentEmpire.CanSee(tile))
				{
					if(!showError)
					{
						foreach(Improvement i in tile.Improvements)
						{
							BitmapImage improvement;
							
							if(improvementImages.TryGetValue(i, out improvement))
							{
								images.Add(improvement);
							}
							else
							{
								showError = true;
							}
						}
					}
					
					if(!showError)
					{
						Unit unit = tile.UnitsOn.FirstOrDefault();
					
						if(unit != null)
						{
							BitmapImage
								unitImage
							;
							
							if(unitImages.TryGetValue(unit.Type, out unitImage))
							{
								images.Add(unitImage);
							}
							else
							{
								showError = true;
							}
						}
					}
					
					// Marks tiles the settlement cannot work, excluding its own location tile.
					if(!showError && tile != settlement.Location && !settlement.CanWork(tile))
					{
						images.Add(miscImages["CanNotWork"]);
					}
					
					// The settlement's own tile always counts as worked, alongside its Working
					// tiles.
					if(!showError && (settlement.Working.Contains(tile) || tile == settlement.Location))
					{
						images.Add(miscImages["Working"]);
					}
					
					// Can stack with the "Working" overlay when a tile is both worked and in
					// WorkingOverride.
					if(!showError && settlement.WorkingOverride.Contains(tile))
					{
						images.Add(miscImages["FocusOn"]);
					}
				}
				else if(Game.CurrentEmpire.HasDiscovered(tile))
				{
					images.Add(miscImages["FOW"]);
				}
				
				return showError
					? miscImages["Error"]
					: CombineBitmapImages(images)
				;
			}
			else
			{
				return miscImages["Empty"];
			}
		}
		
		/// <summary>
		/// Draws each non-null bitmap at the origin with its own Width and Height, so the layers
		/// are aligned top-left and the result is as large as the largest layer. For example, a
		/// 32x32 resource over a 64x64 landscape covers only the top-left quarter. An empty input
		/// gives an empty drawing.
		/// </summary>
		[Pure]
		private static DrawingImage CombineBitmapImages
		(
			IEnumerable<BitmapImage> images
		)
		{
			DrawingGroup drawings = new DrawingGroup();
			// Rect is a struct and is passed by value, so changing it for the next bitmap does not
			// move drawings already created.
			System.Windows.Rect imageRect = new System.Windows.Rect(0, 0, 0, 0);
			
			foreach(BitmapImage bitmap in images)
			{
				if(bitmap != null)
				{
					imageRect.Width = bitmap.Width;
					imageRect.Height = bitmap.Height;
					
					ImageDrawing imageDrawing = new ImageDrawing(bitmap, imageRect);
					if(imageDrawing.CanFreeze)
					{
						imageDrawing.Freeze();  // Make this object thread-safe	
					}
					
					drawings.Children.Add(imageDrawing);
				}
			}
			
			// Freezing has to wait until all children are added, because a frozen group cannot be
			// changed.
			if(drawings.CanFreeze)
			{
				drawings.Freeze();  // Make this object thread-safe
			}
			
			DrawingImage drawingImage = new DrawingImage(drawings);
			
			if(drawingImage.CanFreeze)
			{
				drawingImage.Freeze();  // Make this object thread-safe
			}
			
			return drawingImage;
		}
	}
}
