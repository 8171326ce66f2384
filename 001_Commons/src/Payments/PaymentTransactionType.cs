namespace Commons.Payments
{
    /// <summary>
    /// Kind of an external transaction; stored as its number in EXTERNAL_TRANSACTIONS.TYPE. A bill
    /// looks up with SALE what the payment service stored with PAYMENT, so the two are one value.
    /// </summary>
    public enum PaymentTransactionType
    {
        PAYMENT,
        REFUND,

        SALE = PAYMENT
    }
}
