/*
 * Holds per-request identity: the registration and FM numbers, a PIN, an optional user, a derived
 * cache key and callbacks to run once the request ends.
 */
using System.Collections.Generic;
using FiscalCore.Core.Users;

namespace FiscalCore.RPC;

public class RequestContext
{
	public string? RegistrationNumber { get; }

	public string? FmNumber { get; }

	public string Pin { get; }

	/// <summary>
	/// True only when both the registration number and the FM number are null or empty.
	/// </summary>
	public bool Empty
	{
		get
		{
			if (string.IsNullOrEmpty(RegistrationNumber))
			{
				return string.IsNullOrEmpty(FmNumber);
			}
			return false;
		}
	}

	public string? CacheId { get; }

	/// <summary>
	/// Stays null until the first AddPostRequestAction call, so readers must check for null.
	/// </summary>
	public List<System.Action> PostRequestActions { get; private set; }

	public User? User { get; set; }

	public void AddPostRequestAction(System.Action action)
	{
		if (PostRequestActions == null)
		{
			PostRequestActions = new List<System.Action>();
		}
		PostRequestActions.Add(action);
	}

	public RequestContext(string? registrationNumber, string? fmNumber, string pin)
	{
		RegistrationNumber = registrationNumber;
		FmNumber = fmNumber;
		// The cache key prefers the registration number: "123" gives "r123" whatever the FM number
		// is. Only FM "45" gives "f45", and neither leaves CacheId null.
		if (!string.IsNullOrEmpty(RegistrationNumber))
		{
			CacheId = "r" + RegistrationNumber;
		}
		else if (!string.IsNullOrEmpty(FmNumber))
		{
			CacheId = "f" + FmNumber;
		}
		Pin = pin;
	}
}
