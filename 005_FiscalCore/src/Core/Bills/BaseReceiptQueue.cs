/*
 * Keeps fiscal documents both on disk and in memory as a first-in, first-out queue of
 * ReceiptQueueItem, and posts them one at a time to a templated server URL from a background
 * thread. Start reloads saved item files from queueFolder in numeric order and launches SendQueue,
 * while AddBill builds a JSON payload from a bill and its fiscal record and AddToQueue saves and
 * enqueues it. The sender peeks at the head and removes it only after a successful send, so an
 * item that fails stays first and is retried. queueLock guards the state shared with the sender
 * thread, and Dispose waits on stopEvent until that thread has exited.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;

using Commons.Fiscal;
using Commons.Utils;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using FiscalCore;
using FiscalCore.Core;
using FiscalCore.RPC.Handlers.Internal;

using IO = System.IO;

namespace FiscalCore.Core.Bills
{
	public abstract class BaseReceiptQueue : IDisposable
	{
		private const string UPLOAD_USERNAME = "upload@fiscal-service.example";
		private const string UPLOAD_PASSWORD = "UPLOAD_PASSWORD_PLACEHOLDER";

		/// <summary>
		/// Guards queue, delay, currentErrorMessage and errorCount, which both the sender thread
		/// and callers of AddBill, ClearQueue and Length touch.
		/// </summary>
		private readonly object queueLock = new object();

		protected readonly BaseFiscalModuleWrapper fiscalModule;
		private readonly Queue<ReceiptQueueItem> queue = new Queue<ReceiptQueueItem>();
		private readonly HttpClient httpClient;

		protected string queueFolder;
		protected string logTag;
		protected string serverUrl;
		private string currentErrorMessage;
		private AutoResetEvent stopEvent;
		/// <summary>
		/// Number of 500 ms ticks the sender sleeps after a pass; 60 gives about 30 seconds.
		/// </summary>
		private int delay;
		private long errorCount;
		/// <summary>
		/// Set by Start; while it is false, AddBill drops bills and a repeated Start is ignored.
		/// </summary>
		private bool isStarted;
		protected bool isEnabled;
		private bool isDisposed;

		protected BaseReceiptQueue(BaseFiscalModuleWrapper fiscalModule)
		{
			this.fiscalModule = fiscalModule;
			this.httpClient = Helper.CreateHttpClient(false);
		}

		public void Start()
		{
			// When disabled or without a URL, isStarted stays false, so every later AddBill does
			// nothing.
			if (!isEnabled || string.IsNullOrEmpty(serverUrl))
			{
				return;
			}

			if (isStarted)
			{
				return;
			}

			if (IO.Directory.Exists(queueFolder))
			{
				// File names are numeric ids, sometimes with a "_tmp" suffix that is stripped for
				// sorting, so "10_tmp", "2" and "3" load as 2, 3, 10.
				List<string> files = IO.Directory.GetFiles(queueFolder).OrderBy(t => Helper.parseULong(IO.Path.GetFileName(t).Replace("_tmp", string.Empty))).ToList();
				foreach (string file in files)
				{
					lock (queueLock)
					{
						try
						{
							// An unreadable file is logged and skipped, and loading goes on with
							// the rest.
							queue.Enqueue(new ReceiptQueueItem(file));
						}
						catch (Exception e)
						{
							fiscalModule.Logger.Log(this.logTag, e);
						}
					}
				}
			}

			isStarted = true;
			// Created before the thread starts so that Dispose has something to wait on.
			stopEvent = new AutoResetEvent(false);
			new Thread(SendQueue)
			{
				Name = this.logTag
			}.Start();

			fiscalModule.Logger.Log(logTag, "Starting queue.");
		}

		private void SendQueue()
		{
			while (!isDisposed)
			{
				try
				{
					// Sends up to five items per pass; break leaves only this for loop and falls
					// through to the sleep.
					for (int j = 0; j < 5; j++)
					{
						if (!string.IsNullOrEmpty(serverUrl))
						{
							ReceiptQueueItem receipt;
							lock (queueLock)
							{
								// Each attempt restores a full 30 second wait unless AddToQueue
								// sets delay to 0 meanwhile.
								delay = 60;
								if (queue.Count == 0 || isDisposed)
								{
									break;
								}

								// Peek rather than Dequeue: the item stays queued while the
								// request runs outside the lock.
								receipt = queue.Peek();
								fiscalModule.FiscalCore.Logger.Log(this.logTag, $"Sending bill {receipt.Id}.");
							}
							// SendToServer either returns true or throws; a throw ends the pass
							// with the item still at the head.
							if (SendToServer(receipt))
							{
								lock (queueLock)
								{
									// Makes sure the head is still this item, since ClearQueue may
									// empty the queue while the request is running.
									if (queue.Count > 0 && ReferenceEquals(queue.Peek(), receipt))
									{
										receipt.Delete();
										queue.Dequeue();
									}
									this.currentErrorMessage = null;
									errorCount = 0L;
								}
								fiscalModule.FiscalCore.Logger.Log(logTag, $"Sent {receipt.Id}.");
							}
						}
					}
				}
				catch (Exception ex)
				{
					lock (queueLock)
					{
						errorCount++;
						// Logs only when the message differs from the last one logged and the
						// count is not a multiple of 10, so a repeating failure is logged once
						// until a success clears currentErrorMessage.
						if (!isDisposed && !ex.Message.Equals(currentErrorMessage) && errorCount % 10 != 0)
						{
							currentErrorMessage = ex.Message;
							fiscalModule.FiscalCore.Logger.Log(logTag, ex);
						}
					}
				}
				finally
				{
					if (this.queue.Count > 100)
					{
						this.fiscalModule.MonitoringFacade?.AddWarningEvent("Receipt Queue", this.logTag, "Receipt queue is more than 100 items");
					}
					else
					{
						this.fiscalModule.MonitoringFacade?.ClearEvents("Receipt Queue", this.logTag);
					}

					// Sleeps in 500 ms steps, so isDisposed or a zeroed delay is noticed within
					// half a second.
					while (delay > 0 && !isDisposed)
					{
						delay--;
						Thread.Sleep(500);
					}
				}
			}

			// Lets Dispose know that the thread has left its loop.
			stopEvent.Set();
		}

		private bool SendToServer(ReceiptQueueItem item)
		{
			string userPassword = UPLOAD_USERNAME + ':' + UPLOAD_PASSWORD;
			string auth = Convert.ToBase64String(Encoding.UTF8.GetBytes(userPassword));
			// Sets the Basic authorization header on the shared client before every request.
			httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(scheme: "Basic", auth);

			// Fills the {TIN}, {FmNumber} and {RegNumber} placeholders in serverUrl from
			// registration data.
			string url = serverUrl
				.Replace("{TIN}", fiscalModule.RegistrationData.UserTIN)
				.Replace("{FmNumber}", this.fiscalModule.FiscalMemoryNumber)
				.Replace("{RegNumber}", fiscalModule.RegistrationData.RegistrationNumber);

			using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, new Uri(url)))
			{
				request.Content =
					new StringContent(item.ToJSON(), Encoding.UTF8, "application/json");

				using (HttpResponseMessage response = httpClient.Send(request))
				{
					fiscalModule.Logger.Log(logTag, response.StatusCode.ToString());
					try
					{
						// A non-success status becomes a FiscalCoreException carrying the response
						// body, which SendQueue catches.
						response.EnsureSuccessStatusCode();
					}
					catch (HttpRequestException)
					{
						throw new FiscalCoreException(FiscalErrorEnum.ErrorDuringProcess, response.Content.ReadAsStringAsync().Result);
					}
					return true;
				}
			}
		}

		public int Length
		{
			get
			{
				lock (queueLock)
				{
					return queue.Count;
				}
			}
		}

		public void ClearQueue()
		{
			lock (queueLock)
			{
				while (queue.Count > 0)
				{
					ReceiptQueueItem item = queue.Peek();
					item.Delete();
					queue.Dequeue();
				}
				//удалить папку, если есть
				if (IO.Directory.Exists(queueFolder))
				{
					// Removes the whole folder recursively, including files that were never in the
					// queue.
					IO.Directory.Delete(queueFolder, true);
				}
			}
		}

		public void AddBill(Bill bill, FnRecord record)
		{
			if (!isStarted)
			{
				return;
			}
			JObject billData = bill.ToJSON();
			// The casts require these TLV values to be a DateTime and a uint.
			DateTime docTime = (DateTime)record.GetTLV(FnTag.DocTime).Value;
			JObject extraData = new JObject
			{
				{ "qrCode", bill.GetQRCode(this.fiscalModule, record) },
				{ "tin", fiscalModule.RegistrationData.UserTIN },
				{ "registrationNumber", fiscalModule.RegistrationData.RegistrationNumber },
				{ "shiftNumber", (uint)record.GetTLV(FnTag.ShiftNumber).Value },
				{ "fmNumber", fiscalModule.FiscalMemoryNumber },
				{ "fdNumber", new JValue(record.GetTLV(FnTag.FDNumber).Value) },
				{ "dateTime", Helper.dateToString(docTime) }
			};
			if (bill.PaymentTransactions != null && bill.PaymentTransactions.Count > 0)
			{
				extraData["transactions"] = new JArray(bill.PaymentTransactions.Select(t => t.ToExternalJSON()));
			}

			long fdNumber = Helper.getLong(extraData, "fdNumber");
			ReceiptQueueItem item = new ReceiptQueueItem(ReceiptQueueItemType.Bill, fdNumber, billData, extraData, bill.PrintDocumentDTO?.Document?.ToJson(), docTime);
			AddToQueue(item);
		}

		private void AddToQueue(ReceiptQueueItem item)
		{
			lock (queueLock)
			{
				// New file name is one more than the largest queued Id, or 1 when the queue is
				// empty; for example Ids 4, 5 and 7 give 8.
				long id = (queue.Count > 0 ? queue.Max(t => t.Id) + 1 : 1);
				string itemFile = IO.Path.Combine(queueFolder, id.ToString());
				// Saved before it is enqueued, so the item can be reloaded by Start after a
				// restart.
				item.Save(itemFile);

				queue.Enqueue(item);
				// The first item in an empty queue sets delay to 0, which wakes the sender early.
				if (queue.Count == 1)
				{
					delay = 0;
				}

				// Warns at every multiple of 200 pending items: 200, 400 and so on.
				if (queue.Count >= 200 && queue.Count % 200 == 0)
				{
					string log = $"Очередь документов на отправку составляет {queue.Count} чеков, обратитесь в ЦТО.";
					fiscalModule.FiscalCore.Logger.Log(logTag, log);
					TrayHandler.SetBillQueueError(log);
				}
			}
		}

		public void Dispose()
		{
			// The flag goes first so the sender's loops can see it, then pending HTTP calls are
			// cancelled; if Start never ran, stopEvent is null and no wait happens.
			this.isDisposed = true;

			this.httpClient?.CancelPendingRequests();
			this.httpClient?.Dispose();
			stopEvent?.WaitOne();
			stopEvent?.Dispose();
		}
	}
}
