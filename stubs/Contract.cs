// Stand-in for the Code Contracts binary rewriter (ccrewrite), which no registry serves.
// Compiled into each part that calls Contract, it shadows mscorlib's Contract class:
// Requires<TException> throws TException through the rewriter's own runtime
// (__ContractsRuntime) when its condition is false; the members only the rewriter
// understood compile and stay inert, as they are without CONTRACTS_FULL.
using System.Collections.Generic;
using System.Linq;

namespace System.Diagnostics.Contracts
{
	static class Contract
	{
		public static void Requires<TException>(bool condition, string userMessage = null) where TException : Exception
		{
			__ContractsRuntime.Requires<TException>(condition, userMessage, null);
		}

		[Conditional("CONTRACTS_FULL")]
		public static void Requires(bool condition, string userMessage = null) { }

		[Conditional("CONTRACTS_FULL")]
		public static void Ensures(bool condition, string userMessage = null) { }

		[Conditional("CONTRACTS_FULL")]
		public static void EnsuresOnThrow<TException>(bool condition, string userMessage = null) where TException : Exception { }

		[Conditional("CONTRACTS_FULL")]
		public static void Invariant(bool condition, string userMessage = null) { }

		[Conditional("CONTRACTS_FULL")]
		public static void Assert(bool condition, string userMessage = null) { }

		public static T Result<T>() => default(T);

		public static T OldValue<T>(T value) => default(T);

		public static bool ForAll<T>(IEnumerable<T> collection, Predicate<T> predicate) => collection.All(item => predicate(item));

		public static bool Exists<T>(IEnumerable<T> collection, Predicate<T> predicate) => collection.Any(item => predicate(item));
	}
}
