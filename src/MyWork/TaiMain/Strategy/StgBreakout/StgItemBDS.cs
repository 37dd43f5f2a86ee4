/*
 * Gives one breakout sub-item its entry targets and exit prices, derived from its 基準價, 進場價 and 極值
 * and from its parent StgBDS's string settings through ClsUtil. Every level returns 0 when the
 * item has no StgBDS parent, and the exit levels also return 0 unless the item is long or short.
 */
using System.ComponentModel;
using Newtonsoft.Json;

namespace calbeTia
{
    public class StgItemBDS : StgItemBase
    {
        /// <summary>
        /// Parent strategy as StgBDS, null when xStg is some other type.
        /// </summary>
        [Browsable(false), JsonIgnore]
        public StgBDS stg => xStg as StgBDS;

        private decimal _基準價;
        public decimal 基準價
		{
            get => _基準價;
            set {
                if (_基準價 != value)
                {
                    _基準價 = value;
                }
            }
        }
        /// <summary>
        /// Long and short entry targets sit above and below 基準價 by the 多進場 and 空進場 offsets.
        /// </summary>
        public decimal 目標多 => stg == null ? 0 : 基準價 + ClsUtil.PctOrPt(基準價, stg.多進場);
        public decimal 目標空 => stg == null ? 0 : 基準價 - ClsUtil.PctOrPt(基準價, stg.空進場);

        private int _停損次數;
        public int 停損次數
		{
			get => _停損次數;
            set
			{
                if (_停損次數 != value)
                {
                    _停損次數 = value;
                }
            }
        }
		/// <summary>
		/// Stop-loss sits below 進場價 for longs and above it for shorts.
		/// </summary>
		public decimal 停損價 {
            get {
                if (stg == null) return 0;
                switch (狀態)
                {
                    case enum狀態.作多: return 進場價 - ClsUtil.PctOrPtR(進場價, stg.停損比);
                    case enum狀態.作空: return 進場價 + ClsUtil.PctOrPtR(進場價, stg.停損比);
                }
                return 0;
            }
        }

        private decimal _極值;
		public decimal 極值 {
            get => _極值;
            set {
                if (_極值 != value)
                {
                    _極值 = value;
                }
            }
        }
        /// <summary>
        /// Price that arms the trailing stop, on the profitable side of 進場價.
        /// </summary>
        public decimal 啟動移停價 {
            get {
                if (stg == null) return 0;
                switch (狀態)
                {
                    case enum狀態.作多: return 進場價 + ClsUtil.PctOrPtR(進場價, stg.啟動移停比);
                    case enum狀態.作空: return 進場價 - ClsUtil.PctOrPtR(進場價, stg.啟動移停比);
                }
                return 0;
            }
        }

        /// <summary>
        /// Trails 極值 by 移停拉回比 back toward the entry side; it stays 0 until 極值 is set.
        /// </summary>
        public decimal 移停拉回價 {
            get {
                if (stg == null) return 0;
                if (極值 == 0) return 0;
                switch (狀態)
                {
                    case enum狀態.作多: return 極值 - ClsUtil.PctOrPtR(極值, stg.移停拉回比);
                    case enum狀態.作空: return 極值 + ClsUtil.PctOrPtR(極值, stg.移停拉回比);
                }
                return 0;
            }
        }
        /// <summary>
        /// Take-profit level, also the price of the limit order that DoLimitProfitOrder places.
        /// </summary>
        public decimal 直接停利價 {
            get {
                if (stg == null) return 0;
                switch (狀態)
                {
                    case enum狀態.作多: return 進場價 + ClsUtil.PctOrPtR(進場價, stg.直接停利比);
                    case enum狀態.作空: return 進場價 - ClsUtil.PctOrPtR(進場價, stg.直接停利比);
                }
                return 0;
            }
        }
    }
}
