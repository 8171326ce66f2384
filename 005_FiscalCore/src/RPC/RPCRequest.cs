/*
 * A data structure that can also write response values by key.
 */
using FiscalCore.Utils;

namespace FiscalCore.RPC;

public abstract class RPCRequest : BaseDataStructure
{
	public abstract void Put(string key, object value);
}
