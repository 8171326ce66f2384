/*
 * Sends JSON commands to a fiscal service over HTTP and turns its replies into parsed objects, or
 * into null after an optional error dialog. Each call posts to the configured base URL, or to a
 * per-call override, under the "/fiscal/" path. The settable status properties are only stored
 * here for callers.
 */
using Commons.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RenvoNexTrayApp
{
	public class FiscalCoreWrapper
	{
		private readonly string serverUrl;
		private readonly string serviceName;
		private readonly HttpClient httpClient;

		public FiscalCoreWrapper(string serverUrl)
		{
			this.serverUrl = serverUrl;
			Uri uri = new Uri(serverUrl);
			this.serviceName = $"{uri.Host}:{uri.Port}";
			this.httpClient = new HttpClient();
		}

		public string ServerUrl => serverUrl;
		public string Name => serviceName;
		public int CurrentPrinterStatusIndex { get; set; }
		public int CurrentBillQueueStatusIndex { get; set; }
		public bool HasBackgroundUpdate { get; set; }
		public int FailedPrintIndex { get; set; }
		public DateTime LastLicenseErrorDate { get; set; }

		public async Task<JObject> MakeRequest(Form form, string command, JObject request, bool showErrors = true, string customServerUrl = null)
		{
			try
			{
				try
				{
					using (HttpRequestMessage httpRequest = new HttpRequestMessage(HttpMethod.Post, new Uri((customServerUrl ?? serverUrl).TrimEnd('/') + "/fiscal/" + command)))
					{
						// A null request is sent as "{}".
						httpRequest.Content = new StringContent((request ?? new JObject()).ToString(), Encoding.UTF8, "application/json");
						using (HttpResponseMessage httpResponse = await this.httpClient.SendAsync(httpRequest))
						{
							if (httpResponse.StatusCode != HttpStatusCode.OK)
								throw new Exception("Ошибка связи " + ((int)httpResponse.StatusCode).ToString());

							JObject response = Helper.parseJson(await httpResponse.Content.ReadAsStringAsync());

							// A reply that arrives with HTTP 200 still fails unless its "status"
							// is 0.
							if (Helper.getInt(response, "status") != 0)
								throw new Exception(Helper.getString(response, "errorMessage"));

							return response;
						}
					}
				}
				finally
				{
					// The form is re-enabled on every exit path, and form must not be null.
					form.Enabled = true;
				}
			}
			catch (Exception ex)
			{
				if (showErrors)
					MainForm.ShowError(ex, form == MainForm.Instance ? null : form);

				// Transport errors and service errors both reach callers as null.
				return null;
			}
		}
	}
}
