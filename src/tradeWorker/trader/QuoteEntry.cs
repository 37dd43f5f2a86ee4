/*
 * One trade-price tick passed from a quote stream to the strategy.
 */
using System;

namespace calbeTia
{
    public class QuoteEntry
    {
        public DateTime timestamp;
        public string symbol;
        public decimal price;
    }
}
