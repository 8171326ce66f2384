/*
 * Holds one invoice line (name, optional article, price, quantity, total and a calculation type)
 * and converts it to and from a JSON object with lower-camel keys. ToJSON writes article only when
 * it is non-empty. FromJSON sets CalcType to 0 and leaves Article null when their keys are absent,
 * so an item without them keeps the same values after a round trip.
 */
using Commons.Utils;
using Newtonsoft.Json.Linq;

namespace Commons.Payments
{
    public class InvoiceItem
    {
        public InvoiceItem() { }

        public InvoiceItem(string name, decimal price, decimal quantity, decimal total, int calcType = 0, string article = null)
        {
            Name = name;
            Article = article;
            Price = price;
            Quantity = quantity;
            Total = total;
            CalcType = calcType;
        }

        public string Name { get; set; }

        public string Article { get; set; }
        public decimal Price { get; set; }
        public decimal Quantity { get; set; }
        /// <summary>
        /// Total is stored as given; neither the constructor nor FromJSON derives it from Price
        /// times Quantity.
        /// </summary>
        public decimal Total { get; set; }
        public int CalcType { get; set; }

        public JObject ToJSON()
        {
            JObject json = new JObject
            {
                ["name"] = Name,
                ["price"] = Price,
                ["quantity"] = Quantity,
                ["total"] = Total,
                ["calcType"] = CalcType
            };
            if (!string.IsNullOrEmpty(Article))
                json["article"] = Article;
            return json;
        }

        public static InvoiceItem FromJSON(JObject json)
        {
            var res = new InvoiceItem
            {
                Name = Helper.getString(json, "name"),
                Price = Helper.getDecimal(json, "price"),
                Quantity = Helper.getDecimal(json, "quantity"),
                Total = Helper.getDecimal(json, "total"),
                CalcType = json.ContainsKey("calcType") ? Helper.getInt(json, "calcType") : 0
            };

            if(json.ContainsKey("article"))
                res.Article = Helper.getString(json, "article");
            return res;
        }
    }
}
