namespace Empires.Core
{
    using System.Diagnostics.Contracts;
    using System.IO;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Represents an empire colour, read from a file. RGBA, range from 0 to 1.
    /// </summary>
    public sealed class EmpireColour : NamedResource<EmpireColour>
    {
        private readonly string name;
        private readonly float red, green, blue, alpha;

        /// <summary>
        /// Obtains a <see cref="EmpireColour"/> with the given name.
        /// </summary>
        /// <remarks>
        /// This method is impure, because <see cref="NamedResource{T}.Obtain"/> is impure.
        /// </remarks>
        /// <param name="name">The name to find.</param>
        /// <returns>The resolved <see cref="EmpireColour"/>.</returns>
        [Pure]
        public static implicit operator EmpireColour(string name)
        {
            return Obtain(name);
        }

        /// <summary>
        /// Gets the <see cref="EmpireColour"/>'s name.
        /// </summary>
        [Pure]
        public override string Name
        {
            get { return this.name; }
        }

        /// <summary>
        /// Gets the amount of red, in the range from 0 to 1.
        /// </summary>
        [Pure]
        public float Red
        {
            get { return this.red; }
        }

        /// <summary>
        /// Gets the amount of green, in the range from 0 to 1.
        /// </summary>
        [Pure]
        public float Green
        {
            get { return this.green; }
        }

        /// <summary>
        /// Gets the amount of blue, in the range from 0 to 1.
        /// </summary>
        [Pure]
        public float Blue
        {
            get { return this.blue; }
        }

        /// <summary>
        /// Gets the amount of alpha, in the range from 0 to 1.
        /// </summary>
        [Pure]
        public float Alpha
        {
            get { return this.alpha; }
        }

        /// <summary>
        /// Initialises a new instance of the <see cref="EmpireColour" /> class.
        /// </summary>
        /// <param name="child">The child.</param>
        private EmpireColour(JToken child)
        {
            // A missing or null "Name" yields null here, so a nameless entry is refused before any
            // channel is read.
            this.name = (string)child["Name"];
            if (this.name == null)
            {
                throw new EmpiresException("A Colour must have a name");
            }

            // Each channel must be present and within 0 to 1; the first bad one aborts the whole
            // entry.
            this.red = ReadColour(child, "Red");
            this.green = ReadColour(child, "Green");
            this.blue = ReadColour(child, "Blue");
            this.alpha = ReadColour(child, "Alpha");
        }

        /// <summary>
        /// Every entry in the JSON array becomes one colour; a failing entry stops the load
        /// partway, leaving earlier entries already added.
        /// </summary>
        internal static void LoadAll(string location)
        {
            using (var sr = File.OpenText(location))
            using (var jr = new JsonTextReader(sr))
            {
                var array = JArray.Load(jr);
                // Entries are added to the shared store that the implicit string conversion
                // resolves names from.
                foreach (var child in array)
                {
                    items.Add(new EmpireColour(child));
                }
            }
        }

        /// <summary>
        ///     Reads a colour, of a given name, from a child JSON token.
        /// </summary>
        /// <param name="child">The child.</param>
        /// <param name="name">The name of the value to read.</param>
        /// <returns>A float between 0 and 1 that represents the colour.</returns>
        /// <exception cref="System.ArgumentOutOfRangeException">If the value is either less than 0, or greater than 1.</exception>
        [Pure]
        private static float ReadColour(JToken child, string name)
        {
            var token = child[name];

            if (token == null)
            {
                throw new EmpiresException("No value called " + name + " to read.");
            }

            // The explicit cast converts numeric and numeric-string tokens; 0.5 passes, 1.2 or
            // -0.1 are refused below.
            var val = (float)token;
            if (val < 0f || val > 1f)
            {
                throw new System.ArgumentOutOfRangeException(name);
            }

            return val;
        }
    }
}
