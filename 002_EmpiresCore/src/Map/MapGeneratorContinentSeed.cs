/*
 * Grows land outward from random seed tiles by a breadth-first spread. Each unreached neighbour of
 * a land tile has one chance in four of becoming land. PreGeneration builds the height grid;
 * GenerateHeights turns cells above 0.5 into flat plain and the rest into ocean. GenerateRelief
 * then raises the highest land to hills and mountains. Cells the spread never reaches stay at zero
 * and become ocean.
 */
using System;
using System.Diagnostics.Contracts;
using System.Linq;
using Empires.Core.Map.Attributes;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;

namespace Empires.Core.Map
{
    public sealed class MapGeneratorContinentSeed : Generator
    {
        /// <summary>
        /// Created without a seed, so separate runs give different maps.
        /// </summary>
        private readonly Random rnd = new Random();

        /// <summary>
        /// Indexed by zero-based row then column.
        /// </summary>
        private float[,] heightMap;

        #region Generation Parameters

        [Range(0, int.MaxValue)]
        [MapGenerationParameter]
        public int NumberOfContinentSeeds { get; set; }

        #endregion

        protected override void PreGeneration()
        {
            this.heightMap = new float[this.WorldMap.Height, this.WorldMap.Width];
            var visited = new HashSet<Tile>();
            var toVisit = new Queue<Tile>();
            //Generate seed tiles
            for (var i = 0; i < this.NumberOfContinentSeeds; i++)
            {
                // These are zero-based positions. The tile lookup adds one to each because tiles
                // are numbered from one.
                var col = this.rnd.Next(0, this.WorldMap.Width);
                var row = this.rnd.Next(0, this.WorldMap.Height);
                // NextDouble is below 1, so land heights range from 0.5 up to, but not including,
                // 1.0.
                this.heightMap[row, col] = 0.5f + (float)this.rnd.NextDouble() * 0.5f;
                // Two seeds may land on the same tile. The visited set absorbs the repeat.
                toVisit.Enqueue(this.WorldMap.Get(row + 1, col + 1));
            }
            //Visit all surrounding tiles and add some of them to the todo list.
            while (toVisit.Any())
            {
                var visiting = toVisit.Dequeue();
                visited.Add(visiting);
                // Neighbours already visited or queued are skipped. Neighbours that fail the roll
                // are not marked visited, so a later land neighbour may roll for them again.
                foreach (var tile in visiting.SurroundingTiles1(false).Except(visited).Except(toVisit))
                {
                    var row = tile.RowAsInt;
                    var col = tile.Column;
                    // Values above 0.75 come up about one time in four.
                    if (this.rnd.NextDouble() > 0.75)
                    {
                        this.heightMap[row - 1, col - 1] = 0.5f + (float)this.rnd.NextDouble() * 0.5f;
                        toVisit.Enqueue(tile);
                    }
                }
            }
        }

        protected override void GenerateHeights()
        {
            var ocean = NamedResource<Landscape>.Obtain("Ocean");
            var plain = NamedResource<Landscape>.Obtain("Plain");
            var flat = NamedResource<Relief>.Obtain("Flat");
            foreach (var tile in this.WorldMap)
            {
                var row = tile.RowAsInt;
                var col = tile.Column;
                var h = this.heightMap[row - 1, col - 1];
                // Cells never raised keep 0 and become ocean.
                if (h > 0.5)
                {
                    tile.landscape = plain;
                    tile.relief = flat;
                }
                else
                {
                    tile.landscape = ocean;
                }
            }
        }

        /// <summary>
        /// Land stays plain; no climate landscapes are assigned.
        /// </summary>
        protected override void GenerateLandscape()
        {

        }

        protected override void GenerateRelief()
        {
            var hills = NamedResource<Relief>.Obtain("Hill");
            var mountains = NamedResource<Relief>.Obtain("Mountain");
            foreach (var tile in this.WorldMap)
            {
                var row = tile.RowAsInt;
                var col = tile.Column;
                var value = this.heightMap[row - 1, col - 1];
                // For example, 0.65 becomes hills and 0.8 becomes mountains. Land from 0.5 to 0.6
                // keeps flat relief.
                if (value > 0.7)
                {
                    tile.relief = mountains;
                }
                else if (value > 0.6)
                {
                    tile.relief = hills;
                }
            }
        }

        /// <summary>
        /// Rivers, flora and resources are not generated.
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
