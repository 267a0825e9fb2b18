/*
 * Declares Hash, through which an implementing type contributes to the given Hasher.
 */
namespace Empires.Core.Crypto
{
	public interface IHashable
	{
		void Hash(Hasher h);
	}
}
