/*
 * Implementers read themselves from a parsed Newtonsoft.Json JToken tree.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Empires.Core.Serialization
{
	public interface IDeserializable
	{
		void Deserialize(JToken root);
	}
}
