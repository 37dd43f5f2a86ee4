/*
 * Holds one trading account's fields, loaded from a Firestore document through
 * ClsUtil.LoadDocumentObject. The constructor sets Broker and BaseCoin before any document is
 * loaded. ClsAgent treats a Broker value of "ftx_binance" as the switch to Binance quotes.
 */
using Google.Cloud.Firestore;
using System;
using System.Collections.Generic;

namespace calbeTia
{
    [FirestoreData]
    public class ClsAccount
    {
        public string 會員 { get; set; }
        public string email { get; set; }
        public string APIKey { get; set; }
        public string Secret { get; set; }
        public string Broker { get; set; }
        public string BaseCoin { get; set; }

        public ClsAccount()
        {
            Broker = "binance";
            BaseCoin = "USDT"; // 只能支援 USDT
        }
        public void LoadDocument(DocumentSnapshot doc)
        {
            Dictionary<String, object> dict = doc.ToDictionary();
            ClsUtil.LoadDocumentObject(this, dict);
        }
    }
}
