/*
 * Applies a GameEvent to a live object by reflection. The target comes from the argument named
 * "o", and the other arguments are positional values ordered by their numeric names. A public
 * method matching the name and the exact argument types is invoked, with unfilled optional
 * parameters passed as Type.Missing; if no method matches, a property or indexer of that name is
 * set instead. Lookups, misses included, are cached in two static dictionaries, which both event
 * processors shown reach only while holding the game write lock.
 */
#region USING

using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Reflection;
using Empires.Core;
using Empires.Core.Event;

#endregion

#pragma warning disable 649
namespace Empires.Networking.Event {
    public static class GameEventPerformer {
        #region Fields
        private static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo> MethodCache = new Dictionary<KeyValuePair<Type, string>, MethodInfo>(); // (type, methodName(argTypes)) -> MethodInfo
        private static readonly Dictionary<KeyValuePair<Type, string>, PropertyInfo> PropertyCache = new Dictionary<KeyValuePair<Type, string>, PropertyInfo>(); // (type, propertyName) -> PropertyInfo
        #endregion

        #region Private methods

        /// <summary>
        /// Every argument except "o" must be named by an integer, or Convert throws. The sort is
        /// numeric: names "10", "2", "o" give [value of 2, value of 10], where a string sort would
        /// reverse them.
        /// </summary>
        [Pure]
        private static object[] GetFuncArgs(GameEvent e) {
            return e.Args
                .Where(ev => ev.Name != "o")
                .OrderBy(ev => Convert.ToInt32(ev.Name))
                .Select(ev => ev.Value)
                .ToArray();
        }

        /// <summary>
        /// The key holds the argument type names, so two argument types "Move" with int and string
        /// is cached as "Move(System.Int32,System.String)". A candidate needs between its required
        /// and total parameter count of arguments, and each given argument's type must equal its
        /// parameter's type exactly, with no base types or conversions. Zip stops at the shorter
        /// list, so unfilled optional parameters are not compared. FirstOrDefault takes the first
        /// match in GetMethods order.
        /// </summary>
        private static MethodInfo GetMethodInfo(GameEvent e, Type objType, object[] args) {
            // Overloads differ by their arguments' types, so those are part of the key.
            var key = KeyValuePair.Create(objType, e.Name + "(" + string.Join(",", args.Select(arg => arg?.GetType().FullName)) + ")");
            MethodInfo m;
            if(!MethodCache.TryGetValue(key, out m)) {
                MethodInfo[] methods = objType.GetMethods();
                m = methods.Where(candidate => candidate.Name == e.Name).Where(candidate => {
                    ParameterInfo[] parameters = candidate.GetParameters();
                    return parameters.Count(p => !p.IsOptional) <= args.Length &&
                           args.Length <= parameters.Count();
                }).Where(candidate => {
                    ParameterInfo[] parameters = candidate.GetParameters();

                    return args.Zip(parameters, (arg, pi) => pi.ParameterType == arg.GetType()).All(a => a);
                }).FirstOrDefault();
                // A null result is cached too, so later events of that name on that type go
                // straight to the property path.
                MethodCache.Add(key, m);
            }
            return m;
        }

        /// <summary>
        /// Keyed by type and name only; args plays no part in the lookup.
        /// </summary>
        private static PropertyInfo GetPropertyInfo(GameEvent e, Type objType, object[] args) {
            var key = KeyValuePair.Create(objType, e.Name);
            PropertyInfo p;
            if(!PropertyCache.TryGetValue(key, out p)) {
                p = objType.GetProperty(e.Name);
                PropertyCache.Add(key, p);
            }
            return p;
        }
        #endregion

        #region Public methods
        public static void PerformEvent(GameEvent e) {
            Contract.Requires<ArgumentNullException>(e != null, "e");

            object o = e.Args["o"];

            if(o == null) {
                throw new Exception("Invalid event, doesn't contain object to call function on.");
            }

            object[] args = GetFuncArgs(e);

            Type objType = o.GetType();

            MethodInfo m = GetMethodInfo(e, objType, args);

            if(m != null) {
                object[] methodArgs = args;
                // With Move(int x, int y = 0) and args [5], missing is 1 and the call gets [5,
                // Type.Missing], so the default for y applies. Exceptions from the method come
                // back wrapped by Invoke, which is why EventProcessor also logs InnerException.
                int missing = m.GetParameters().Count() - args.Length;
                if(missing > 0) {
                    methodArgs = args.Concat(Enumerable.Repeat(Type.Missing, missing)).ToArray();
                }
                m.Invoke(o, methodArgs);
                Debug.Debugging("Executed {0}.{1} with parameters: {2}", o.GetType().FullName, e.Name, string.Join(",", args.Select(p => p.ToString()).ToArray()));
            }
            else {
                PropertyInfo p = GetPropertyInfo(e, objType, args);
                if(p != null) {
                    // For an indexer the last argument is the value and the rest are the indexes:
                    // args [2, 3, v] on this[int, int] sets index (2, 3) to v.
                    int indexCount = p.GetIndexParameters().Length;
                    if(indexCount > 0) {
                        // indexer assumed.
                        if(args.Length < 2) {
                            throw new Exception(string.Format("Unsure how to set a propery here ({0})", o));
                        }
                        if(indexCount != args.Length - 1) {
                            throw new Exception(string.Format("Not enough arguments were provided to this property ({0})", o));
                        }
                        p.SetValue(o, args[args.Length - 1], args.Take(args.Length - 1).ToArray());
                    }
                    else {
                        // A plain property takes exactly one argument, the new value.
                        if(args.Length != 1) {
                            throw new Exception(string.Format("Unsure how to set a propery here ({0})", o));
                        }
                        p.SetValue(o, args[0]);
                    }
                    Debug.Debugging("Set property {0}.{1} with parameters: {2}", o.GetType().FullName, e.Name, string.Join(",", args.Select(arg => arg.ToString()).ToArray()));
                }
                else {
                    // Only logged, not thrown, so ProcessEvent still reports success for an event
                    // it could not apply.
                    Debug.Error("Don't know how to execute event called `{0}'.", e.Name);
                }
            }
        }
        #endregion
    }
}
