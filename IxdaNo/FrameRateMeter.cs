/*
 * Records frame durations into a 240-slot ring and reports three views. These are an exponentially
 * smoothed current rate, the mean over the stored frames, and a 1 percent low taken from the
 * slowest frames.
 */
using System;

namespace IxdaNo
{
    public sealed class FrameRateMeter
    {
        public const int WindowSize = 240;
        /// <summary>
        /// Ring buffer: _next is the slot to write next, and _count stops at 240 once the ring is
        /// full.
        /// </summary>
        private readonly float[] _frameSeconds = new float[WindowSize];
        private int _count;
        private int _next;
        private float _smoothedSeconds;

        public int SampleCount => _count;
        public float CurrentFps => _smoothedSeconds > 0f ? 1f / _smoothedSeconds : 0f;
        public float CurrentMilliseconds => _smoothedSeconds * 1000f;

        public void Reset()
        {
            // Old samples stay in the array but become unreachable, because reads only use the
            // first _count slots.
            _count = 0;
            _next = 0;
            _smoothedSeconds = 0f;
        }

        /// <summary>Records one positive, finite frame duration; other values are ignored.</summary>
        public void Push(float deltaSeconds)
        {
            if (deltaSeconds <= 0f || float.IsNaN(deltaSeconds) || float.IsInfinity(deltaSeconds)) return;
            _frameSeconds[_next] = deltaSeconds;
            _next = (_next + 1) % WindowSize;
            if (_count < WindowSize) _count++;
            // The first sample seeds the average. Each later frame moves it 10% toward the new
            // value, so 16 ms smoothed and a 26 ms frame gives 17 ms.
            _smoothedSeconds = _smoothedSeconds <= 0f
                ? deltaSeconds
                : _smoothedSeconds + ((deltaSeconds - _smoothedSeconds) * 0.1f);
        }

        public float AverageFps()
        {
            if (_count == 0) return 0f;
            float total = 0f;
            // Once the ring has wrapped, _count is 240 and this sums every slot. The rate is
            // frames divided by total seconds.
            for (var i = 0; i < _count; i++) total += _frameSeconds[i];
            return total > 0f ? _count / total : 0f;
        }

        /// <summary>The FPS implied by the slowest 1 percent of frames, using at least one frame.</summary>
        public float OnePercentLowFps()
        {
            if (_count == 0) return 0f;
            var sorted = new float[_count];
            Array.Copy(_frameSeconds, sorted, _count);
            Array.Sort(sorted);
            // With fewer than 200 frames only the single slowest frame is used. A full 240-frame
            // window uses 240/100 = 2 frames by integer division.
            var slowCount = Math.Max(1, _count / 100);
            float total = 0f;
            for (var i = 0; i < slowCount; i++) total += sorted[_count - 1 - i];
            return total > 0f ? slowCount / total : 0f;
        }
    }
}
