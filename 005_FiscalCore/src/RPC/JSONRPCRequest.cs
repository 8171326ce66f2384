/*
 * Adapts a JSON request and response pair to the RPCRequest contract. Typed reads go to a
 * JSONDataStructure built over the incoming JObject. Put writes straight into the response JObject
 * supplied by the caller. Because that object is kept as given, handler writes are visible through
 * GetResponse and to whoever passed it in.
 */
using System;
using Commons.Utils;
using FiscalCore.Utils;
using Newtonsoft.Json.Linq;

namespace FiscalCore.RPC;

public class JSONRPCRequest : RPCRequest
{
	private readonly JSONDataStructure source;

	private readonly JObject response;

	public JSONRPCRequest(JObject source, JObject response)
	{
		this.source = new JSONDataStructure(source);
		this.response = response;
	}

	public JObject GetResponse()
	{
		return response;
	}

	public override bool IsProvided(string key)
	{
		return source.IsProvided(key);
	}

	public override string GetString(string key)
	{
		return source.GetString(key);
	}

	public override int GetInt(string key)
	{
		return source.GetInt(key);
	}

	public override uint GetUInt(string key)
	{
		return source.GetUInt(key);
	}

	public override long GetLong(string key)
	{
		return source.GetLong(key);
	}

	public override ulong GetULong(string key)
	{
		return source.GetULong(key);
	}

	public override decimal GetDecimal(string key)
	{
		return source.GetDecimal(key);
	}

	public override bool GetBool(string key)
	{
		return source.GetBool(key);
	}

	public override byte[] GetBase64Bytes(string key)
	{
		return source.GetBase64Bytes(key);
	}

	public override BaseDataStructure GetObject(string key)
	{
		return source.GetObject(key);
	}

	public override JObject GetJObject(string key)
	{
		return source.GetJObject(key);
	}

	public override BaseDataStructure[] GetArray(string key)
	{
		return source.GetArray(key);
	}

	public override object[] GetArrayRaw(string key)
	{
		return source.GetArrayRaw(key);
	}

	/// <summary>
	/// Converts the value to a JToken by its runtime type. DateTime and TimeSpan become strings
	/// through the shared helper, and a string array becomes a JArray of strings. Any other value
	/// goes through the JValue constructor.
	/// </summary>
	public override void Put(string key, object value)
	{
		try
		{
			if (value is JArray)
			{
				response[key] = (JArray)value;
			}
			else if (value is JObject)
			{
				response[key] = (JObject)value;
			}
			else if (value is JToken)
			{
				response[key] = (JToken)value;
			}
			else if (value is DateTime)
			{
				DateTime val = (DateTime)value;
				response[key] = Commons.Utils.Helper.dateToString(val);
			}
			else if (value is TimeSpan)
			{
				TimeSpan val2 = (TimeSpan)value;
				response[key] = Commons.Utils.Helper.timeToString(val2);
			}
			else if (value is string[] array)
			{
				JArray jArray = new JArray();
				foreach (string text in array)
				{
					jArray.Add((JToken)text);
				}
				response[key] = (JArray)jArray;
			}
			else
			{
				// Newtonsoft's JValue constructor throws for a type it cannot map to a JSON
				// primitive, and the catch below turns that into INVALID_PARAMETER.
				response[key] = new JValue(value);
			}
		}
		catch (Exception)
		{
			// Any conversion or assignment failure is reported with the key name, so the caller
			// can tell which field was rejected.
			throw new RPCException(FiscalErrorEnum.INVALID_PARAMETER, "Can't set value of " + key);
		}
	}
}
