/*
 * Clamp keeps a value within min and max, for int, float and double: 12.Clamp(0, 10) gives 10 and
 * -3.Clamp(0, 10) gives 0.
 */
namespace Empires.Utils.Numeric
{
	public static class NumericExtensions
	{
		public static int Clamp(this int value, int min, int max) => value < min ? min : value > max ? max : value;

		public static float Clamp(this float value, float min, float max) => value < min ? min : value > max ? max : value;

		public static double Clamp(this double value, double min, double max) => value < min ? min : value > max ? max : value;
	}
}
