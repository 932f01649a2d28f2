/*
 * Gives the whole seconds from 1970-01-01 to the given time, with fractions dropped; the time's
 * Kind is ignored, so there is no shift to UTC.
 */
using System;

namespace CloudConnect.Utility
{
    public class Times
    {
        /// <summary>
        /// whole seconds since 1970-01-01
        /// </summary>
        public static long GetTimestamp(DateTime time)
        {
            return (long)(time - new DateTime(1970, 1, 1)).TotalSeconds;
        }
    }
}
