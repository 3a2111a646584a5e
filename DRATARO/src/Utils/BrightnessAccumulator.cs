/*
 * Keeps the largest of each of the two brightness values sampled from a device's frames.
 * DrawTool shares one per Mac between the threads that cut frames, so Add takes a lock.
 */
using System;

namespace DRATARO.Utils
{
    public class BrightnessAccumulator
    {
        private readonly object locker = new object();
        private int maxBrightness, maxBrightness1;

        public int MaxBrightness { get { lock (locker) return maxBrightness; } }

        public int MaxBrightness1 { get { lock (locker) return maxBrightness1; } }

        public void Add(int brightness, int brightness1)
        {
            lock (locker)
            {
                maxBrightness = Math.Max(maxBrightness, brightness);
                maxBrightness1 = Math.Max(maxBrightness1, brightness1);
            }
        }
    }
}
