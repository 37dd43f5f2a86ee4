/*
 * Holds per-worker settings loaded from a Firestore document: leverage, keepDays and a per-coin
 * unit size used to turn lots into quantities.
 */
using System.Collections.Generic;

using Google.Cloud.Firestore;

namespace calbeTia
{
    public class ClsUnitSize
    {
        public decimal BTC { get; set; }
        public decimal ETH { get; set; }
        public decimal BNB { get; set; }
    }

    public class ClsSetting
    {
        /// <summary>
        /// This is a field, not a property, so LoadDocumentObject skips it; LoadDocument fills it
        /// from the nested unitSize map instead.
        /// </summary>
        public ClsUnitSize unitSize = new ClsUnitSize();

        public int leverage { get; set; }
        public int keepDays { get; set; }

        public void LoadDocument(DocumentSnapshot doc)
        {
            Dictionary<string, object> umap = doc.ToDictionary();

            ClsUtil.LoadDocumentObject(this, umap);

            // "as" yields null when the key is absent or not a map, leaving every unit size at 0.
            Dictionary<string,object> umap2 = umap.GetValueOrDefault("unitSize") as Dictionary<string, object>;
            if (umap2 != null)
                ClsUtil.LoadDocumentObject(unitSize, umap2);
        }

        public decimal GetUnit(string coin)
        {
            switch (coin)
            {
                case "BTC": return unitSize.BTC;
                case "ETH": return unitSize.ETH;
                case "BNB": return unitSize.BNB;
                // Global.Error starts program shutdown; 1.0 is returned meanwhile so the caller
                // can continue until the process exits.
                default:
                    Global.Error("Unsupported token " + coin + " in GetUnit.");
                    return 1.0M;
            }
        }
    }
}
