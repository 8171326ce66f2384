/*
 * A ticket advertisement that carries only a text string and is converted to and from JSON under
 * the key "text".
 */
using Commons.Utils;
using FiscalCore.Core.Commons;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace FiscalCore.Core.DTO
{
    public class RenvoNexTicketAd
    {
        public string Text { get; set; }

        public JObject ToJSON()
        {
            var result = new JObject()
            {
                ["text"] = Text
            };

            return result;
        }
        public static RenvoNexTicketAd FromJSON(JObject data)
        {
            try
            {
                // A missing or null "text" key gives an empty string, not null. A null data object
                // throws inside the try block, so the method returns null.
                return new RenvoNexTicketAd()
                {
                    Text = data["text"]?.ToString() ?? string.Empty,
                };
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
