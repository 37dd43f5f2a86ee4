/*
 * Payload serialized to JSON by ClsMonitor, published for statuses and written to disk for quotes;
 * all members except position are plain values set by the sender.
 */
namespace calbeTia
{
    public class ClsPackage
    {
        public string id { get; set; }
        public string server { get; set; }
        
        public string timestamp { get; set; }

        public string action { get; set; }
        public string status { get; set; }
        /// <summary>
        /// Getter-only and read at serialization time, so each package carries the strategy's
        /// current 總口數, or 0 without a strategy.
        /// </summary>
        public decimal position {
            get
            {
                StgBase stg = Global.workStrategy;
                if (stg == null)
                    return 0;
                return stg.總口數;
            }
        }
        public decimal capital { get; set;  }

        public string messsage { get; set; }
        public double value { get; set; }
        public QuoteEntry qe { get; set; }
    }
}
