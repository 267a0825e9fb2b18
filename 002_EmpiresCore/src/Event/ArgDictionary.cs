using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;

namespace Empires.Core.Event
{
    /// <summary>
    /// A dictionary of event arguments.
    /// </summary>
    public struct ArgDictionary : IEnumerable<Arg>
    {
        /// <summary>
        /// The arguments.
        /// </summary>
        private readonly IReadOnlyList<Arg> args;

        /// <summary>
        /// Initialises a new instance of the <see cref="ArgDictionary"/> struct.
        /// </summary>
        /// <param name="args">The arguments.</param>
        /// <exception cref="System.ArgumentNullException">If <paramref name="args"/> is <c>null</c>.</exception>
        public ArgDictionary(IReadOnlyList<Arg> args)
        {
            // The list is held by reference, so later changes to it show through this view.
            Contract.Requires<System.ArgumentNullException>(args != null, "args != null");
            this.args = args;
        }

        /// <summary>
        /// Gets the value of the event argument called <paramref name="key"/>.
        /// </summary>
        /// <param name="key">The name of an event argument.</param>
        /// <returns>The value of the event argument.</returns>
        /// <exception cref="System.InvalidOperationException">If no event argument is called <paramref name="key"/>.</exception>
        [Pure]
        public object this[string key]
        {
            // A linear search returning the first match, so with duplicate names the earlier
            // argument wins; a missing name makes First throw.
            get { return this.args.First(a => a.Name == key).Value; }            
        }
        
        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        /// <returns>
        /// A <see cref="T:System.Collections.Generic.IEnumerator`1" /> that can be used to iterate through the collection.
        /// </returns>
        [Pure]
        public IEnumerator<Arg> GetEnumerator()
        {
            return this.args.GetEnumerator();
        }

        /// <summary>
        /// Returns an enumerator that iterates through a collection.
        /// </summary>
        /// <returns>
        /// An <see cref="T:System.Collections.IEnumerator" /> object that can be used to iterate through the collection.
        /// </returns>
        [Pure]
        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.args.GetEnumerator();
        }
    }
}
