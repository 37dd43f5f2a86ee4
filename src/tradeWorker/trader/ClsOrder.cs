/*
 * Order request; the sign of qty gives the side, and its magnitude gives the size.
 */
using System;

namespace calbeTia
{
    public class ClsOrder
    {
        public String coin; // TradeCoin
        public String basecoin;
        public decimal qty;
        public decimal price;
        public String orderId;
    }
}
