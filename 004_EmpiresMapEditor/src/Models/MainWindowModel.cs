/*
 * Builds the lists of choices the main window offers for painting landscapes, reliefs, floras and
 * resources. Each list is filled once, when the model is created, from all named resources of its
 * type. The relief, flora and resource lists begin with the shared None entry, but the landscape
 * list has no such entry.
 */
using Empires.Core;
using Empires.MapEditor.Windows;
using System.Collections.ObjectModel;

namespace Empires.MapEditor.Models
{
    internal sealed class MainWindowModel
    {
        /// <summary>
        /// A single object shared by reference across the three optional lists, so any selected
        /// entry can be compared against it.
        /// </summary>
        public static readonly object None = string.Empty;

        /// <summary>
        /// The lists are typed as object so the string None can sit beside resource instances in
        /// the same list.
        /// </summary>
        private readonly ObservableCollection<object> landscapes = new ObservableCollection<object>();
        private readonly ObservableCollection<object> reliefs = new ObservableCollection<object>();
        private readonly ObservableCollection<object> floras = new ObservableCollection<object>();
        private readonly ObservableCollection<object> resources = new ObservableCollection<object>();

        public ObservableCollection<object> Landscapes { get { return this.landscapes; } }
        public ObservableCollection<object> Reliefs { get { return this.reliefs; } }
        public ObservableCollection<object> Floras { get { return this.floras; } }
        public ObservableCollection<object> Resources { get { return this.resources; } }


        public MainWindowModel()
        {
            foreach (Landscape landscape in NamedResource<Landscape>.All())
                this.landscapes.Add(landscape);

            this.reliefs.Add(None);
            foreach (Relief relief in NamedResource<Relief>.All())
                this.reliefs.Add(relief);

            this.floras.Add(None);
            foreach (Flora flora in NamedResource<Flora>.All())
                this.floras.Add(flora);

            this.resources.Add(None);
            // Only gathered resources lie on tiles, so only they are paintable.
            foreach (Resource resource in NamedResource<Resource>.All())
                if (resource.ResourceType == Resource.Type.Gathered)
                    this.resources.Add(resource);
        }
    }

}
