namespace Empires.Core.Event
{
    using System.Diagnostics.Contracts;

    /// <summary>
    /// An event argument.
    /// </summary>
    public struct Arg
    {
        /// <summary>
        /// The name of the event argument.
        /// </summary>
        private readonly string name;

        /// <summary>
        /// The value of the event argument.
        /// </summary>
        private readonly object value;

        /// <summary>
        /// Initialises a new <see cref="Arg"/>.
        /// </summary>
        /// <param name="name">An event argument name.</param>
        /// <param name="value">An event argument value.</param>
        public Arg(string name, object value)
        {
            // The name is required because arguments are looked up by name; the value may be null.
            Contract.Requires<System.ArgumentNullException>(name != null);

            this.name = name;
            this.value = value;
        }

        /// <summary>
        /// Gets the name of the event argument.
        /// </summary>
        [Pure]
        public string Name
        {
            get { return this.name; }
        }

        /// <summary>
        /// Gets the value of the event argument.
        /// </summary>
        [Pure]
        public object Value
        {
            get { return this.value; }
        }
    }
}
