/*
 * Lazily loads every EXTRA_COUNTERS row into a dictionary keyed by Id, then keeps that cache in
 * step with the table as counters are added, re-keyed or deleted. The first GetCounters call
 * creates the table if it does not exist, tries to add the two map columns to older tables, and
 * reads all rows. Every public member holds dataLock, and GetCounters takes it again, which works
 * because Monitor locks are reentrant.
 */
using System.Collections.Generic;
using System.Linq;

using Commons.Utils;

using ServerCommons.Utils;

namespace FiscalCore.Core.Counters
{
	public class SectionCounters
	{
		private readonly SQLiteFacade sqLite;

		private readonly object dataLock = new object();
		/// <summary>
		/// Stays null until the first GetCounters call fills it.
		/// </summary>
		private IDictionary<int, SectionCounter> counters;

		public SectionCounters(SQLiteFacade sqLite)
		{
			this.sqLite = sqLite;
		}

		private IDictionary<int, SectionCounter> LoadCounters()
		{
			sqLite.ExecuteNonQuery(
				"CREATE TABLE IF NOT EXISTS [EXTRA_COUNTERS] " +
				"(" +
				"ID INTEGER PRIMARY KEY, " +
				"NAME NVARCHAR(255) NOT NULL, " +
				"PAYMENT_TYPE INTEGER NOT NULL, " +
				"VALUE DECIMAL(18, 2) NOT NULL DEFAULT 0.00," +
				"CASH_MAP INTEGER NOT NULL DEFAULT -1," +
				"CASHLESS_MAP INTEGER NOT NULL DEFAULT -1" +
				");"
			);
			// Adds the map columns to tables created without them; if the columns already exist
			// the statement fails and the error is ignored.
			try
			{
				sqLite.ExecuteInTransactionScope(
					delegate
					{
						sqLite.ExecuteNonQuery(
							"ALTER TABLE [EXTRA_COUNTERS] ADD COLUMN CASH_MAP INTEGER NOT NULL DEFAULT -1;"
						);
						sqLite.ExecuteNonQuery(
							"ALTER TABLE [EXTRA_COUNTERS] ADD COLUMN CASHLESS_MAP INTEGER NOT NULL DEFAULT -1;"
						);
					}
				);
			}
			catch
			{

			}

			List<IDictionary<string, object>> countersData = sqLite.ExecuteQuery("SELECT * FROM EXTRA_COUNTERS");
			Dictionary<int, SectionCounter> resultCounters = new Dictionary<int, SectionCounter>();

			foreach (IDictionary<string, object> counterData in countersData)
			{
				// SQLite returns integers as long, hence the cast to long and then to int.
				resultCounters.Add((int)(long)counterData["ID"], new SectionCounter(
					sqLite,
					(int)(long)counterData["ID"],
					(int)(long)counterData["PAYMENT_TYPE"],
					(string)counterData["NAME"],
					(int)(long)counterData["CASH_MAP"],
					(int)(long)counterData["CASHLESS_MAP"])
				);
			}

			return resultCounters;
		}

		public SectionCounter[] Counters
		{
			get
			{
				lock (dataLock)
				{
					// Ordered by ascending id.
					return GetCounters().OrderBy(t => t.Key).Select(t => t.Value).ToArray();
				}
			}
		}

		private IDictionary<int, SectionCounter> GetCounters()
		{
			lock (dataLock)
			{
				if (this.counters == null)
				{
					this.counters = LoadCounters();
				}

				return this.counters;
			}
		}

		public SectionCounter Get(int id, int paymentType)
		{
			lock (dataLock)
			{
				// Called only so that the counters field is loaded before it is used.
				GetCounters();
				if (!counters.TryGetValue(id, out SectionCounter counter))
				{
					// An unknown id throws rather than returning null.
					throw new FiscalCoreException(FiscalErrorEnum.ErrorDuringProcess, $"Счётчик с номером {id} не найден");
				}

				return counter;
			}
		}

		public SectionCounter TryGetByName(string name)
		{
			lock (dataLock)
			{
				GetCounters();
				// Matching ignores case and returns null when no name matches.
				return counters.Values.FirstOrDefault(t => t.Name.Equals(name, System.StringComparison.InvariantCultureIgnoreCase));
			}
		}

		public void ResetCounters()
		{
			lock (dataLock)
			{
				// Cached counters hold no value, so zeroing every row is all that is needed.
				sqLite.ExecuteNonQuery("UPDATE EXTRA_COUNTERS SET VALUE=0");
			}
		}

		public void AddSectionCounter(int id, int paymentType, string title, int cashSectionMap, int cashlessSectionMap)
		{
			lock (dataLock)
			{
				if (GetCounters().ContainsKey(id))
					throw new FiscalCoreException(FiscalErrorEnum.ErrorDuringProcess, $"Счётчик с кодом {id} уже существует");

				this.counters.Add(
					id,
					SectionCounter.Create(sqLite, id, paymentType, title, cashSectionMap, cashlessSectionMap)
				);
			}
		}

		public void UpdateSectionCounter(int oldId, int id, int paymentType, string title, int cashSectionMap, int cashlessSectionMap)
		{
			lock (dataLock)
			{
				if (!GetCounters().ContainsKey(oldId))
					throw new FiscalCoreException(FiscalErrorEnum.ErrorDuringProcess, $"Счётчик с кодом {oldId} не найден");
				// A new id must not clash with another existing counter.
				if (id != oldId && GetCounters().ContainsKey(id))
					throw new FiscalCoreException(FiscalErrorEnum.ErrorDuringProcess, $"Счётчик с кодом {id} уже существует");

				SectionCounter sec = this.counters[oldId];
				sec.Update(id, paymentType, title, cashSectionMap, cashlessSectionMap);
				// Re-keys the cache when the id changes, so later lookups by the new id find it.
				if (id != oldId)
				{
					this.counters.Remove(oldId);
					this.counters.Add(id, sec);
				}
			}
		}

		public void DeleteSectionCounter(int id)
		{
			lock (dataLock)
			{
				if (!GetCounters().ContainsKey(id))
					throw new FiscalCoreException(FiscalErrorEnum.ErrorDuringProcess, $"Счётчик с кодом {id} не найден");

				// The database row goes first, then the cache entry.
				this.counters[id].Delete();
				this.counters.Remove(id);
			}
		}
	}
}
