/*
 * Holds a named user metric with a divisor.
 */
using System;

namespace Elreto.Core
{
    public class CustomMetric
    {
        /// <summary>
        /// Each new instance gets a fresh id.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = "Custom Metric";
        public double Divisor { get; set; } = 1000.0;
    }
}
