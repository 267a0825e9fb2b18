/*
 * Hosts one IronPython engine and a shared script scope, and loads the game's data files through
 * them. InitScripting must run first: it creates the engine, preloads the core assemblies and
 * standard imports into the scope, and sets the exception formatter. LoadAllResources then runs
 * the Python files listed in Files.json into that scope, followed by the JSON data files in
 * batches that run one after another. The Read helpers give the loaders one pattern: fetch an
 * optional field, store it or a default, and report whether it was present. Function fields name
 * Python variables in the scope, so they resolve only after the scripts have run.
 */
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Threading.Tasks;

using IronPython.Hosting;
using IronPython.Compiler;
using Microsoft.Scripting;
using Microsoft.Scripting.Runtime;
using Microsoft.Scripting.Hosting;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Empires.Core {
	public static class GameResources {
		/// <summary>
		/// These three stay null until InitScripting assigns them, so every member that reaches the
		/// engine or scope depends on that call.
		/// </summary>
		static ScriptEngine						engine;
		static ScriptScope						scope;
		static ExceptionOperations				exceptionOperations;

		/// <summary>
		/// Filled by LoadConfiguration through Add, so a repeated key, or a second load into the
		/// same process, throws.
		/// </summary>
		static readonly Dictionary<string, object>				configuration	= new Dictionary<string, object>();
		/// <summary>
		/// The reference is readonly but the contents are filled in place by Read's Deserialize;
		/// the values stay at zero when the Landform file is absent.
		/// </summary>
		static readonly TileValues								riverValues		= new TileValues(0, 0, 0, 0);
		static double															riverMovementCost = 0;
		/// <summary>
		/// One pair is appended per entry of the settlement build-on file, in file order.
		/// </summary>
		static readonly List<KeyValuePair<TechnologyReqTree, OnLandform>>		buildOnDetails = new List<KeyValuePair<TechnologyReqTree, OnLandform>>();
		[Pure]
		public static IReadOnlyDictionary<string, object>						Config					{ get { return configuration; } }
		[Pure]
		public static IReadOnlyList<KeyValuePair<TechnologyReqTree, OnLandform>>				SettlementBuildOnDetails { get { return buildOnDetails; } }
		[Pure]
		public static TileValues				RiverValues { get { return riverValues; } }
		[Pure]
		public static double					RiverMovementCost { get { return riverMovementCost; } }

		public static void	InitScripting() {
			engine	= Python.CreateEngine(new Dictionary<string, object> { { "LightweightScopes", ScriptingRuntimeHelpers.True } });
			var options = (PythonCompilerOptions)engine.GetCompilerOptions();
			options.Optimized				= true;

			engine.SetSearchPaths(new string[] {
				"C:\\Python27\\Lib",
				"C:\\Program Files (x86)\\IronPython 2.7\\Lib",
			});
			// The game's own assembly is loaded so that "from Empires.Core import *" below can
			// resolve its types.
			LoadScriptAssembly("EmpiresCore");
			// Loads the assembly that holds Enumerable, which the
			// clr.ImportExtensions(System.Linq) line needs.
			engine.Runtime.LoadAssembly(typeof(Enumerable).Assembly);
			
			scope	= engine.CreateScope();
			// These run in order: clr must be imported before clr.ImportExtensions or
			// clr.AddReferenceByPartialName is called on it.
			engine.Execute("import System",														scope);
			engine.Execute("import clr",														scope);
			engine.Execute("clr.ImportExtensions(System.Linq)",									scope);
			engine.Execute("clr.AddReferenceByPartialName(\"IronPython\")",						scope);
			engine.Execute("import System.String as String",									scope);
			engine.Execute("from System.Linq import Enumerable",									scope);
			engine.Execute("from System.Collections.Generic import List, HashSet, Dictionary, KeyValuePair",
																								scope);
			engine.Execute("from Empires.Core import *",										scope);
			// Set only here, so FormatScriptException works only after InitScripting has run.
			exceptionOperations		= ScriptEngine.GetService<ExceptionOperations>(new object[] { });
			Debug.Info("Python Version: " + engine.LanguageVersion.ToString());

		}
		/// <summary>
		/// Needs engine set, so it must not be called before InitScripting.
		/// </summary>
		public static void	LoadScriptAssembly(string name) {
			engine.Runtime.LoadAssembly(System.Reflection.Assembly.Load(name));
		}
		public static void	LoadAllResources(string location) {
			Contract.Requires<System.ArgumentNullException>(location != null);
			// Scripts execute in array order into one scope, so a later file can use names an
			// earlier one defined; any failure is logged as a formatted script error and rethrown,
			// which stops loading.
			try {
				using(var file = System.IO.File.OpenText(System.IO.Path.Combine(location, "Scripts\\Files.json")))
				using(var reader = new JsonTextReader(file)) {
					var libs = JArray.Load(reader);
					foreach(var lib in libs) {
						// Each array entry is cast to string and taken as a path relative to the
						// Scripts folder.
						var file_name = System.IO.Path.Combine(location, "Scripts", (string)lib);
						Debug.Info("Loading script at: " + file_name);
						engine.ExecuteFile(file_name, scope);
					}
				}
			} catch (System.Exception e) {
				Debug.Error(FormatScriptException(e));
				throw;
			}

			// Parallel.Invoke returns only after every action has finished and wraps failures in
			// an AggregateException, so each batch completes before the next starts.
			System.Threading.Tasks.Parallel.Invoke(
				() => LoadLandform(System.IO.Path.Combine(location, "JSON\\Landform.json")),
				() => LoadConfiguration(System.IO.Path.Combine(location, "JSON\\Config.json")),
				() => EmpireColour.LoadAll(System.IO.Path.Combine(location, "JSON\\Empire Colours.json")),
				() => Technology.LoadAll(System.IO.Path.Combine(location, "JSON\\Technologies.json")),
				() => UnitMission.LoadAll(System.IO.Path.Combine(location, "JSON\\Unit Missions.json")),
				() => Relation.LoadAll(System.IO.Path.Combine(location, "JSON\\Relations.json")),
				() => SettlementNames.LoadAll(System.IO.Path.Combine(location, "JSON\\Settlement Names.json")),
				() => VictoryCondition.LoadAll(System.IO.Path.Combine(location, "JSON\\Victory Conditions.json")),
				() => Speed.LoadAll(System.IO.Path.Combine(location, "JSON\\Speeds.json"))
			);
			System.Threading.Tasks.Parallel.Invoke(
				() => Resource.LoadAll(System.IO.Path.Combine(location, "JSON\\Resources.json")),
				() => Specialist.LoadAll(System.IO.Path.Combine(location, "JSON\\Specialists.json")),
				() => LoadSettlementBuildOn(System.IO.Path.Combine(location, "JSON\\Settlement Build On.json"))
			);
			System.Threading.Tasks.Parallel.Invoke(
				() => Improvement.LoadAll(System.IO.Path.Combine(location, "JSON\\Improvements.json")),
				() => Building.LoadAll(System.IO.Path.Combine(location, "JSON\\Buildings.json"))
			);
			System.Threading.Tasks.Parallel.Invoke(
				() => UnitClass.LoadAll(System.IO.Path.Combine(location, "JSON\\Unit Classes.json")),
				() => Trait.LoadAll(System.IO.Path.Combine(location, "JSON\\Traits.json"))
			);
			// These three loads run one at a time, after all four batches.
			UnitPromotion.LoadAll(System.IO.Path.Combine(location, "JSON\\Unit Promotions.json"));
			UnitType.LoadAll(System.IO.Path.Combine(location, "JSON\\Unit Types.json"));
			Difficulty.LoadAll(System.IO.Path.Combine(location, "JSON\\Difficulties.json"));
		}
		[Pure]
		internal static object ConvertJToken(JToken token) {
			switch(token.Type) {
				// Integers are cast to int and floats to double, as the Config readers unbox them;
				// integers outside the range of int overflow here.
				case JTokenType.Integer:	return (int)token;
				case JTokenType.Float:		return (double)token;
				case JTokenType.String:		return (string)token;
				case JTokenType.Boolean:	return (bool)token;
				case JTokenType.Array:		return ((JArray)token).Select(ConvertJToken).ToArray();
				case JTokenType.Object:		var obj = (JObject)token; return ((IEnumerable<KeyValuePair<string, JToken>>)obj).ToLookup(pair => pair.Key, pair => ConvertJToken(pair.Value));
				default:					throw new EmpiresException("Unknown type " + token);
			}
		}
		static void		LoadConfiguration(string location)	{
			using(var file = System.IO.File.OpenText(location))
			using(var reader = new JsonTextReader(file)) {
				var conf = JObject.Load(reader);
				// Only top-level properties become keys; nested objects stay inside their value as
				// lookups.
				foreach(var pair in conf.Properties())
					configuration.Add(pair.Name, ConvertJToken(pair.Value));
			}
		}
		static void		LoadLandform(string location) {
			try { 
				using(var file = System.IO.File.OpenText(location))
				using(var reader = new JsonTextReader(file)) {
					var entity = JObject.Load(reader);
					// The file must have all four collections and a River entry.
					Landscape.LoadAll(entity["Landscapes"]);
					Relief.LoadAll(entity["Reliefs"]);
					Flora.LoadAll(entity["Floras"]);
					Coast.LoadAll(entity["Coasts"]);
					var river = entity["River"];
					// The river entry is optional only inside the Landform file: if "River" is
					// missing, river is null and the indexer throws, while a missing file is ignored
					// by the catch below.
					Read(river, "Values", riverValues);
					Read(river, "MovementCost", out riverMovementCost);
				}
			} catch(System.IO.FileNotFoundException) { }
		}
		/// <summary>
		/// Each entry gives a technology requirement, optional since a missing one leaves a new
		/// default tree, and a BuildOn value that is always passed to Deserialize.
		/// </summary>
		static void		LoadSettlementBuildOn(string location) {
			using(var file = System.IO.File.OpenText(location))
			using(var reader = new JsonTextReader(file)) {
				var array = JArray.Load(reader);
				foreach(var detail in array) {
					TechnologyReqTree tech		= new TechnologyReqTree();
					OnLandform landform			= new OnLandform();
					Read(detail, "TechnologyReq", tech);
					landform.Deserialize(detail["BuildOn"]);
					buildOnDetails.Add(KeyValuePair.Create(tech, landform));
				}
			}
		}
		#region Deserialization Functions
		/// <summary>
		/// The plain readers share one rule: a missing field stores the default and returns false.
		/// A present field is cast, and the cast throws if the type doesn't fit. Reading "Cost"
		/// from {"Cost":5} gives 5 and true.
		/// </summary>
		internal static bool	Read(JToken e, string name, out bool item, bool def = false) {
			var token = e[name];
			item = token != null ? (bool)token : def;
			return token != null;
		}
		internal static bool	Read(JToken e, string name, out int item, int def = 0) {
			var token = e[name];
			if(token != null) {
				// The string "MaxValue" is accepted as int.MaxValue; any other value goes through
				// the plain int cast.
				if(token.Type == JTokenType.String && (string)token == "MaxValue")
					item = int.MaxValue;
				else item = (int)token;
			} else {
				item = def;
			}
			return token != null;
		}
		internal static bool	Read(JToken e, string name, out double item, double def = 0) {
			var token = e[name];
			item = token != null ? (double)token : def;
			return token != null;
		}
		internal static bool	Read(JToken e, string name, out string item, string def = "") {
			var token = e[name];
			item = token != null ? (string)token : def;
			return token != null;
		}
		/// <summary>
		/// Named entries overwrite their resource's amount and leave others as they were; when the
		/// field is missing the whole dictionary is cleared. Reading "Costs" from
		/// {"Costs":{"Wood":3}} sets only the Wood entry to 3.
		/// </summary>
		internal static bool	Read(JToken e, string name, ResourceDictionary amounts) {
			var costs = (JObject)e[name];
			if(costs != null) {
				foreach(var resourceName in costs.Properties()) {
					amounts[NamedResource<Resource>.Obtain(resourceName.Name)] = (int)resourceName.Value;
				}
			} else {
				amounts.Clear();
			}
			return costs != null;
		}
		/// <summary>
		/// A missing field gives null; there is no default parameter.
		/// </summary>
		internal static bool	Read(JToken e, string name, out Empire item) {
			var token = e[name];
			item = token != null ? Game.Universe.GetEmpire((string)token) : null;
			return token != null;
		}
		internal static bool	Read<T>(JToken e, string name, out T item, T def = null) where T : NamedResource<T> {
			var token = e[name];
			item = token != null ? NamedResource<T>.Obtain((string)token) : def;
			return token != null;
		}
		internal static bool	Read(JToken e, string name, out Religion item, Religion def = null) {
			var token = e[name];
			item = token != null ? Game.Universe.GetReligion((string)token) : def;
			return token != null;
		}
		/// <summary>
		/// The result reports only whether e was non-null: with e present but the field missing,
		/// the list is empty yet the method returns true.
		/// </summary>
		internal static bool	Read<T>(JToken e, string name, out IReadOnlyList<T> item) where T : NamedResource<T> {
			if(e != null) {
				var token = e[name];
				Read(token, out item);
			} else {
				item = new T[]{};
			}
			return e != null;
		}
		/// <summary>
		/// A string gives every resource only when it is "All"; any other string, even a single
		/// name, gives an empty list. An array such as ["A","B"] gives one item per name, in order.
		/// </summary>
		internal static bool	Read<T>(JToken e, out IReadOnlyList<T> item) where T : NamedResource<T> {
			if(e != null) {
				if(e.Type == JTokenType.String) {
					item	= ((string)e == "All") ? (IReadOnlyList<T>)NamedResource<T>.All() : new T[]{};
				} else {
					item	= e.Values<string>().Select(NamedResource<T>.Obtain).ToArray();
				}
			} else {
				item = new T[]{};
			}
			return e != null;
		}
		/// <summary>
		/// Deserializes into the caller's existing object; a missing field leaves it untouched.
		/// </summary>
		internal static bool	Read<T>(JToken e, string name, T item) where T : class, Serialization.IDeserializable {
			var token = e[name];
			if(token != null)
				item.Deserialize(token);
			return token != null;
		}
		/// <summary>
		/// The struct is taken by ref so Deserialize changes the caller's variable and not a copy.
		/// </summary>
		internal static bool	ReadStruct<T>(JToken e, string name, ref T item) where T : struct, Serialization.IDeserializable {
			var token = e[name];
			if(token != null)
				item.Deserialize(token);
			return token != null;
		}
		internal static bool	ReadEnum<TEnum>(JToken e, string name, out TEnum en, TEnum def = default(TEnum)) where TEnum : struct, System.IComparable, System.IFormattable, System.IConvertible {
			var token = e[name];
			// The inner default is never used here because token is non-null.
			if(token != null)
				ReadEnum(token, out en, default(TEnum));
			else
				en = def;
			return token != null;
		}
		internal static bool	ReadEnum<TEnum>(JToken e, out TEnum en, TEnum def = default(TEnum)) where TEnum : struct, System.IComparable, System.IFormattable, System.IConvertible {
			if(e != null)
				en = (TEnum)System.Enum.Parse(typeof(TEnum), (string)e, ignoreCase: true);
			else
				en = def;
			return e != null;
		}
		/// <summary>
		/// The field holds the name of a Python variable in the shared scope, which is converted to
		/// the delegate type. A missing variable is logged and gives null and false rather than
		/// aborting the load.
		/// </summary>
		internal static bool	Read<TA, TB>(JToken e, string name, out System.Func<TA, TB> fn) {
			try {
				var token = e[name];
				fn = token != null ? scope.GetVariable<System.Func<TA, TB>>((string)token) : null;
				return token != null;
			} catch(System.MissingMemberException err) {
				Debug.Error(err.Message);
				fn = null;
				return false;
			}
		}
		/// <summary>
		/// Same lookup as above, for two-argument functions.
		/// </summary>
		internal static bool	Read<TA, TB, TC>(JToken e, string name, out System.Func<TA, TB, TC> fn) {
			try {
				var token = e[name];
				fn = token != null ? scope.GetVariable<System.Func<TA, TB, TC>>((string)token) : null;
				return token != null;
			} catch(System.MissingMemberException err) {
				Debug.Error(err.Message);
				fn = null;
				return false;
			}
		}
		/// <summary>
		/// Same lookup, for two-argument actions that return nothing.
		/// </summary>
		internal static bool	Read<TA, TB>(JToken e, string name, out System.Action<TA, TB> fn) {
			try {
				var token = e[name];
				fn = token != null ? scope.GetVariable<System.Action<TA, TB>>((string)token) : null;
				return token != null;
			} catch(System.MissingMemberException err) {
				Debug.Error(err.Message);
				fn = null;
				return false;
			}
		}
		#endregion
		/// <summary>
		/// Both accessors return null before InitScripting.
		/// </summary>
		[Pure]
		public static ScriptEngine		ScriptEngine	{ get { return engine; } }
		[Pure]
		public static ScriptScope		ScriptScope		{ get { return scope; } }
		[Pure]
		public static string			FormatScriptException(System.Exception e) { return exceptionOperations.FormatException(e); }
	}
}
