/*
 * Lets the user pick a map generator type, set its options, and then get a configured generator.
 * The constructor finds the generator types and caches each type's properties. Setting
 * SelectedMapGenerator raises PropertyChanged, and the model handles that event itself by
 * rebuilding GenerationOptions with one input control per property. Each control keeps its
 * PropertyInfo in Tag, so GetGenerator can create the selected type and copy every control's value
 * into the matching property.
 */
using Empires.Core;
using Empires.Core.Map;
using Empires.Utils.Collections.ObjectModel;
using Empires.Utils.WPF.Controls;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Controls;

namespace Empires.MapEditor.Models
{


    public sealed class NewMapModel : INotifyPropertyChanged
    {
        private readonly ObservableCollection<string> mapGenerators = new ObservableCollection<string>();
        private string selectedMapGenerator;

        /// <summary>
        /// Keyed by property name, with the input control as the value; it is cleared and refilled
        /// whenever the selected generator changes.
        /// </summary>
        private readonly ObservableDictionary<string, Control> generationOptions = new ObservableDictionary<string, Control>();

        private readonly Type[] generatorTypes;
        /// <summary>
        /// Properties are read once per generator type, so switching generators does not repeat the
        /// reflection.
        /// </summary>
        private readonly Dictionary<Type, PropertyInfo[]> generatorProperties = new Dictionary<Type, PropertyInfo[]>();


        public ObservableCollection<string> MapGenerators { get { return this.mapGenerators; } }
        public string SelectedMapGenerator
        {
            get { return this.selectedMapGenerator; }
            set { this.selectedMapGenerator = value;
                OnPropertyChanged();
            }
        }

        public ObservableDictionary<string, Control> GenerationOptions
        {
            get { return this.generationOptions; }
        }



        /// <summary>
        /// Order matters here. The property cache must exist before the handler is attached, and
        /// the handler must be attached before the first selection is set, or the initial options
        /// would stay empty. First throws if no generator types are found.
        /// </summary>
        public NewMapModel()
        {
            this.generatorTypes = Generator.GetEnumerableOfType().ToArray();
            foreach(Type type in this.generatorTypes)
                this.generatorProperties.Add(type, Generator.GetProperties(type).ToArray());


            this.PropertyChanged += this.SelectedGeneratorChanged_UpdateOptions;


            foreach (Type type in this.generatorTypes)
                this.mapGenerators.Add(type.Name);

            this.SelectedMapGenerator = this.mapGenerators.First();
        }

        private void SelectedGeneratorChanged_UpdateOptions(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(this.SelectedMapGenerator))
            {
                this.generationOptions.Clear();
                // Types are matched by simple name, so if two generator types share a name the
                // first one wins; a name that matches nothing leaves the options empty.
                Type selectedType = this.generatorTypes.FirstOrDefault(type => type.Name == this.SelectedMapGenerator);
                if (selectedType != null)
                    foreach (PropertyInfo property in this.generatorProperties[selectedType])
                        this.generationOptions.Add(property.Name, this.PropertyToUIElement(property));
            }
        }

        /// <summary>
        /// An int gets an integer text box and a double gets a double text box. An enum gets a
        /// combo box of its values, with the first one selected. A NamedResource-derived type gets
        /// a combo box of all its instances after a leading null entry, which is selected. Any
        /// other type throws.
        /// </summary>
        private Control PropertyToUIElement(PropertyInfo property)
        {
            Control control;
            if (property.PropertyType == typeof(int))
                control = new IntegerTextBox();

            else if (property.PropertyType == typeof(double))
                control = new DoubleTextBox();

            else
            {
                if (property.PropertyType.IsEnum)
                {
                    ComboBox comboBox = new ComboBox();
                    foreach (object value in Enum.GetValues(property.PropertyType))
                        comboBox.Items.Add(value);
                    comboBox.SelectedIndex = 0;
                    control = comboBox;
                }
                else if (IsSubclassOfRawGeneric(typeof(NamedResource<>), property.PropertyType))
                {
                    ComboBox comboBox = new ComboBox();
                    // FlattenHierarchy finds the static All on the derived type even though it is
                    // declared on the generic base, and a static method is invoked with a null
                    // target.
                    IEnumerable enumerable = (IEnumerable)property.PropertyType.GetMethod(nameof(NamedResource<Landscape>.All),
                        BindingFlags.FlattenHierarchy | BindingFlags.Public | BindingFlags.Static).Invoke(null, null);
                    comboBox.Items.Add(null);
                    foreach (object value in enumerable)
                        comboBox.Items.Add(value);
                    comboBox.SelectedIndex = 0;
                    control = comboBox;
                }
                else
                    throw new InvalidOperationException($"Unsure with what to do with type [{property.PropertyType.FullName}]");
            }

            // GetGenerator reads this tag to know which property the control sets.
            control.Tag = property;
            return control;
        }

        /// <summary>
        /// Walks up the base chain comparing open generic definitions. For a non-generic X deriving
        /// from NamedResource&lt;X&gt;, X itself fails; its base reduces to NamedResource&lt;&gt;
        /// and matches, so the result is true. Reaching object gives false.
        /// </summary>
        private static bool IsSubclassOfRawGeneric(Type generic, Type toCheck) {
            while (toCheck != null && toCheck != typeof(object)) {
                var definition = toCheck.IsGenericType ? toCheck.GetGenericTypeDefinition() : toCheck;
                if (generic == definition)
                    return true;
                toCheck = toCheck.BaseType;
            }
            return false;
        }



        /// <summary>
        /// Returns the combo box's item, which is null for the leading resource entry, or the
        /// parsed text; empty or non-numeric text makes Parse throw.
        /// </summary>
        private static object ExtractSelected(Control control)
        {
            if (control is ComboBox)
            {
                return ((ComboBox)control).SelectedItem;
            }
            if (control is IntegerTextBox)
            {
                return int.Parse(((IntegerTextBox)control).Text);
            }
            if (control is DoubleTextBox)
            {
                return double.Parse(((DoubleTextBox)control).Text);
            }

            throw new InvalidOperationException($"Unsure with what to do with [{control}]");
        }

        /// <summary>
        /// Requires a parameterless constructor on the selected type and a public setter on each
        /// option property.
        /// </summary>
        public Generator GetGenerator() {
            Type selectedType = this.generatorTypes.First(type => type.Name == this.SelectedMapGenerator);
            object instance = Activator.CreateInstance(selectedType);

            foreach(KeyValuePair<string, Control> option in this.GenerationOptions)
            {
                PropertyInfo propertyInfo = (PropertyInfo)option.Value.Tag;
                propertyInfo.GetSetMethod().Invoke(instance, new object[1] { ExtractSelected(option.Value) });
            }

            return (Generator)instance;
        }



        /// <summary>
        /// This model subscribes to its own event in the constructor.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

}
