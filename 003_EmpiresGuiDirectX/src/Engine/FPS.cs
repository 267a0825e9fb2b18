/*
 * Counts frames over windows of at least one second and publishes each finished window's total.
 * Call Frame once per rendered frame.
 */
using System.Diagnostics;
using System.Diagnostics.Contracts;

namespace Empires.Gui.DirectX.Engine {
    public sealed class FPS {
        private int fps;
        private int count;
        private long lastTime;
        private readonly Stopwatch watch = new Stopwatch();

        public FPS() {
            watch.Start();
        }

        /// <summary>
        /// lastTime starts at 0, so the first window closes at 1000 ms. The frame that closes a
        /// window is counted in it.
        /// </summary>
        public void Frame() {
            count++;
            long currentTime = watch.ElapsedMilliseconds;
            if (currentTime >= lastTime + 1000) {
                fps = count;
                lastTime = currentTime;
                count = 0;
            }
        }

        /// <summary>
        /// Count stays 0 until the first window closes.
        /// </summary>
        [Pure] public int Count => fps;
    }
}
