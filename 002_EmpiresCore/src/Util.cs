using Empires.Core.Crypto;
using Empires.Core.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics.Contracts;
using System.Runtime.CompilerServices;

namespace Empires.Core {
	/// <summary>
	/// Contains miscellaneous utility functions.
	/// </summary>
	public static class Util {
		[Pure]
		public static int CharToInt(char ch) {
			// Only ASCII letters are accepted; case is ignored, so 'a' and 'A' both map to 1 and
			// 'Z' to 26.
			Contract.Requires<ArgumentOutOfRangeException>((ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z'));
			return char.ToUpper(ch) - 'A' + 1;
		}

		/// <summary>
		/// Converts an alphabetical string to an integer.
		/// </summary>
		/// <param name="alpha"></param>
		/// <returns></returns>
		[Pure]
		public static int AlphaToInt(string alpha) {
			Contract.Requires<ArgumentNullException>(alpha != null, nameof(alpha));
			Contract.Requires<ArgumentOutOfRangeException>(alpha.Length > 0);
			var value = 0;
			// Walks from the last character, which carries weight 26^0. Example: "AB" gives 2*1 +
			// 1*26 = 28. There is no zero digit, so "Z" is 26 and "AA" is 27. Long strings
			// overflow int without error.
			for(var i = alpha.Length; i != 0; --i) {
				value += CharToInt(alpha[i - 1]) * (int)Math.Pow(26, alpha.Length - i);
			}
			return value;
		}

		/// <summary>
		/// Converts an integer to its capital alphabetical String representation.
		/// </summary>
		/// <param name="integer"></param>
		/// <returns></returns>
		[Pure]
		public static string IntToAlpha(int integer) {
			Contract.Requires<ArgumentOutOfRangeException>(integer > 0);
			var alpha = string.Empty;
			while(integer > 0) {
				// Decrementing before the modulo makes the digits run 1..26 rather than 0..25,
				// which makes this the inverse of AlphaToInt. Example: 28 becomes 27, giving 'B'
				// and 1, then 0 gives 'A', so the result is "AB".
				alpha = ((char)('A' + ((integer = integer - 1) % 26))) + alpha;
				integer /= 26;
			}
			return alpha;
		}
	}
}
