/*
 * Shared constants: a country name, a receipt web site host, a one-day shift lifetime, and
 * production and test WebSocket subscription addresses.
 */
namespace Commons;

public static class Const
{
    public const string COUNTRY_NAME = "Кыргызстан";
    public const string RECEIPT_WEB_SITE = "tax.salyk.kg";
    public const int SHIFT_EXPIRATION_DAYS = 1;

    public static class Urls
    {
        public const string BelvazaUrlProd = "wss://api.cloud.example/subscriptions/";
        public const string BelvazaUrlTest = "wss://test.api.cloud.example/subscriptions/";
    }
}
