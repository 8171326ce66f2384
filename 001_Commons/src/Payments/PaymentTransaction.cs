/*
 * Represents one payment made against an Invoice: which payment type and system handled it, how
 * much was paid, when, and with what outcome, plus opaque provider data and a receipt. The public
 * constructor lowercases identifiers and marks the payment successful. FromJSON rebuilds a
 * transaction from stored JSON, filling only the keys present. Several JSON views serve different
 * consumers: ToJSON can embed the invoice, ToFullJSON adds the receipt, ToExternalJSON uses
 * another date format and invoice references, and ToStatus gives a status reply. Equality and
 * hashing use Id.
 */
using Commons.Utils;
using Newtonsoft.Json.Linq;
using System;

namespace Commons.Payments
{
    public class PaymentTransaction
    {
        /// <summary>
        /// Shared by every instance and writable; IsExpired compares against its current value.
        /// </summary>
        public static int EXPIRED_ATTEMPTS = 10;

        private PaymentTransaction()
        {
            // for deserialization
        }

        public PaymentTransaction(Invoice invoice, String id, String paymentType, String paymentSystemId, DateTime date, decimal amountPaid)
        {
            // Id, paymentType and paymentSystemId must be non-null, since each is lowercased here.
            // Title starts as the lowercased type and Status starts at Success, so a caller
            // recording a failure has to set Status afterwards.
            Id = id.ToLower();
            PaymentType = paymentType.ToLower();
            PaymentSystemId = paymentSystemId.ToLower();
            Title = PaymentType;
            this.Invoice = invoice;
            Date = date;
            AmountPaid = amountPaid;
            TransactionData = new JObject();
            Status = PaymentOperationStatus.Success;
        }

        public String Id { get; set; }

        public String FullId
        {
            get
            {
                // Combines type and id: type "card" with id "42" gives "card_42".
                return PaymentType + "_" + Id;
            }
        }

        public string ExternalId { get; set; }

        public String PaymentType { get; set; }

        public String PaymentSystemId { get; set; }

        public String Title { get; set; }

        /**
         * Invoice to which this transaction belongs
         */
        public Invoice Invoice { get; set; }

        public DateTime Date { get; set; }

        public PaymentOperationStatus Status { get; set; }

        public String Reason { get; set; }

        /**
         * Amount paid by user
         */
        public decimal AmountPaid { get; set; }

        /**
         * Payment-system dependent transaction data. No data structure can be prescribed
         */
        public JObject TransactionData { get; set; }

        /**
         * Payment system dependent receipt
         */
        public String Receipt { get; set; }

        public System.Numerics.BigInteger AmountPaidInt
        {
            get
            {
                // Computed on each read from AmountPaid, whereas Invoice stores its value when
                // Amount is set.
                return Helper.createMoney(AmountPaid);
            }
        }

        public int CallbackAttempts { get; set; }

        /**
         * Checks if too many callbacks failed for this transaction
         */
        public Boolean IsExpired()
        {
            // The comparison is strictly greater. With the limit at 10, ten failed callbacks are
            // still allowed and the eleventh makes the transaction expired.
            return CallbackAttempts > EXPIRED_ATTEMPTS;
        }

        /// <summary>
        /// By default embeds the invoice via ToJSON(false), which leaves out that invoice's
        /// transactions, so the two serializers never recurse into each other. Receipt is omitted
        /// here.
        /// </summary>
        public JObject ToJSON(bool includeInvoice = true)
        {
            JObject obj = new JObject
            {
                ["id"] = Id,
                ["type"] = PaymentType,
                ["paymentSystemId"] = PaymentSystemId,
                ["externalId"] = ExternalId,
                ["title"] = Title,
                ["date"] = Helper.toUnixTimestamp(Date),
                ["status"] = Status.ToString(),
                ["reason"] = Reason,
                ["amountPaid"] = AmountPaid,
                ["transactionData"] = TransactionData
            };

            if (Invoice != null && includeInvoice)
            {
                obj["invoice"] = Invoice.ToJSON(false);
            }
            return obj;
        }

        public JObject ToFullJSON()
        {
            // Includes the embedded invoice, because ToJSON is called with its default.
            JObject obj = ToJSON();
            obj["receipt"] = Receipt;

            return obj;
        }

