/*
 * Shared helpers: reading Firestore fields with defaults, copying a Firestore map onto an object's
 * public properties by reflection, converting millisecond timestamps, turning percent-or-points
 * strings into amounts, snapping values to a step, and sending a text notification over HTTP.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Google.Cloud.Firestore;

namespace calbeTia
{
    internal class ClsUtil
    {
        /// <summary>
        /// A missing field yields defval; FSGetBoolean behaves the same way.
        /// </summary>
        internal static string FSGetString(DocumentSnapshot doc, string field, string defval = "")
        {
            if (doc.ContainsField(field))
                return doc.GetValue<string>(field);
            return defval;
        }

        internal static bool FSGetBoolean(DocumentSnapshot doc, string field, bool defval = false)
        {
            if (doc.ContainsField(field))
                return doc.GetValue<bool>(field);
            return defval;
        }

        /// <summary>
        /// Null or empty values are skipped unless incEmpty is set, in which case the key is
        /// written even when the value is null.
        /// </summary>
        internal static void FSSetStringValue(Dictionary<string, Object> obj, string field, string value, bool incEmpty)
        {
            if (string.IsNullOrEmpty(value) && !incEmpty)
                return;
            obj[field] = value;
        }

        public static void LoadDocumentObject(object obj, Dictionary<string, object> umap)
        {
            // Only public instance properties take part; keys with no matching writable property,
            // and public fields, are skipped.
            PropertyInfo[] props = obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (var pi in props)
            {
                if (umap.ContainsKey(pi.Name) && pi.CanWrite)
                {
                    try
                    {
                        SetPropertyValue(obj, pi, umap[pi.Name]);
                    }
                    catch (Exception ex)
                    {
                        // A value that fails to convert is logged, and the remaining properties
                        // are still loaded.
                        Global.AddInfo($"Failed set property {umap[pi.Name]} to {pi.Name}. Exception: {ex.Message}");
                    }
                }
            }
        }

        public static void SetPropertyValue(object obj, PropertyInfo pi, object value)
        {
            Type t = pi.PropertyType;

            if (t.IsEnum)
            {
                try
                {
                    // Enums are read by name; a non-string value or an unknown name falls back to
                    // the enum's 0 value.
                    value = Enum.Parse(t, value as string);
                }
                catch
                {
                    value = Enum.ToObject(t, 0);
                }
            }
            else
            {
                // Firestore numbers arrive as long or double and are converted to the property
                // type, for example 5L to int 5 or 0.25 to decimal. A null for a value type
                // throws, and the caller logs it.
                value = Convert.ChangeType(value, t);
            }
            pi.SetValue(obj, value);
        }

        // From millisecond to DateTime
        internal static DateTime TimestampToDateTime(long timestamp)
        {
            // The offset's DateTime is the UTC clock time with Kind Unspecified.
            return DateTimeOffset.FromUnixTimeMilliseconds(timestamp).DateTime;
        }

        public static decimal PctOrPt(decimal price, string ratio_or_point)
        {
            // A trailing % makes the value a percentage of price: price 2000 with "5%" gives 100.
            // Otherwise the text is the amount itself, so "30" gives 30. An empty string throws
            // from Last().
            if (ratio_or_point.Last() == '%')
            {
                decimal pct = Decimal.Parse(ratio_or_point.Substring(0, ratio_or_point.Length - 1));
                return price * pct / 100;
            }
            else
            {   
                return Decimal.Parse(ratio_or_point);
            }
        }

        public static decimal PctOrPtR(decimal price, string ratio_or_point)
        {
            decimal precision = 1.0M;

            decimal x = PctOrPt(price, ratio_or_point);

            // precision is 1, so the result is rounded to a whole number with banker's rounding:
            // price 1234 with "1.5%" gives 18.51, then 19.
            return Math.Round(x/precision) * precision;
        }

        public static decimal Round(decimal d, decimal minPoint)
        {
            // Snaps to the nearest multiple of minPoint, with midpoints going to even: 123.456
            // with 0.01 gives 12345.6, then 12346, then 123.46. A minPoint of 0 throws
            // DivideByZeroException.
            return Math.Round(d / minPoint) * minPoint;
        }

        public static decimal Ceiling(decimal d, decimal minPoint)
        {
            // Snaps up: 0.123 with 0.1 gives 1.23, then 2, then 0.2.
            return Math.Ceiling(d / minPoint) * minPoint;
        }

        public static decimal Floor(decimal d, decimal minPoint)
        {
            // Snaps down: 0.123 with 0.1 gives 0.1.
            return Math.Floor(d / minPoint) * minPoint;
        }

        public static async Task TeleString(string info)
        {
            try {
                string url = "https://script.google.com/macros/s/" +
                            "YOUR_SCRIPT_ID";
                url += "/exec?say=";
                // The worker tag and server id are prefixed, and the whole text is percent-escaped
                // into the say query parameter.
                url += Uri.EscapeDataString($"[worker-{Global.auth.workerId}] {Global.auth.serverId} {info}");

                using (var client = new HttpClient())
                {
                    HttpResponseMessage result = await client.GetAsync(url);
                    // Only the status code is logged; any exception, including a network failure,
                    // is logged below and not rethrown.
                    Global.AddInfo($"Send CyperBot: {result.StatusCode}");
                }
            }
            catch (Exception ex)
            {
                Global.AddInfo("TeleString failed. Exception: " + ex.Message);
            }
        }
    }
}
