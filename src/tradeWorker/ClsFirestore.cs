/*
 * Loads this worker's configuration from Firestore into the Global objects and writes records
 * back. LoadWorkerData reads the worker's StgPool document and takes from it the account name. It
 * then loads, in order, the shared Setting, that Account, and the strategy described in the
 * StgPool document, which ends up as Global.workStrategy. StoreToDb performs merge writes with a
 * bounded number of retries.
 */
using Google.Cloud.Firestore;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace calbeTia
{
    public class ClsFirestore
    {
        public FirestoreDb db;

        public void Initialize()
        {
            db = FirestoreDb.Create("galroza-server");
        }

        /// <summary>
        /// Throws if the key is absent. Values are converted with the invariant culture, so a
        /// stored string such as "1.5" parses the same on every machine locale.
        /// </summary>
        public static T Get<T>(Dictionary<String, Object> dict, String key)
        {
            return (T)Convert.ChangeType(dict[key], typeof(T), CultureInfo.InvariantCulture);
        }

        public async Task LoadWorkerData(String workerId)
        {
            DocumentReference documentRef = db.Collection("StgPool").Document(workerId);
            DocumentSnapshot doc = await documentRef.GetSnapshotAsync();

            if (!doc.Exists)
            {
                // print ERROR ...
                Global.Error("Cannot find stgid " + workerId + " in DB StgPool.");
            }

            // The StgPool document's "account" field names the document to read from the Account
            // collection.
            String name = ClsUtil.FSGetString(doc, "account", "");

            // setting 
            await LoadSettingData();

            // account
            await LoadAccountData(name);

            // strategy
            await LoadStrategyData(doc);
        }

        public async Task LoadSettingData()
        {
            DocumentReference documentRef = db.Collection("Config").Document("Setting");
            DocumentSnapshot doc = await documentRef.GetSnapshotAsync();

            if (!doc.Exists)
            {
                // print ERROR ...
                Global.Error("Cannot find Setting in DB Config.");
            }
            ClsSetting setting = Global.setting;
            setting.LoadDocument(doc);

            Global.AddInfo("Setting: ");

            Global.AddInfo($"  unitBTC: {setting.unitSize.BTC}");
            Global.AddInfo($"  unitETH: {setting.unitSize.ETH}");
            Global.AddInfo($"  unitBNB: {setting.unitSize.BNB}");
            Global.AddInfo($"  leverage: {setting.leverage}");
            Global.AddInfo($"  keepDays: {setting.keepDays}");
        }

        public async Task LoadAccountData(string account)
        {
            DocumentReference documentRef = db.Collection("Account").Document(account);
            DocumentSnapshot doc = await documentRef.GetSnapshotAsync();

            if (!doc.Exists)
            {
                // print ERROR ...
                Global.Error("Cannot find account " + account + " in Account.");
            }
            ClsAccount acc = Global.account;
            // 成功取得 account 記錄
            acc.LoadDocument(doc);

            // Keys of 12 or more characters are logged as their first 6 and last 6 characters
            // around ten asterisks. For example, a 20-character key shows 12 of its characters.
            // Shorter keys log blank, and the secret itself is never logged, only asterisks.
            string apikey = acc.APIKey.Length < 12 ? "" : acc.APIKey.Substring(0, 6) + "**********" + acc.APIKey.Substring(acc.APIKey.Length - 6);
            string secret = acc.Secret.Length < 12? "" : "**********";
            Global.AddInfo("Account:");
            Global.AddInfo("  Broker: " + acc.Broker);
            Global.AddInfo("  APIKey: " + apikey);
            Global.AddInfo("  Secret: " + secret);
            Global.AddInfo("  BaseCoin: " + acc.BaseCoin);
            Global.AddInfo("  email: " + acc.email);
            Global.AddInfo("  會員: " + acc.會員);
        }

        public async Task LoadStrategyData(DocumentSnapshot doc)
        {
            // The StgPool document must carry a "stg" map whose "策略" entry names the strategy for
            // StgBase.CreateStrategy. The whole document is then handed to that strategy's
            // LoadDocument.
            Dictionary<string, object> stmap = doc.GetValue<Dictionary<string, object>>("stg");
            Global.Assert(stmap != null, "Cannot find stg in DB StgPool");
            Global.Assert(stmap.ContainsKey("策略"), "Cannot find stg/策略 in DB StgPool");
            string name = stmap["策略"] as String;
            StgBase stg = StgBase.CreateStrategy(name);
            Global.Assert(stg != null, "Cannot create stg '" + name + "'");

            stg.LoadDocument(doc);
            Global.workStrategy = stg;
            // Limit orders are enabled only when the strategy supports them and its 模式 is "實單";
            // any other mode leaves them off.
            Global.limitOrderEnabled = stg.IsLimitEnabled() && stg.模式=="實單";
            await Task.Delay(0);
        }

        /// <summary>
        /// maxRetry is the total number of attempts, with 1 second between them. For example,
        /// maxRetry=3 gives up to three writes and rethrows the third failure. A maxRetry of 0 or
        /// less writes nothing and returns normally. MergeAll keeps document fields not present in
        /// data.
        /// </summary>
        internal async Task StoreToDb(DocumentReference doc, Dictionary<String, Object> data, int maxRetry)
        {
            while (maxRetry > 0)
            {
                try
                {
                    await doc.SetAsync(data, SetOptions.MergeAll);
                    break;
                }
                catch (Exception ex)
                {
                    maxRetry--;
                    Global.AddInfo($"StoreDb failed (retry={maxRetry}). Exception: {ex.Message}.");
                    if (maxRetry == 0) throw;
                    await Task.Delay(1000);
                }
            }
        }
    }
}
