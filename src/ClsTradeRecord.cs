/*
 * One trade of a strategy, kept in its trade list, logged as a one-line summary and converted into
 * a plain dictionary for storage.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

namespace calbeTia
{
    public class ClsTradeRecord
    {
        public int 編號 { get; set; }
        public string 模式 { get; set; }
        public int 子策略 { get; set; }
        public string 時間 { get; set; }
        public string OrderId { get; set; }
        public string 動作 { get; set; }
        public decimal 口數 { get; set; }
        public string 幣別 { get; set; }
        public string 基礎貨幣 { get; set; }
        public decimal 數量 { get; set; }
        public decimal 價格 { get; set; }
        public decimal 成交價 { get; set; }
        /// <summary>
        /// Excluded from every JSON conversion, including getDbObject.
        /// </summary>
        [JsonIgnore]
        public decimal 部分成交量 { get; set; }
        public string 成交方式 { get; set; }
        public string 狀態 { get; set; }

        // 輔助函式
        internal void AddInfo()
        {
            string m = Global.workStrategy?.模式 ?? "";
            // Logs, for example, "### [實單] BUY 3(0.3) ETHUSDT@2000"; the bracketed mode comes from
            // the global strategy, not from this record's 模式.
            Global.AddInfo($"### [{m}] {動作} {口數}({數量}) {幣別}{基礎貨幣}@{價格}");
        }

        internal object getDbObject()
        {
            string json = JsonConvert.SerializeObject(this);
            // Round-trips through JSON; with Newtonsoft defaults, decimals come back as double and
            // whole numbers as long.
            return JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
        }
    }
}
