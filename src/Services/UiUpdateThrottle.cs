using System;

namespace SELVEZO.MediaStudio.Services
{
    /// <summary>
    /// Lets UI updates through at most once per minimum interval.
    /// </summary>
    public sealed class UiUpdateThrottle
    {
        private readonly long _minimumTicks;
        private long _last;

        public UiUpdateThrottle(TimeSpan interval) =>
            _minimumTicks = interval.Ticks;

        public bool ShouldUpdate(long timestampTicks)
        {
            // Zero means "never updated", so the first call always passes; a real timestamp of 0
            // would not throttle the next call.
            if (_last != 0 && timestampTicks - _last < _minimumTicks) return false;
            _last = timestampTicks;
            return true;
        }

        /// <summary>
        /// After a reset the next call passes regardless of timing.
        /// </summary>
        public void Reset() => _last = 0;
    }
}
