/*
 * Base for map generators. It is configured through Width, Height, Type and the parameters a
 * subclass adds. Generate builds an empty map of the chosen topology and runs the stage methods on
 * it in a fixed order. Subclasses read and write tiles through WorldMap, which holds nothing until
 * Generate creates it. Static helpers use reflection to list concrete generator types and their
 * settable parameters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Reflection;
using Empires.Core.Map.Attributes;

namespace Empires.Core.Map
{
    public abstract class Generator
    {
        private int height;

        private int width;

        /// <summary>
        /// Replaced by a new map on every Generate call.
        /// </summary>
        private WorldMap wmap;

        protected abstract void GenerateHeights();

        protected abstract void GenerateRelief();

        protected abstract void GenerateRivers();

        protected abstract void GenerateLandscape();

        protected abstract void GenerateFlora();

        protected abstract void GenerateResources();

        [MapGenerationParameter]
        public int Width
        {
            get { return width; }
            // Rejects negative values but accepts zero; Height does the same.
            set { Contract.Requires<ArgumentOutOfRangeException>(value >= 0); width = value; }
        }

        [MapGenerationParameter]
        public int Height
        {
            get { return height; }
            set { Contract.Requires<ArgumentOutOfRangeException>(value >= 0); height = value; }
        }

        [MapGenerationParameter]
        public MapType Type
        {
            get;
            set;
        }

        public World World { get; set; }

        public WorldMap WorldMap { get { return wmap; } }

        public WorldMap Generate()
        {
            switch (Type)
            {
                case MapType.Cylindrical:
                    wmap = new CylindricalWorldMap(World, Width, Height);
                    break;
                case MapType.Toroidal:
                    wmap = new ToroidalWorldMap(World, Width, Height);
                    break;
                case MapType.Flat:
                // Any Type value not listed above falls back to a flat map.
                default:
                    wmap = new FlatWorldMap(World, Width, Height);
                    break;
            }

            // PreGeneration runs after the map exists, because subclasses size their grids from
            // WorldMap.
            this.PreGeneration();
            this.GenerateHeights();
            this.GenerateLandscape();
            // Runs after the height and landscape stages and before relief, rivers, flora and
            // resources.
            wmap.UpdateCoasts();
            this.GenerateRelief();
            this.GenerateRivers();
            this.GenerateFlora();
            this.GenerateResources();
            this.PostGeneration();

            return wmap;
        }

        protected virtual void PreGeneration()
        {

        }

        protected virtual void PostGeneration()
        {

        }

        /// <summary>
        /// Searches only the assembly that defines Generator. DiamondSquare, Donut and
        /// MapGeneratorContinentSeed all qualify.
        /// </summary>
        [Pure]
        public static IEnumerable<Type> GetEnumerableOfType()
        {
            return Assembly.GetAssembly(typeof(Generator))
                   .GetTypes()
                   .Where(myType => myType.IsClass && !myType.IsAbstract && myType.IsSubclassOf(typeof(Generator)));
        }

        /// <summary>
        /// A property counts when it has a public setter and carries MapGenerationParameter,
        /// including inherited ones. For Donut this gives Width, Height, Type and its three own
        /// parameters. World has no attribute and Centre has a private setter, so both drop out.
        /// </summary>
        [Pure]
        public static IEnumerable<PropertyInfo> GetProperties(Type type)
        {
            Contract.Requires<ArgumentNullException>(type != null);

            var validPropertyTypes =
                type.GetProperties()
                    .Where(property =>
                        //.NET default attributes
                        property.CanWrite && property.GetSetMethod(true).IsPublic &&
                        //Our custom attributes
                        property.GetCustomAttributes(typeof (MapGenerationParameter), true).Any());


            return validPropertyTypes;
        }
    }
}
