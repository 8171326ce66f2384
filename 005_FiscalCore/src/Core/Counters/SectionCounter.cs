/*
 * Wraps one row of the EXTRA_COUNTERS SQLite table: a named counter with a payment type and
 * optional links to other counters for cash and cashless payments. Add and Subtract choose the
 * target row through GetCounterId and change its VALUE directly in the database. No value is
 * cached in memory, and GetValue always reads this counter's own row. Update and Create write the
 * row first and set the fields afterwards.
 */
using System.Collections.Generic;

using ServerCommons.Utils;

namespace FiscalCore.Core.Counters
{
	public class SectionCounter
	{
		private readonly SQLiteFacade sqLite;

		public SectionCounter(SQLiteFacade sqLite, int id, int paymentType, string name, int cashSectionMap, int cashlessSectionMap)
		{
			this.Id = id;
			this.PaymentType = paymentType;
			this.Name = name;
			this.CashSectionMap = cashSectionMap;
			this.CashlessSectionMap = cashlessSectionMap;

			this.sqLite = sqLite;
		}

		public int Id { get; private set; }

		public string Name { get; private set; }

		public int PaymentType { get; private set; }

		public int CashSectionMap { get; private set; }

		public int CashlessSectionMap { get; private set; }

		public decimal GetValue()
		{
			return sqLite.ExecuteScalar<decimal>("SELECT [VALUE] FROM [EXTRA_COUNTERS] WHERE ID=@id", new Dictionary<string, object>
			{
				{ "id", Id },
			});
		}

		/// <summary>
		/// Depending on paymentType, this may change a different row than this counter's own Id.
		/// </summary>
		public void Add(decimal amount, int paymentType)
		{
			sqLite.ExecuteNonQuery("UPDATE [EXTRA_COUNTERS] SET VALUE = VALUE + @amount WHERE ID=@id", new Dictionary<string, object>
			{
				{ "id", GetCounterId(paymentType) },
				{ "amount", amount },
			});
		}

		public void Subtract(decimal amount, int paymentType)
		{
			sqLite.ExecuteNonQuery("UPDATE [EXTRA_COUNTERS] SET VALUE = VALUE - @amount WHERE ID=@id", new Dictionary<string, object>
			{
				{ "id", GetCounterId(paymentType) },
				{ "amount", amount }
			});
		}

		/// <summary>
		/// A matching payment type returns the counter's own Id. Cash and Cashless use their map
		/// when it is zero or more, and a negative map (default -1) falls back to Id. For example,
		/// with CashlessSectionMap 5, a cashless Add goes to row 5.
		/// </summary>
		private int GetCounterId(int paymentType)
		{
			if (paymentType == this.PaymentType)
			{
				return this.Id;
			}

			switch (paymentType)
			{
				case (int) PaymentTypeEnum.Cash:
					return this.CashSectionMap >= 0 ? this.CashSectionMap : this.Id;

				case (int) PaymentTypeEnum.Cashless:
					return this.CashlessSectionMap >= 0 ? this.CashlessSectionMap : this.Id;

				default:
					return this.Id;
			}
		}

		/// <summary>
		/// The current Id is used as oldId in the WHERE clause, so the primary key itself can
		/// change; the fields are assigned only after the statement has run.
		/// </summary>
		public void Update(int id, int paymentType, string name, int cashSectionMap, int cashlessSectionMap)
		{
			sqLite.ExecuteNonQuery(
				"UPDATE [EXTRA_COUNTERS] SET ID=@id, PAYMENT_TYPE=@paymentType, NAME=@name, CASH_MAP=@cashSectionMap, CASHLESS_MAP=@cashlessSectionMap WHERE ID=@oldId",
				new Dictionary<string, object>
				{
					{ "oldId", Id },
					{ "id", id },
					{ "paymentType", paymentType },
					{ "name", name },
					{ "cashSectionMap", cashSectionMap },
					{ "cashlessSectionMap", cashlessSectionMap }
				}
			);
			Id = id;
			PaymentType = paymentType;
			Name = name;
			CashSectionMap = cashSectionMap;
			CashlessSectionMap = cashlessSectionMap;
		}

		public void Delete()
		{
			sqLite.ExecuteNonQuery(
				"DELETE FROM [EXTRA_COUNTERS] WHERE ID=@id",
				new Dictionary<string, object>
				{
					{ "id", Id }
				}
			);
		}

		/// <summary>
		/// VALUE is not set here, so the new row takes the table default of 0.00.
		/// </summary>
		public static SectionCounter Create(SQLiteFacade sqLite, int id, int paymentType, string name, int cashSectionMap, int cashlessSectionMap)
		{
			sqLite.ExecuteNonQuery(
				"INSERT INTO [EXTRA_COUNTERS] (ID, PAYMENT_TYPE, NAME, CASH_MAP, CASHLESS_MAP) VALUES (@id, @paymentType, @name, @cashSectionMap, @cashlessSectionMap)",
				new Dictionary<string, object>
				{
					{ "id", id },
					{ "paymentType", paymentType },
					{ "name", name },
					{ "cashSectionMap", cashSectionMap },
					{ "cashlessSectionMap", cashlessSectionMap },
				}
			);
			return new SectionCounter(sqLite, id, paymentType, name, cashSectionMap, cashlessSectionMap);
		}
	}
}
