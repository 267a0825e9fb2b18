/*
 * Builds a world map from a noise height field. PreGeneration stores one noise value per tile, and
 * the later steps read it back: tiles above SeaPercentage become flat plains, the rest ocean, and
 * higher land is raised to hills or mountains. PreGeneration must run before GenerateHeights and
 * GenerateRelief, because both index heightMap.
 */
using Empires.Core.Map.Attributes;
using Empires.Core.Map.Util;
using System;
using System.ComponentModel.DataAnnotations;

namespace Empires.Core.Map
{
    public sealed class PerlinNoise : Generator
    {
        /// <summary>
        /// The percentage of the map to be water.
        /// </summary>
        [Range(0f, 1f), MapGenerationParameter]
        public double SeaPercentage { get; set; }

        private double[,] heightMap;
        private readonly Random rnd = new Random();

        protected override void PreGeneration()
        {
            // generate the noise
            float seed = (float)rnd.NextDouble();
            heightMap = new double[Height, Width];
            foreach (var tile in WorldMap)
            {
                // Tile rows and columns are one-based, so one is subtracted to get array indices;
                // row 1, column 1 lands at [0, 0].
                var row = tile.RowAsInt - 1;
                var column = tile.Column - 1;
                heightMap[row, column] = PerlinSimplexNoise.Generate(row, column, seed);
            }
        }

        protected override void GenerateHeights()
        {
            var ocean = NamedResource<Landscape>.Obtain("Ocean");
            var plain = NamedResource<Landscape>.Obtain("Plain");
            var flat = NamedResource<Relief>.Obtain("Flat");

            foreach (var tile in WorldMap)
            {
                int row = tile.RowAsInt;
                int column = tile.Column;

                double height = heightMap[row - 1, column - 1];
                // Land needs a value strictly above SeaPercentage; with SeaPercentage 0.6, a value
                // of exactly 0.6 stays ocean.
                if (height > SeaPercentage)
                {
                    tile.landscape = plain;
                    tile.relief = flat;
                }
                else
                    tile.landscape = ocean;
            }
        }

        protected override void GenerateLandscape()
        {
            
        }

        protected override void GenerateRelief()
        {
            var hill = NamedResource<Relief>.Obtain("Hill");
            var mountain = NamedResource<Relief>.Obtain("Mountain");
            foreach (var tile in WorldMap)
            {
                int row = tile.RowAsInt;
                int column = tile.Column;

                double height = heightMap[row - 1, column - 1];
                // Thresholds sit above the sea level: with SeaPercentage 0.5, heights above 0.7
                // become mountains and above 0.6 hills. Other tiles keep any relief set earlier,
                // and ocean tiles never qualify.
                if (height > SeaPercentage + 0.2)
                {
                    tile.relief = mountain;
                }
                else if (height > SeaPercentage + 0.1)
                {
                    tile.relief = hill;
                }
            }
        }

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
