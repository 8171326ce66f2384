/*
 * Describes a smart-card reader and the fiscal module number tied to it, for output as JSON.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FiscalCore.Core.DTO
{
    public class SmartCardInfoDTO
    {
        public SmartCardInfoDTO(string readerName, string fmNumber)
        {
            ReaderName = readerName;
            // Options is built once here; later changes to FmNumber do not reach it, and ToJSON
            // writes only Options, not FmNumber itself.
            Options = new JObject
            {
                ["fmNumber"] = fmNumber
            };
            FmNumber = fmNumber;
        }

        public string ReaderName { get; set; }

        public JObject Options { get; }

        public string FmNumber { get; set; }

        public JObject ToJSON()
        {
            JObject json = new JObject();
            json["readerName"] = ReaderName;
            json["options"] = Options;
            return json;
        }
    }
}
