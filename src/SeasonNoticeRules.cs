namespace CyriBex.World {
    /// <summary>
    /// Which season change announces itself. A change noticed on the first day of the new season
    /// is announced at that day's dawn; any other day, or a change noticed later in the season,
    /// stays silent.
    ///
    /// Pure CLR on its own, so the transition matrix asserts without UnityEngine.
    /// </summary>
    public sealed class SeasonNoticeRules {
        bool _known, _pending;
        Season _last;
        int _day;

        /// <summary>A fresh world or a disabled feature: the next observation re-learns silently.</summary>
        public void Reset() { _known = _pending = false; }

        /// <param name="season">The clock's current season.</param>
        /// <param name="worldDay">The clock's running day count.</param>
        /// <param name="dayOfSeason">Day within the season, 1 through the season length.</param>
        /// <param name="morning">Whether dawn is live - the game's own announcement gate.</param>
        /// <param name="enabled">Off means the next change re-learns silently.</param>
        /// <returns>True when the change's announcement should be spoken now.</returns>
        public bool Observe(Season season, int worldDay, int dayOfSeason, bool morning,
                            bool enabled) {
            if (!enabled) {
                Reset();
                return false;
            }
            // The first observation after a load or reset only learns the season, so opening a
            // world mid-season announces nothing.
            if (!_known) {
                _known = true;
                _last = season;
                _day = worldDay;
                return false;
            }
            if (season != _last) {
                // A change seen while the day count has gone backwards, or after day 1 of the new
                // season, never becomes pending.
                _pending = worldDay >= _day && dayOfSeason == 1;
                _last = season;
                _day = worldDay;
            }
            if (!_pending) {
                return false;
            }
            // Anything but the transition day's own dawn spends the pending without speaking.
            if (worldDay != _day || dayOfSeason != 1) {
                _pending = false;
                return false;
            }
            // Example: a change seen on day 1 before dawn waits here and is spoken once dawn is
            // live that day. If day 1 ends first, the next day's observation spends it silently.
            if (!morning) {
                return false;
            }
            _pending = false;
            return true;
        }
    }
}
