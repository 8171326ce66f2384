/*
 * Models a payment request (who raised it via Source and Type, what it covers via Items and
 * Amount, how it is shown via Qr and BitmapQr) together with the PaymentTransaction records paid
 * against it, and converts it to and from Newtonsoft JObjects. The public constructor starts a
 * fresh invoice whose Id, OrderId and DbId all come from one new Guid. FromJSON rebuilds a stored
 * invoice through the private constructor and then derives IsFinished from Status. Setting Amount
 * also recomputes AmountInt, which CacheId embeds. AddTransaction appends under a private lock,
 * and equality and hashing rest on DbId alone.
 */
using Commons.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Commons.Payments
{
    public class Invoice
    {
        /// <summary>
        /// Backing fields for Amount. Both are written only in the Amount setter, so amountInt
        /// reflects the last decimal assigned and stays zero on an instance whose Amount was never
        /// set.
        /// </summary>
        private decimal amount;
        private BigInteger amountInt;
        /// <summary>
        /// Guards AddTransaction's create-if-null and append; only that method takes it.
        /// </summary>
        private readonly object dataLock = new object();

        /// <summary>
        /// Defaults to an empty array rather than null, so ToJSON's projection has something to
        /// enumerate when nothing else assigned it.
        /// </summary>
        public InvoiceItem[] Items { get; set; } = new InvoiceItem[0];

        public List<PaymentTransaction> Transactions { get; set; } = new List<PaymentTransaction>();

        private Invoice()
        {
            // for deserialization
        }

        /// <summary>
        /// The three identifiers share one Guid string, which makes LogId print only the Id until
        /// DbId is reassigned. A null sourceData becomes an empty object, so SourceData is non-null
        /// after this constructor. Status, IsFinished and IsReusable keep their defaults.
        /// </summary>
        public Invoice(string source, string type, InvoiceItem[] items, DateTime date, decimal amount, JObject sourceData = null)
        {
            Id = Guid.NewGuid();
            OrderId = Id.ToString();
            DbId = Id.ToString();
            Source = source;
            Type = type;
            Items = items;
            Date = date;
            Amount = amount;
            SourceData = sourceData ?? new JObject();
        }

        public Guid Id { get; set; }

        public string OrderId { get; set; }

        public string ExternalId { get; set; }

        public string DbId { get; set; }

        public string Description { get; set; }

        public DateTime Date { get; set; }

        public int TtlInSeconds { get; set; }

        /// <summary>
        /// Uses ExternalId when set, otherwise OrderId, followed by AmountInt. With ExternalId null
        /// and OrderId "abc" it is "p_abc_" followed by AmountInt's digits, so changing Amount
        /// yields a different key.
        /// </summary>
        public string CacheId
        {
            get
            {
                return "p_" + (ExternalId ?? OrderId) + "_" + AmountInt;
            }
        }

        public decimal Amount
        {
            get
            {
                return amount;
            }
            set
            {
                amount = value;
                // Recomputed on every assignment so AmountInt never lags behind Amount; it reads
                // back through the getter, which returns the value just stored.
                amountInt = Helper.createMoney(Amount);
            }
        }

        public BigInteger AmountInt
        {
            get
            {
                return amountInt;
            }
        }

        public String Source { get; set; }

        public String Type { get; set; }

        public Boolean IsReusable { get; set; }

        public String Qr { get; set; }

        public string BitmapQr { get; set; }

        public JObject SourceData { get; set; }

        public string CallbackUrl { get; set; }

        public PaymentOperationStatus Status { get; set; }

        public String Reason { get; set; }

        public Boolean IsFinished { get; set; }

        /// <summary>
        /// Records the outcome only for non-reusable invoices. On a reusable one the call does
        /// nothing, so Status, Reason and IsFinished stay as they were.
        /// </summary>
        public void Finish(PaymentOperationStatus status, String reason)
        {
            if (!IsReusable)
            {
                Status = status;
                IsFinished = true;
                Reason = reason;
            }
        }

        /// <summary>
        /// A TtlInSeconds of zero or less means the invoice never expires. Otherwise the comparison
        /// is strict: with Date at 12:00:00 and a TTL of 300, it is still valid at exactly 12:05:00
        /// and expired at any later instant.
        /// </summary>
        public Boolean IsExpired(DateTime now)
        {
            if (TtlInSeconds > 0)
            {
                return Date.AddSeconds(TtlInSeconds) < now;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Reason and IsFinished are not written; FromJSON restores IsFinished from the status
        /// value.
        /// </summary>
        public JObject ToJSON(bool includeTransactions = false)
        {
            JObject obj = new JObject
            {
                ["source"] = Source,
                ["type"] = Type,
                ["id"] = Id.ToString(),
                ["orderId"] = OrderId,
                ["dbId"] = DbId,
                ["description"] = Description,
                ["status"] = Status.ToString(),
                ["date"] = Helper.toUnixTimestamp(Date),
                ["ttlInSeconds"] = TtlInSeconds,
                ["isReusable"] = IsReusable,
                ["amount"] = Amount,
                ["items"] = new JArray(Items.Select(x => x.ToJSON())),
                ["callbackUrl"] = CallbackUrl,
                ["sourceData"] = SourceData,
                ["qr"] = Qr,
                ["bitmapQr"] = BitmapQr,
                ["externalId"] = ExternalId
            };
            // Transactions are serialized with includeInvoice false, so each entry does not embed
            // another copy of this invoice.
            if (Transactions != null && includeTransactions)
            {
                obj["transactions"] = new JArray(Transactions.Select(t => t.ToJSON(false)));
            }
            return obj;
        }

        /// <summary>
        /// Returns null for null input. Optional keys fall back to defaults: dbId to the id string,
        /// description to empty, ttlInSeconds to 0, isReusable to false, and callbackUrl, qr and
        /// bitmapQr to null. Guid.Parse throws if "id" is not a valid GUID.
        /// </summary>
        public static Invoice FromJSON(JObject json)
        {
            if (json == null)
            {
                return null;
            }

            Invoice invoice = new Invoice()
            {
                Id = Guid.Parse(Helper.getString(json, "id")),
                OrderId = Helper.getString(json, "orderId"),
                DbId = json.ContainsKey("dbId") ? Helper.getString(json, "dbId") : Helper.getString(json, "id"),
                Description = json.ContainsKey("description") ? Helper.getString(json, "description") : string.Empty,
                Source = Helper.getString(json, "source"),
                Type = Helper.getString(json, "type"),
                Status = Helper.ToEnum<PaymentOperationStatus>(Helper.getString(json, "status")),
                CallbackUrl = json.ContainsKey("callbackUrl") ? Helper.getString(json, "callbackUrl") : null,
                IsReusable = json.ContainsKey("isReusable") && Helper.getBool(json, "isReusable"),
                Date = Helper.unixTimestampToDate(Helper.getLong(json, "date")),
                TtlInSeconds = json.ContainsKey("ttlInSeconds") ? Helper.getInt(json, "ttlInSeconds") : 0,
                Amount = Helper.getDecimal(json, "amount"),
                Items = Helper.getArray(json, "items")
                .OfType<JObject>()
                .Select(InvoiceItem.FromJSON)
                .ToArray(),
                SourceData = Helper.getObject(json, "sourceData", true),
                Qr = json.ContainsKey("qr") ? Helper.getString(json, "qr") : null,
                BitmapQr = json.ContainsKey("bitmapQr") ? Helper.getString(json, "bitmapQr") : null
            };

            if (json.ContainsKey("externalId"))
            {
                invoice.ExternalId = Helper.getString(json, "externalId");
            }
            if (json.ContainsKey("bitmapQr"))
            {
                invoice.BitmapQr = Helper.getString(json, "bitmapQr");
            }
            // Restored transactions are not linked back to this invoice. Each one's Invoice is
            // null unless its entry has an "invoice" key, which ToJSON does not write, and even
            // then it is a separate instance. Without this key, Transactions stays the
            // initializer's empty list.
            if (json.ContainsKey("transactions"))
            {
                var transactions = Helper.getArray(json, "transactions").OfType<JObject>().Select(PaymentTransaction.FromJSON).ToList();
                invoice.Transactions = transactions;
            }
            // Any status other than New counts as finished, whether or not the invoice is
            // reusable.
            invoice.IsFinished = invoice.Status != PaymentOperationStatus.New;

            return invoice;
        }

        public JObject ToStatus()
        {
            // A null Transactions list yields an empty array rather than a missing key.
            JArray transactions = Transactions == null ? new JArray() : new JArray(Transactions.Select(t => t.ToStatus()));
            JObject obj = new JObject {
                ["id"] = Id.ToString(),
                ["status"] = Status.ToString(),
                ["reason"] = Reason,
                ["transactions"] = transactions
            };
            return obj;
        }

        public JObject ToQrInfo()
        {
            JObject obj = new JObject {
                ["type"] = Type,
                ["qr"] = Qr,
                ["bitmapQr"] = BitmapQr
            };
            return obj;
        }

        public PaymentTransaction AddTransaction(String id, String paymentType, String paymentSystemId, DateTime date, String receipt = null)
        {
            // Records a payment for the full invoice Amount.
            return AddTransaction(id, paymentType, paymentSystemId, date, Amount, receipt);
        }

        public PaymentTransaction AddTransaction(String id, String paymentType, String paymentSystemId, DateTime date, decimal amount, String receipt = null)
        {
            // The lock makes the null check, list creation and Add one step. Concurrent calls here
            // therefore neither replace a list another call just filled nor add to it at the same
            // time.
            lock (dataLock)
            {
                if (Transactions == null)
                {
                    Transactions = new List<PaymentTransaction>();
                }
                // The transaction keeps a reference to this invoice. Its constructor lowercases
                // the id and type strings.
                PaymentTransaction transaction = new PaymentTransaction(this, id, paymentType, paymentSystemId, date, amount)
                {
                    Receipt = receipt
                };
                Transactions.Add(transaction);
                return transaction;
            }
        }

        public String LogId
        {
            get
            {
                // Returns Id alone while DbId equals Id's lowercase string form, as after the
                // public constructor, and "Id/DbId" otherwise. The comparison is ordinal and
                // case-sensitive, so a DbId holding the same GUID in upper case still produces the
                // long form.
                if (Id.ToString().Equals(DbId))
                {
                    return Id.ToString();
                }
                else
                {
                    return (Id + "/" + DbId);
                }
            }
        }

        protected bool Equals(Invoice other)
        {
            // Identity is DbId only; Id, amount and status are ignored. Two invoices with null
            // DbId compare equal.
            return DbId == other.DbId;
        }

        public override bool Equals(Object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // Requires the exact runtime type, so a subclass instance never equals a plain Invoice
            // even with the same DbId.
            if (obj.GetType() != this.GetType())
            {
                return false;
            }
            else
            {
                return Equals((Invoice)obj);
            }
        }

        public override int GetHashCode()
        {
            // Consistent with Equals: a null DbId hashes to 0. Because DbId is settable, changing
            // it on an invoice held as a hash set entry or dictionary key leaves it filed under
            // the old hash.
            return (DbId == null) ? 0 : DbId.GetHashCode();
        }
    }
}