        /// <summary>
        /// Here "source" carries the invoice's Type, not its Source, and the amount key is "amount"
        /// rather than "amountPaid". The date uses Helper.dateToUrlStringWithSeconds instead of a
        /// Unix timestamp. ExternalId and the receipt are left out.
        /// </summary>
        public JObject ToExternalJSON()
        {
            JObject obj = new JObject
            {
                ["id"] = Id,
                ["type"] = PaymentType,
                ["paymentSystemId"] = PaymentSystemId,
                ["title"] = Title,
                ["date"] = Helper.dateToUrlStringWithSeconds(Date),
                ["status"] = Status.ToString(),
                ["reason"] = Reason,
                ["amount"] = AmountPaid,
                ["transactionData"] = TransactionData
            };

            if (Invoice != null)
            {
                obj["source"] = Invoice.Type;
                obj["orderId"] = Invoice.OrderId;
            }
            return obj;
        }

        /// <summary>
        /// Only "id" is read unconditionally; other fields keep defaults when their key is missing.
        /// Values are taken as stored, without the lowercasing the public constructor applies. An
        /// absent "status" leaves the enum's default value rather than Success, and an "invoice"
        /// entry becomes a new Invoice instance.
        /// </summary>
        public static PaymentTransaction FromJSON(JObject json)
        {
            PaymentTransaction transaction = new PaymentTransaction
            {
                Id = Helper.getString(json, "id")
            };

            if (json.ContainsKey("amountPaid"))
            {
                transaction.AmountPaid = Helper.getDecimal(json, "amountPaid");
            }
            if (json.ContainsKey("date"))
            {
                transaction.Date = Helper.parseDate(json, "date");
            }
            if (json.ContainsKey("type"))
            {
                transaction.PaymentType = Helper.getString(json, "type");
            }
            if (json.ContainsKey("paymentSystemId"))
            {
                transaction.PaymentSystemId = Helper.getString(json, "paymentSystemId");
            }
            if (json.ContainsKey("title"))
            {
                transaction.Title = Helper.getString(json, "title");
            }
            else
            {
                // Same fallback as the constructor: the title defaults to the payment type, which
                // may itself be null here.
                transaction.Title = transaction.PaymentType;
            }
            if (json.ContainsKey("transactionData"))
            {
                transaction.TransactionData = Helper.getObject(json, "transactionData", true);
            }
            if (json.ContainsKey("invoice"))
            {
                transaction.Invoice = Invoice.FromJSON(Helper.getObject(json, "invoice", true));
            }
            if (json.ContainsKey("receipt"))
            {
                transaction.Receipt = Helper.getString(json, "receipt");
            }
            if (json.ContainsKey("externalId"))
            {
                transaction.ExternalId = Helper.getString(json, "externalId");
            }
            if (json.ContainsKey("status"))
            {
                transaction.Status = Helper.ToEnum<PaymentOperationStatus>(Helper.getString(json, "status"));
            }
            if (json.ContainsKey("reason"))
            {
                transaction.Reason = Helper.getString(json, "reason");
            }

            return transaction;
        }

        protected bool Equals(PaymentTransaction other)
        {
            // Ordinal, case-sensitive comparison; requires Id to be non-null on this instance.
            return Id.Equals(other.Id);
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

            if (obj.GetType() != this.GetType())
            {
                return false;
            }
            else
            {
                return Equals((PaymentTransaction)obj);
            }
        }

        public override int GetHashCode()
        {
            // Matches Equals; Id must be non-null.
            return Id.GetHashCode();
        }

        /// <summary>
        /// Unlike ToJSON, includes the receipt, never the invoice, and omits Reason.
        /// </summary>
        public JObject ToStatus()
        {
            JObject obj = new JObject {
                ["type"] = PaymentType,
                ["paymentSystemId"] = PaymentSystemId,
                ["title"] = Title,
                ["id"] = Id,
                ["externalId"] = ExternalId,
                ["amountPaid"] = AmountPaid,
                ["date"] = Helper.toUnixTimestamp(Date),
                ["status"] = Status.ToString(),
                ["transactionData"] = TransactionData,
                ["receipt"] = Receipt
            };
            return obj;
        }
    }
}
