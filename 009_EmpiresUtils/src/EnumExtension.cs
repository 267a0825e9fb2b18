using System;

namespace Empires.Utils
{
	public static class EnumExtension
	{
		private static readonly Random random = new Random();

		/// <summary>One of the values TEnum declares, picked at random.</summary>
		public static TEnum RandomValue<TEnum>() where TEnum : struct
		{
			Array values = Enum.GetValues(typeof(TEnum));
			lock (random)
				return (TEnum)values.GetValue(random.Next(values.Length));
		}
	}
}
