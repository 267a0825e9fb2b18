/*
 * Extension methods that convert the game's EmpireColour into a SharpDX Color4, copying the red,
 * green, blue and alpha channels one to one. One overload returns a new value; the other
 * overwrites a caller's variable.
 */
using System.Diagnostics.Contracts;
using Empires.Core;
using SharpDX;

namespace Empires.Gui.DirectX.Engine {
    public static class EmpiresDX {
        [Pure]
        public static void ToColor(this EmpireColour colour, ref Color4 color) {
            color.Alpha = colour.Alpha;
            color.Red = colour.Red;
            color.Green = colour.Green;
            color.Blue = colour.Blue;
        }

        [Pure]
        public static Color4 ToColor(this EmpireColour colour) {
            return new Color4(colour.Red, colour.Green, colour.Blue, colour.Alpha);
        }
    }
}
