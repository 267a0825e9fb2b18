/*
 * Checks WorldMap's coordinate adjustment on flat and wrapping maps, and its rejection of bad
 * input, through a probe subclass. The assembly attribute here turns off parallel runs for the
 * whole test assembly, so tests that share the static Game state run one at a time.
 */
using System;
using Empires.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Empires.Tests
{
	/// <summary>The coordinate rules of flat and wrapping maps, through the core's Contract checks.</summary>
	public class WorldMapTests
	{
		/// <summary>Reaches WorldMap's protected static helpers, as 007's TWorldMap does.</summary>
		abstract class Probe : WorldMap
		{
			/// <summary>
			/// The class is abstract and its constructor private, so it is never built. It only
			/// gives access to the base's static helpers.
			/// </summary>
			Probe() : base((World)null, 0, 0) { }
			public static int Flat(int initial, int offset, int maximum) => FlatAdjust(initial, offset, maximum);
			public static int Circular(int initial, int offset, int maximum) => CircularAdjust(initial, offset, maximum);
		}

		[Theory]
		[InlineData(1, 10, 20, 11)]
		[InlineData(20, 1, 20, 0)]
		public void FlatAdjustLeavesTheMapAtItsEdges(int initial, int offset, int maximum, int expected) =>
			Assert.Equal(expected, Probe.Flat(initial, offset, maximum));

		[Theory]
		[InlineData(1, -1, 20, 20)]
		[InlineData(20, 21, 20, 1)]
		[InlineData(19, -21, 20, 18)]
		public void CircularAdjustWrapsAround(int initial, int offset, int maximum, int expected) =>
			Assert.Equal(expected, Probe.Circular(initial, offset, maximum));

		[Fact]
		public void AdjustRejectsAnOffMapStart()
		{
			// A start of 0 lies below the map, and a maximum of 0 leaves no map at all.
			Assert.Throws<ArgumentOutOfRangeException>(() => Probe.Flat(0, 1, 20));
			Assert.Throws<ArgumentOutOfRangeException>(() => Probe.Circular(1, 1, 0));
		}
	}
}
