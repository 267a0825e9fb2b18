/*
 * Builds a ring-shaped continent. Tiles inside an outer circle become flat plain, tiles outside
 * become ocean, and an inner circle can be filled with ocean or mountains. PreGeneration sizes
 * both circles around the map centre. GenerateHeights, the only stage that changes tiles, tests
 * each tile's position against them.
 */
using Empires.Utils;
using Empires.Utils.Geometry;
using Empires.Core.Map.Attributes;
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace Empires.Core.Map
{
    public class Donut : Generator
    {
        #region Generation Parameters

        [MapGenerationParameter]
        public CentreFillKind CentreFill { get; set; }

        /// <summary>
        /// The inner circle's radius, as a fraction of half the shorter map side.
        /// TotalRadiusPercentage does the same for the outer circle.
        /// </summary>
        [Range(0.00, 1.00)]
        [MapGenerationParameter]
        public double CentreRadiusPercentage { get; set; }

        [Range(0.00, 1.00)]
        [MapGenerationParameter]
        public double TotalRadiusPercentage { get; set; } 
        #endregion

        /// <summary>
        /// Set by PreGeneration and read by GenerateHeights.
        /// </summary>
        public CircleF Centre { get; private set; }

        public CircleF Total { get; private set; }

        protected override void PreGeneration()
        {
            var mapCentre = new PointF(this.Width/2.0, this.Height/2.0);
            var min = Math.Min(this.Width, this.Height);
            // For a 40 by 20 map, min is 20, so a percentage of 0.3 gives radius 3 and 0.8 gives
            // radius 8.
            var centralRadius = (min/2.0)*CentreRadiusPercentage;
            var totalTotality = (min/2.0)*TotalRadiusPercentage;
            this.Centre = new CircleF(mapCentre, centralRadius);
            this.Total = new CircleF(mapCentre, totalTotality);
        }

        protected override void GenerateHeights()
        {
            var ocean = NamedResource<Landscape>.Obtain("Ocean");
            var plain = NamedResource<Landscape>.Obtain("Plain");
            var flat = NamedResource<Relief>.Obtain("Flat");
            var mountain = NamedResource<Relief>.Obtain("Mountain");
            foreach (var tile in this.WorldMap)
            {
                var col = tile.Column;
                var row = tile.RowAsInt;
                // Column is x and row is y, matching the Width and Height axes used for the centre
                // point.
                var point = new PointF(col, row);

                //Central circle
                if (this.Centre.Contains(point) && this.CentreFill != CentreFillKind.Normal)
                {
                    // Only Ocean and Mountain fills reach this branch.
                    if (this.CentreFill==CentreFillKind.Ocean)
                    {
                        tile.landscape = ocean;
                    }
                    else if (this.CentreFill==CentreFillKind.Mountain)
                    {
                        // Mountain fill keeps plain landscape under mountain relief.
                        tile.landscape = plain;
                        tile.relief = mountain;
                    }
                }
                else if (this.Total.Contains(point))
                {
                    // A tile reaches here when it is outside the inner circle, or inside it with
                    // Normal fill. With Normal fill the centre is therefore flat plain too.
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
        /// The later stages change nothing, so heights alone shape this map.
        /// </summary>
        protected override void GenerateLandscape()
        {

        }

        protected override void GenerateRelief()
        {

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

        protected override void PostGeneration()
        {

        }

        /// <summary>
        /// Chooses what fills the inner circle. Normal leaves it as part of the flat plain.
        /// </summary>
        public enum CentreFillKind
        {
            Normal,
            Ocean,
            Mountain
        }
    }
}
