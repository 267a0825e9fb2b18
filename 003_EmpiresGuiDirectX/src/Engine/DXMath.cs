/*
 * Converts angles between degrees and radians by multiplying by the single-precision constants
 * π/180 and 180/π.
 */
using System.Diagnostics.Contracts;

namespace Empires.Gui.DirectX.Engine {
    public static class DXMath {
        [Pure]
        public static float DegreesToRadians(float degree) {
            return degree * 0.017453292f;
        }

        [Pure]
        public static float RadiansToDegrees(float radian) {
            return radian * 57.295776f;
        }
    }
}
