using System.Net;
using System.Net.Http;
using System.Text;
using Commons.Utils;
using Newtonsoft.Json.Linq;

namespace FiscalConfigurationApp;

/// <summary>
/// The one connection to the fiscal service: either a URL (commands are POSTed to
/// &lt;url&gt;/fiscal/&lt;command&gt;) or an Android device on USB. Init picks it, Terminate releases it.
/// </summary>
public static class RequestHelper
{
	private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(100);
	private static readonly TimeSpan LongRequestTimeout = TimeSpan.FromMinutes(10);

	private static readonly HttpClient httpClient = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

	/// <summary>
	/// The service address in use, "http://host:port" without a trailing slash; null over USB.
	/// </summary>
	public static string ServerURL { get; private set; }

	/// <summary>
	/// The Android device in use; null for a network connection.
	/// </summary>
	public static UsbAndroidDevice UsbDevice { get; private set; }

	/// <summary>
	/// Connects by URL. An mDNS entry gives "address:port" with no scheme, so "http://" is added
	/// whenever the text names none.
	/// </summary>
	public static void Init(string url)
	{
		url = (url ?? string.Empty).Trim();
		if (!url.Contains("://"))
			url = "http://" + url;

		ServerURL = url.TrimEnd('/');
		UsbDevice = null;
	}

	public static void Init(UsbAndroidDevice device)
	{
		UsbDevice = device;
		ServerURL = null;
	}

	public static void Terminate()
	{
		try
		{
			UsbDevice?.Dispose();
			UsbAndroidDevice.TerminateGlobal();
		}
		catch
		{
		}

		UsbDevice = null;
	}

	private static bool IsConnectionRefused(Exception ex)
	{
		for (var e = ex; e != null; e = e.InnerException)
		{
			if (e is System.Net.Sockets.SocketException socketException && socketException.SocketErrorCode == System.Net.Sockets.SocketError.ConnectionRefused)
				return true;
			if (e is WebException webException && webException.Status == WebExceptionStatus.ConnectFailure)
				return true;
		}
		return false;
	}

	/// <summary>
	/// Sends one command and returns the reply, or null on any failure, which is shown to the user
	/// when showErrors is set (owned by owner unless owner is the main window).
	/// disableOwner greys out owner while the request runs; longRequest allows up to 10 minutes for
	/// commands that print or talk to the tax authority; expectRestart is for commands after which
	/// the service goes away: a broken connection then counts as success and gives an empty reply.
	/// </summary>
	public static async Task<JObject> MakeRequest(Form owner, string command, JObject data = null, bool showErrors = true,
		bool disableOwner = false, bool longRequest = false, bool expectRestart = false)
	{
		try
		{
			if (disableOwner && owner != null)
				owner.Enabled = false;

			try
			{
				JObject response;
				if (UsbDevice != null)
				{
					// ExecuteUsbRequest logs the data before checking it, so null must not reach it.
					response = await UsbDevice.ExecuteUsbRequestAsync(command, data ?? new JObject(),
						(int)(longRequest ? LongRequestTimeout : RequestTimeout).TotalMilliseconds);
				}
				else
				{
					if (string.IsNullOrEmpty(ServerURL))
						throw new Exception("Нет соединения с сервисом");

					using (var cancellation = new CancellationTokenSource(longRequest ? LongRequestTimeout : RequestTimeout))
					using (var httpRequest = new HttpRequestMessage(HttpMethod.Post, new Uri(ServerURL + "/fiscal/" + command)))
					{
						httpRequest.Content = new StringContent((data ?? new JObject()).ToString(), Encoding.UTF8, "application/json");
						HttpResponseMessage httpResponse;
						try
						{
							httpResponse = await httpClient.SendAsync(httpRequest, cancellation.Token);
						}
						// A reply cut off by the restart is what was asked for; a service that
						// refused the connection was not reached at all.
						catch (Exception ex) when (expectRestart && !IsConnectionRefused(ex))
						{
							return new JObject();
						}
						catch (TaskCanceledException)
						{
							throw new Exception("Сервис не ответил вовремя");
						}
						catch (HttpRequestException ex)
						{
							throw new Exception("Ошибка связи с сервисом " + ServerURL + ": " + Helper.WalkError(ex).Message);
						}

						using (httpResponse)
						{
							if (httpResponse.StatusCode != HttpStatusCode.OK)
								throw new Exception("Ошибка связи " + ((int)httpResponse.StatusCode).ToString());

							response = Helper.parseJson(await httpResponse.Content.ReadAsStringAsync());
						}
					}
				}

				// A reply can arrive and still report a failure in "status".
				if (Helper.getInt(response, "status") != 0)
					throw new Exception(Helper.getString(response, "errorMessage"));

				return response;
			}
			finally
			{
				// Only a form disabled here is enabled again: a modal dialog may be open over the
				// owner, and enabling the owner would let clicks reach it.
				if (disableOwner && owner != null)
					owner.Enabled = true;
			}
		}
		catch (Exception ex)
		{
			if (showErrors)
				MainForm.ShowError(ex, owner == MainForm.Instance ? null : owner);

			return null;
		}
	}
}
