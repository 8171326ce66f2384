/*
 * Holds the network settings (OFD address and port, REST and receipt addresses, receipt web site,
 * FFD version) and converts them to and from a Json.NET JObject. ToJSON writes the same six keys
 * that FromJSON reads, so a saved object loads back with the same values.
 */
using System;
using Commons.Utils;
using Newtonsoft.Json.Linq;

namespace Commons.DTO
{
    public class NetworkConfig
    {
        public NetworkConfig(string ofdAddress, string ofdPort, string restURL, string receiptUrl, string receiptWebSite, int ffdVersion)
        {
            OfdAddress = ofdAddress;
            OfdPort = ofdPort;
            RestUrl = restURL;
            ReceiptUrl = receiptUrl;
            ReceiptWebSite = receiptWebSite;
            FFDVersion = ffdVersion;
        }

        public string OfdAddress { get; set; }
        public string OfdPort { get; set; }
        public string RestUrl { get; set; }
        
        public string ReceiptUrl { get; set; }
        
        public string ReceiptWebSite { get; set; }

        public int FFDVersion { get; set; }
        
        public JObject ToJSON()
        {
            return new JObject()
            {
                ["ofdAddress"] = OfdAddress,
                ["ofdPort"] = OfdPort,
                ["restURL"] = RestUrl,
                ["receiptUrl"] = ReceiptUrl,
                ["receiptWebSite"] = ReceiptWebSite,
                ["ffdVersion"] = FFDVersion
            };
        }

        /// <summary>
        /// Any exception thrown while reading the keys or building the object yields null rather
        /// than a partial object. A missing ffdVersion key is not an error and gives 100.
        /// </summary>
        public static NetworkConfig? FromJSON(JObject source)
        {
            try
            {
                return new NetworkConfig(source.getString("ofdAddress"),
                    source.getString("ofdPort"),
                    source.getString("restURL"),
                    source.getString("receiptUrl"),
                    source.getString("receiptWebSite"),
                    source.ContainsKey("ffdVersion") ? source.getInt("ffdVersion") : 100);
            }
            catch (Exception e)
            {
                return null;
            }
        }
    }
}
