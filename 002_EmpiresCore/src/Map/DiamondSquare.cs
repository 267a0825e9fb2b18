/*
 * Builds a map from two fractal noise grids. One grid gives height; the other perturbs a latitude
 * gradient. PreGeneration fills both grids. GenerateHeights then splits tiles into land, ocean and
 * deep ocean by height. GenerateLandscape gives land a climate landscape by perturbed latitude,
 * and GenerateRelief raises high land to hills and mountains. Both grids are fields shared by
 * these stages, so PreGeneration must run first, which Generator.Generate does.
 */
using System.Diagnostics.Contracts;
using Empires.Core.Map.Attributes;
using Empires.Core.Map.Util;
using System.ComponentModel.DataAnnotations;
using Empires.Utils.Numeric;

namespace Empires.Core.Map
{
    public sealed class DiamondSquare : Generator
    {
        /// <summary>
        /// Height per cell, indexed by zero-based column then row. The height and relief stages
        /// read it.
        /// </summary>
        private float[,] heightMap;

        /// <summary>
        /// Latitude per cell after noise is added, clamped to 0 through 1. Only the landscape stage
        /// reads it.
        /// </summary>
        private float[,] latitudeMap;

        #region Generation Parameters

        /// <summary>
        /// Passed to each diamond-square run that builds the height and noise grids.
        /// </summary>
        [MapGenerationParameter]
        public double Roughness { get; set; }
        
        #endregion

        protected override void PreGeneration()
        {
            this.heightMap = new Util.DiamondSquare().Generate(this.WorldMap.Width, this.WorldMap.Height, Roughness);
            this.latitudeMap = new LatitudeMap(this.WorldMap.Height, this.WorldMap.Width, 0.0f, 1.0f).Generate();
            // A second, independent noise grid, used only to shift latitudes.
            var noise = new Util.DiamondSquare().Generate(this.WorldMap.Width, this.WorldMap.Height, Roughness);
            for (var i = 0; i < this.latitudeMap.GetLength(0); i++)
            {
                for (var j = 0; j < this.latitudeMap.GetLength(1); j++)
                {
                    // Centring the noise on zero lets it push a latitude either way. For example,
                    // latitude 0.9 with noise 0.8 gives 0.9 + 0.3 = 1.2, which is clamped to 1.0.
                    var diff = noise[i, j]-0.5f;
                    this.latitudeMap[i, j] = (this.latitudeMap[i, j]+diff).Clamp(0.0f, 1.0f);
                }
            }
        }

        protected override void GenerateHeights()
        {
            var ocean = NamedResource<Landscape>.Obtain("Ocean");
            var deepOcean = NamedResource<Landscape>.Obtain("Deep Ocean");
            var plain = NamedResource<Landscape>.Obtain("Plain");
            var flat = NamedResource<Relief>.Obtain("Flat");
            foreach (var tile in this.WorldMap)
            {
                var col = tile.Column;
                var row = tile.RowAsInt;
                // Tile column and row are one-based here, so one is subtracted from each to index
                // the grid.
                var h = this.heightMap[col - 1, row - 1];
                // For example, 0.5 gives flat plain, 0.2 gives ocean and 0.05 gives deep ocean.
                if (h > 0.3)
                {
                    tile.landscape = plain;
                    tile.relief = flat;
                }
                else if (h > 0.1)
                {
                    tile.landscape = ocean;
                }
                else
                {
                    tile.landscape = deepOcean;
                }
            }
        }

        protected override void GenerateLandscape()
        {
            var tundra = NamedResource<Landscape>.Obtain("Tundra");
            var plain = NamedResource<Landscape>.Obtain("Plain");
            var grassland = NamedResource<Landscape>.Obtain("Grassland");
            var desert = NamedResource<Landscape>.Obtain("Desert");
            foreach (var tile in this.WorldMap)
            {
                var col = tile.Column;
                var row = tile.RowAsInt;
                // At this point only land tiles are plain, so oceans are skipped.
                if (tile.landscape != plain) continue;
                var h = this.latitudeMap[col - 1, row - 1];
                // Bands from high to low: desert above 0.8, plain above 0.6, grassland above 0.4,
                // plain again above 0.2, and tundra at 0.2 or below.
                if (h > 0.8)
                {
                    tile.landscape = desert;
                }
                else if (h > 0.6)
                {
                    tile.landscape = plain;
                }
                else if (h > 0.4)
                {
                    tile.landscape = grassland;
                }
                else if (h > 0.2)
                {
                    tile.landscape = plain;
                }
                else
                {
                    tile.landscape = tundra;
                }
            }
        }

        protected override void GenerateRelief()
        {
            var hills = NamedResource<Relief>.Obtain("Hill");
            var mountains = NamedResource<Relief>.Obtain("Mountain");
            foreach (var tile in this.WorldMap)
            {
                var col = tile.Column;
                var row = tile.RowAsInt;
                var value = this.heightMap[col - 1, row - 1];
                // Any cell above 0.5 is also above the 0.3 land threshold, so hills and mountains
                // fall only on land. Lower cells keep the relief set by the height stage.
                if (value > 0.65)
                {
                    tile.relief = mountains;
                }
                else if (value > 0.5)
                {
                    tile.relief = hills;
                }
            }
        }

        /// <summary>
        /// Rivers, flora and resources are left as the map was created.
        /// </summary>
        protected override void GenerateRivers()
        {

        }

        protected override void GenerateFlora()
        {

        }

        protected override void GenerateResources()
        {

        }
    }
}
