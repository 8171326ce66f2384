/*
 * Holds a tax rate (type, code, percent) and a tax amount calculated at that rate. Name gives a
 * label only for the VAT and ST types and an empty string for any other type. RatePercent turns a
 * percent into a fraction rounded to two places, so 12 gives 0.12 and 12.5 gives 0.13, because
 * 0.125 rounds away from zero.
 */
using System;
using System.Numerics;
using FiscalCore.Core.DTO;

namespace FiscalCore.Core.Commons
{
	public class TaxRate
	{
		public TaxRate(TaxType taxType, byte code, decimal rate)
		{
			this.TaxType = taxType;
			this.Code = code;
			this.Rate = rate;
		}

		public TaxRate(TaxType type, TaxRateDTO rate)
		{
			this.TaxType = type;
			this.Code = rate.Code;
			this.Rate = rate.Rate;
		}

		public TaxType TaxType { get; set; }

		public byte Code { get; set; }
		public string Name
		{
			get
			{
				switch (TaxType)
				{
					case TaxType.VAT: return $"НДС {Rate}%";
					case TaxType.ST: return $"НСП {Rate}%";
				}

				return string.Empty;
			}
		}

		public decimal Rate { get; set; }

		public decimal RatePercent => Math.Round(Rate / 100.00m, 2, MidpointRounding.AwayFromZero);
	}

	public class TaxValue
	{
		public TaxValue(TaxRate rate, BigInteger amount)
		{
			this.Rate = rate;
			this.Amount = amount;
		}


		public TaxRate Rate { get; set; }
		public string ItemName => Rate.Name;

		public string Name => this.Rate.Name;
		public BigInteger Amount { get; set; }
	}
}
