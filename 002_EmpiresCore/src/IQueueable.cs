/*
 * Queueable items report units required for an empire; rushable ones add a per-resource rush cost.
 */
using System.Collections.Generic;
using System.Diagnostics.Contracts;

namespace Empires.Core
{
	public interface IQueueable
	{
		[Pure]
		int UnitsRequired(Empire empire);
	}

	public interface IRushable : IQueueable
	{
		[Pure]
		IReadOnlyDictionary<Resource, int> RushCost { get; }
	}
}
