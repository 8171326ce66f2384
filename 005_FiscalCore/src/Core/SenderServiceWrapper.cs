/*
 * Delivers a rendered fiscal document to an external sender service by email or phone. Validate
 * checks the recipients, and Send renders the document and posts it as JSON with Basic
 * authorization. A phone number selects a base64 PDF made through the fiscal module's printer;
 * otherwise the body carries HTML. The service address comes from the "senderServer" global
 * preference, with API_URL as the fallback.
 */
using Commons.Utils;
using FiscalCore.Core.DTO;
using FiscalCore.Core.Printer;
using FiscalCore.Core.Printer.Receipts;
using Newtonsoft.Json.Linq;
using System.Net.Http.Headers;
using System.Text;
using static Commons.Utils.Helper;

namespace FiscalCore.Core
{
    public class SenderServiceWrapper
    {
        private readonly HttpClient httpClient;

        public const string API_URL = "https://sender.example";
        private const string API_LOGIN = "<api-login>";
        private const string API_PASSWORD = "<api-password>";
        private readonly BaseFiscalModuleWrapper fiscalModule;
        private readonly HtmlRenderer htmlRenderer = new HtmlRenderer();
        private readonly PdfRenderer pdfRenderer = new PdfRenderer();

        public SenderServiceWrapper(BaseFiscalModuleWrapper fiscalModule)
        {
            this.fiscalModule = fiscalModule;
            this.httpClient = CreateHttpClient(false);
        }

        /// <summary>
        /// At least one contact is required, and each contact given must pass its format check;
        /// both may be supplied.
        /// </summary>
        public void Validate(string email, string phone)
        {
            if (string.IsNullOrEmpty(email) && string.IsNullOrEmpty(phone))
                throw new FiscalCoreException(FiscalErrorEnum.PARAMS_ERROR, "Не указан email или телефон");
            if (!string.IsNullOrEmpty(email))
            {
                if (!IsEmail(email))
                    throw new FiscalCoreException(FiscalErrorEnum.PARAMS_ERROR, "Некорректный email");
            }

            if (!string.IsNullOrEmpty(phone))
            {
                if (!IsPhone(phone))
                    throw new FiscalCoreException(FiscalErrorEnum.PARAMS_ERROR, "Некорректный телефон");
            }
        }
        /// <summary>
        /// Send does not call Validate itself.
        /// </summary>
        public void Send(PrinterDocumentDTO document, string email, string title, string phone)
        {
            string dataBase64;
            // A phone wins over an email when both are set, so the "document" field holds either
            // base64 PDF bytes or raw HTML text, depending on this branch.
            if (!string.IsNullOrEmpty(phone))
            {
                var data = pdfRenderer.Render(fiscalModule.Printer.Print(document, new PrintOutput { Type = ReceiptOutputTypeEnum.Pdf }));
                dataBase64 = bytesToBase64(data);
            }
            else
            {
                dataBase64 = htmlRenderer.Render(document);
            }
            var body = new JObject
            {
                ["email"] = email,
                ["title"] = title,
                ["phone"] = phone,
                ["document"] = dataBase64
            };

            // "/sendDocument" is appended to the base address without any separator handling.
            using var request = new HttpRequestMessage(HttpMethod.Post, $"{fiscalModule.FiscalCore.GlobalPreferences.GetString("senderServer", API_URL)}/sendDocument");
            request.Headers.Authorization = new AuthenticationHeaderValue(
                "Basic",
                Convert.ToBase64String(Encoding.ASCII.GetBytes($"{API_LOGIN}:{API_PASSWORD}"))
            );
            request.Content = new StringContent(body.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json");

            // The request is sent synchronously; any non-success status is raised as an
            // HttpRequestException by the next line.
            using var response = httpClient.Send(request);
            response.EnsureSuccessStatusCode();
        }
    }
}
