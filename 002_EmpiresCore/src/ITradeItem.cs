/*
 * Trade items between two empires can be checked, performed and compared, and are also
 * serializable and hashable.
 */
using System.Diagnostics.Contracts;
using System.Linq;

using Empires.Core.Crypto;
using Empires.Core.Serialization;

namespace Empires.Core
{
	public interface ITradeItem : ISerializable, IHashable
	{
		[Pure]
		bool CanPerform(Empire from, Empire to);

		void Perform(Empire from, Empire to);

		[Pure]
		bool SameAs(ITradeItem item);
	}
}
