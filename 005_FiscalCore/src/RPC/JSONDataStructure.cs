using System;
using System.Globalization;
using System.Linq;
using Commons.Utils;
using FiscalCore.Utils;
using Newtonsoft.Json.Linq;

namespace FiscalCore.RPC;

/// <summary>
/// Request data read from a JSON object. A key holding null counts as not provided. Getters throw
/// INVALID_PARAMETER for a missing key or a value of the wrong form, so optional keys are read
/// behind IsProvided. Numbers may also come as strings.
/// </summary>
public class JSONDataStructure : BaseDataStructure
{
	public JSONDataStructure(JObject source)
	{
		Source = source ?? new JObject();
	}

	public JObject Source { get; }

	public override bool IsProvided(string key)
	{
		return Source.TryGetValue(key, out var token) && token.Type != JTokenType.Null && token.Type != JTokenType.Undefined;
	}

	private JToken Get(string key)
	{
		if (!IsProvided(key))
			throw new RPCException(FiscalErrorEnum.INVALID_PARAMETER, "Не указан параметр " + key);
		return Source[key];
	}

	private T Convert<T>(string key, Func<JToken, T> convert)
	{
		var token = Get(key);
		try
		{
			return convert(token);
		}
		catch (Exception)
		{
			throw new RPCException(FiscalErrorEnum.INVALID_PARAMETER, "Неверное значение параметра " + key);
		}
	}

	private static string Text(JToken token)
	{
		if (token.Type == JTokenType.Date)
			return Helper.dateToString((DateTime)token);
		return token is JValue value ? System.Convert.ToString(value.Value, CultureInfo.InvariantCulture) : token.ToString(Newtonsoft.Json.Formatting.None);
	}

	public override string GetString(string key)
	{
		return Convert(key, Text);
	}

	public override int GetInt(string key)
	{
		return Convert(key, t => int.Parse(Text(t), NumberStyles.Integer, CultureInfo.InvariantCulture));
	}

	public override uint GetUInt(string key)
	{
		return Convert(key, t => uint.Parse(Text(t), NumberStyles.Integer, CultureInfo.InvariantCulture));
	}

	public override long GetLong(string key)
	{
		return Convert(key, t => long.Parse(Text(t), NumberStyles.Integer, CultureInfo.InvariantCulture));
	}

	public override ulong GetULong(string key)
	{
		return Convert(key, t => ulong.Parse(Text(t), NumberStyles.Integer, CultureInfo.InvariantCulture));
	}

	/// <summary>
	/// A decimal comma is accepted in strings as well as a point.
	/// </summary>
	public override decimal GetDecimal(string key)
	{
		return Convert(key, t => t.Type == JTokenType.String
			? decimal.Parse(Text(t).Trim().Replace(',', '.'), NumberStyles.Number | NumberStyles.AllowExponent, CultureInfo.InvariantCulture)
			: t.Value<decimal>());
	}

	public override bool GetBool(string key)
	{
		return Convert(key, t => t.Type == JTokenType.String ? bool.Parse(Text(t)) : t.Value<bool>());
	}

	public override byte[] GetBase64Bytes(string key)
	{
		return Convert(key, t => System.Convert.FromBase64String(Text(t)));
	}

	public override BaseDataStructure GetObject(string key)
	{
		return new JSONDataStructure(GetJObject(key));
	}

	public override JObject GetJObject(string key)
	{
		return Convert(key, t => (JObject)t);
	}

	public override BaseDataStructure[] GetArray(string key)
	{
		return Convert(key, t => ((JArray)t).Select(i => (BaseDataStructure)new JSONDataStructure((JObject)i)).ToArray());
	}

	/// <summary>
	/// Items are returned as plain values (string, long, decimal, bool) for callers that convert
	/// them with System.Convert; nested objects and arrays come as JTokens.
	/// </summary>
	public override object[] GetArrayRaw(string key)
	{
		return Convert(key, t => ((JArray)t).Select(i => i is JValue v ? v.Value : (object)i).ToArray());
	}
}
