/*
 * Holds the 50th, 95th and 99th percentile durations as settable properties.
 */
using System;

namespace Sydario.IntelligentRouting.Utils
{
    public class Percentiles
    {
        public TimeSpan P50 { get; set; }
        public TimeSpan P95 { get; set; }
        public TimeSpan P99 { get; set; }
    }
}
