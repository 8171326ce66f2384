/*
 * Declares a key-based read interface over structured data: callers can test a key with
 * IsProvided, then read it as a primitive, Base64 bytes, a nested structure or JObject.
 */
using Newtonsoft.Json.Linq;

namespace FiscalCore.Utils
{
	public abstract class BaseDataStructure
	{
		public abstract bool IsProvided(string key);
		public abstract string GetString(string key);
		public abstract int GetInt(string key);
		public abstract uint GetUInt(string key);
		public abstract long GetLong(string key);
		public abstract ulong GetULong(string key);
		public abstract decimal GetDecimal(string key);
		public abstract bool GetBool(string key);
		public abstract byte[] GetBase64Bytes(string key);
		public abstract BaseDataStructure GetObject(string key);
		public abstract JObject GetJObject(string key);
		/// <summary>
		/// Arrays come either as nested structures or as raw objects.
		/// </summary>
		public abstract BaseDataStructure[] GetArray(string key);
		public abstract object[] GetArrayRaw(string key);
	}
}
