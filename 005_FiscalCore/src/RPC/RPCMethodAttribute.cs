/*
 * Marks a method as an RPC entry point with optional name and flags. Only one is allowed per
 * method.
 */
using System;

namespace FiscalCore.RPC;

[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
public class RPCMethodAttribute : System.Attribute
{
	public string? MethodName { get; set; }

	public bool DoNotLog { get; set; }

	public bool DoNotLogResponse { get; set; }

	public bool DoNotCheckRights { get; set; }

	public bool DoNotCheckShift { get; set; }
}
