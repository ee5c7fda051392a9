/*
 * Limits outgoing calls to 60 per window, and the limit is shared by the whole process because
 * every caller goes through the one static instance. AllowNewRequest either counts the call and
 * returns, or blocks the caller until a new window can start. The window start and the count are
 * only read and changed under one lock, so concurrent callers are admitted one at a time.
 */
using System;
using System.Threading;


namespace ConnectorWFMV3
{
    // Ensures maximum call limit is not reached in 1 minute time span (limit for Workflowmax)
    public class RequestThrottler
    {
        /// <summary>
        /// One process-wide instance, so every API client counts against the same quota.
        /// </summary>
        private static readonly RequestThrottler _instance = new RequestThrottler();

        private const int MAX_NUMBER_OF_REQUESTS_PER_TIME_SPAN = 60; // max number of API calls can be made in Workflowmax during a time span (currently 60 seconds/1 minute)

        /// <summary>
        /// Calls admitted in the current window; it is set to 1, not 0, when a window opens because
        /// the call that opens it is counted too.
        /// </summary>
        private int _current_request_number_per_minute = 0;
        private readonly object _lock = new object(); // locks over current request number and time between last full period
        /// <summary>
        /// MinValue makes the first call see an elapsed time far above 60 seconds, so the first
        /// call always opens the first window.
        /// </summary>
        private DateTime _start_of_last_minute_period = DateTime.MinValue;

        /// <summary>
        /// Singleton instance of a RequestThrottler.
        /// </summary>
        public static RequestThrottler Instance { get { return _instance; } }

        // Private constructor to prevent more instances being made
        private RequestThrottler()
        {
            
        }

        // checks current request number against max allowed, returns if ok, otherwise pauses until next time span period
        // should be synchronous
        public void AllowNewRequest()
        {
            // The whole check runs under the lock, including the sleep below, so callers are never
            // admitted concurrently.
            lock (_lock)
            {
                // how much time between last full time period
                // Fractional seconds; the reset test is strict, so a window lasts just over 60
                // seconds before it resets.
                double time_since_period = (DateTime.UtcNow - _start_of_last_minute_period).TotalSeconds;

                //reached minute period, so reset numbers
                if (time_since_period > 60)
                {
                    _start_of_last_minute_period = DateTime.UtcNow; // start of new minute
                    _current_request_number_per_minute = 1;
                    return;
                }

                // else we are still in minute period so check
                if(_current_request_number_per_minute < MAX_NUMBER_OF_REQUESTS_PER_TIME_SPAN)
                {
                    _current_request_number_per_minute++;
                    return;
                }

                // else need to wait the remainder of the minute until we are in new period again
                int time_to_wait_until_new_minute_starts = MAX_NUMBER_OF_REQUESTS_PER_TIME_SPAN - (int) Math.Floor(time_since_period);

                //wait until new period
                if(time_to_wait_until_new_minute_starts > 0)
                {
                    // Sleeping while holding the lock makes every other caller queue behind this
                    // one, and they all resume in the new window. Example: the 61st call at 42.7 s
                    // elapsed gives floor 42 and a wait of 60 − 42 = 18 s, then this call becomes
                    // the first of the new window.
                    Thread.Sleep(time_to_wait_until_new_minute_starts * 1000);
                }

                // then set to new period
                _start_of_last_minute_period = DateTime.UtcNow; // start of new minute
                _current_request_number_per_minute = 1;
            }

        }

    }
}
