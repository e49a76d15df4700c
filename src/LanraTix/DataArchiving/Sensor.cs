/*
 * Holds a sensor's name, the range of its timestamps and values, and its point count, as parsed
 * from archive XML.
 */
using System;

namespace LanraTix.DataArchiving
{
    public class Sensor
    {
        public string Name { get; set; }
        public DateTime MinimumTimestamp { get; set; }
        public DateTime MaximumTimestamp { get; set; }
        public double MinimumValue { get; set; }
        public double MaximumValue { get; set; }
        public int NumberOfPoints { get; set; }
    }
}
