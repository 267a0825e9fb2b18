namespace Empires.Core.Event
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.Contracts;
    using System.IO;
    using System.Linq;
    using IronPython.Hosting;
    using Microsoft.Scripting.Hosting;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// The in-game event manager, used to automatically execute scripts when events are raised.
    /// </summary>
    public static class Manager
    {
        /// <summary>
        /// The functions for processing events.
        /// </summary>
        private static readonly Dictionary<string, List<Action<ArgDictionary>>> handlers = new Dictionary<string, List<Action<ArgDictionary>>>();

        /// <summary>
        /// Handles the event with the given name and arguments.
        /// </summary>
        /// <param name="name">The event name.</param>
        /// <param name="args">The event arguments.</param>
        /// <exception cref="System.ArgumentNullException">If <paramref name="name"/> is <c>null</c> or empty.</exception>
        public static void Handle(string name, params Arg[] args)
        {
            // Handlers for one event run in registration order; the first one that throws stops
            // the rest.
            Contract.Requires<System.ArgumentNullException>(!string.IsNullOrEmpty(name));
            try
            {
                List<Action<ArgDictionary>> eventHandlers;
                // An event nobody registered for is only logged, not treated as an error.
                if (handlers.TryGetValue(name, out eventHandlers))
                {
                    // The params array is wrapped without a copy, so every handler sees the same
                    // arguments.
                    var dictionary = new ArgDictionary(args);
                    foreach (var handler in eventHandlers)
                    {
                        handler(dictionary);
                    }
                }
                else
                {
                    Debug.Info("Unable to find an event handler for the event {0}", name);
                }
            }
            catch (Exception e)
            {
                var exceptionMessage = GameResources.FormatScriptException(e);
                Debug.Error(exceptionMessage);
                throw new EmpiresException(exceptionMessage, e);
            }
        }

        /// <summary>
        /// Registers a class of event handlers from a given directory location.
        /// </summary>
        /// <param name="path">Directory location to load from.</param>
        public static void RegisterFiles(string path)
        {
            Contract.Requires<System.ArgumentNullException>(path != null);
            try
            {
                // Scripts must run before Events.json is read, because handler names there are
                // looked up as variables the scripts defined.
                using (var sr = File.OpenText(Path.Combine(path, "Events", "Files.json")))
                using (var jr = new JsonTextReader(sr))
                {
                    var array = JArray.Load(jr);

                    foreach (var name in array.Values<string>())
                    {
                        var newPath = Path.Combine(path, "Events", name);
                        Debug.Info("Loading script at: " + newPath);
                        // All scripts share one scope, so a later file can replace a variable
                        // defined by an earlier one.
                        GameResources.ScriptEngine.ExecuteFile(newPath, GameResources.ScriptScope);
                    }
                }

                using (var sr = File.OpenText(Path.Combine(path, "Events", "Events.json")))
                using (var jr = new JsonTextReader(sr))
                {
                    var obj = JObject.Load(jr);
                    foreach (var property in obj.Properties())
                    {
                        var name = property.Name;
                        // Creates an empty handler list even when the event lists no handlers, so
                        // Handle finds the name and skips the missing-handler log.
                        SetupForRegister(name);
                        foreach (var handlerName in property.Value.Values<string>())
                        {
                            // A name the scripts did not define, or one not convertible to the
                            // delegate type, throws and aborts the rest of registration.
                            var handler = GameResources.ScriptScope.GetVariable<Action<ArgDictionary>>(handlerName);
                            Register(name, handler);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                var exceptionMessage = GameResources.FormatScriptException(e);
                Debug.Error(exceptionMessage);
                throw new EmpiresException(exceptionMessage, e);
            }
        }

        /// <summary>
        /// Sets up the dictionary for event registrations with the given event name.
        /// </summary>
        /// <param name="name">The name of the event.</param>
        private static void SetupForRegister(string name)
        {
            // Leaves an existing list untouched so earlier registrations for the same event
            // survive.
            if (!handlers.ContainsKey(name))
            {
                handlers.Add(name, new List<Action<ArgDictionary>>());
            }
        }

        /// <summary>
        /// Registers an event listener with the specific name.
        /// </summary>
        /// <param name="name">The event name.</param>
        /// <param name="fn">The function to run on event.</param>
        /// <exception cref="System.ArgumentNullException">If <paramref name="name"/> or <paramref name="fn"/> are <c>null</c>.</exception>
        public static void Register(string name, Action<ArgDictionary> fn)
        {
            Contract.Requires<System.ArgumentNullException>(name != null);
            Contract.Requires<System.ArgumentNullException>(fn != null);
            List<Action<ArgDictionary>> eventHandlers;
            if (!handlers.TryGetValue(name, out eventHandlers))
            {
                eventHandlers = new List<Action<ArgDictionary>>();
                handlers.Add(name, eventHandlers);
            }

            // The same delegate may be added twice and will then run twice.
            eventHandlers.Add(fn);
        }

        /// <summary>
        /// Registers an event listener with a series of names ORed together.
        /// </summary>
        /// <param name="names">The event names.</param>
        /// <param name="fn">The function to run on event.</param>
        /// <exception cref="System.ArgumentNullException">If <paramref name="names"/>, any value of <paramref name="names"/> or <paramref name="fn"/> are <c>null</c>.</exception>
        public static void Register(string[] names, Action<ArgDictionary> fn)
        {
            Contract.Requires<System.ArgumentNullException>(names != null);
            Contract.Requires<System.ArgumentNullException>(Contract.ForAll(names, name => name != null));
            Contract.Requires<System.ArgumentNullException>(fn != null);
            
            foreach (var name in names)
            {
                // Each name gets the same delegate, so it runs once per matching event raised.
                Register(name, fn);
            }
        }
    }
}
