/*
 * Implementers write themselves to a JsonWriter at either the Minimum or Detailed level.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Empires.Core.Serialization
{
	public interface ISerializable
	{
		void Serialize(JsonWriter w, SerializeLevel detailLevel);
	}

	public enum SerializeLevel
	{
		Minimum,
		Detailed
	}
}
