using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;

namespace Empires.Core
{
    /// <summary>
    /// Represents a game resource that is identified by its name.
    /// </summary>
    /// <typeparam name="TSuper">The type of the resource.</typeparam>
    public abstract class NamedResource<TSuper> : IEquatable<TSuper>
        where TSuper : NamedResource<TSuper>
    {
        /// <summary>
        /// Holds the list of items of this instance.
        /// </summary>
        protected static readonly List<TSuper> items = new List<TSuper>();

        /// <summary>
        /// Gets the name of this game resource.
        /// </summary>
        /// <value>The name of this resource.</value>
        [Pure]
        public abstract string Name { get; }

        /// <summary>
        /// Returns all the instances of this resource created so far.
        /// </summary>
        /// <returns>The list of components loaded so far.</returns>
        [Pure]
        public static IReadOnlyList<TSuper> All()
        {
            // The shared list is returned, so anything added later to items shows up in lists
            // callers already hold.
            return items;
        }

        /// <summary>
        /// Returns the instance of a resource with the given name.
        /// </summary>
        /// <param name="name">The name of the resource to return.</param>
        /// <returns>A resource with the given name.</returns>
        /// <exception cref="EmpiresException">No resource with the given name exists.</exception>        
        [Pure]
        public static TSuper Obtain(string name)
        {
            // A null or empty name breaks the contract here, before any lookup is made.
            Contract.Requires<ArgumentNullException>(!string.IsNullOrEmpty(name), "name");

            // Lookup is a linear scan by exact, case-sensitive name. If two items share a name,
            // the first one added is returned.
            var item = items.FirstOrDefault(i => i.Name == name);

            if (item == null)
                throw new EmpiresException(
                    string.Format("Unable to find an item called `{0}' for the type {1}", name, typeof (TSuper).Name));
            
            return item;
        }

        /// <summary>
        /// Determines whether the specified <see cref="TSuper" /> is equal to
        /// this instance.
        /// </summary>
        /// <param name="obj">
        /// The <see cref="TSuper" /> to compare with this instance.
        /// </param>
        /// <returns>
        /// <c>true</c> if the specified <see cref="TSuper" /> is equal to
        /// this instance; otherwise, <c>false</c>.
        /// </returns>
        [Pure]
        public bool Equals(TSuper obj)
        {
            // Identity is the name alone, so two separate instances with the same name are equal
            // and act as one dictionary key.
            return obj != null && Name == obj.Name;
        }

        /// <summary>
        /// Determines whether the specified <see cref="object" /> is equal to
        /// this instance.
        /// </summary>
        /// <param name="obj">
        /// The <see cref="object" /> to compare with this instance.
        /// </param>
        /// <returns>
        /// <c>true</c> if the specified <see cref="object" /> is equal to
        /// this instance; otherwise, <c>false</c>.
        /// </returns>
        [Pure]
        public override bool Equals(object obj)
        {
            return Equals(obj as TSuper);
        }

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        /// <returns>
        /// A hash code for this instance, suitable for use in hashing
        /// algorithms and data structures like a hash table.
        /// </returns>
        [Pure]
        public override int GetHashCode()
        {
            // Hashing by name matches Equals. Name must not change while the object is a key in a
            // dictionary, or the entry can no longer be found.
            return Name.GetHashCode();
        }

        /// <summary>
        /// Returns the name of this resource.
        /// </summary>
        /// <returns>The name of this resource.</returns>
        [Pure]
        public override string ToString()
        {
            return Name;
        }
    }
}
