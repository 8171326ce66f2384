/*
 * Advertises HTTP services over multicast DNS, keeping at most one ServiceDiscovery per port in a
 * shared dictionary guarded by one lock. RegisterService replaces any advertisement already on
 * that port, while StopDns disposes every advertisement and empties the map.
 */
using System;
using System.Collections.Generic;
using Makaretu.Dns;

namespace FiscalCore.Utils
{
	public static class DNSHelper
	{
        private static readonly object dnsLock = new object();
        private static readonly IDictionary<int, ServiceDiscovery> registrationListeners = new Dictionary<int, ServiceDiscovery>();

        public static void RegisterService(int port, string name)
        {
            try
            {
                lock (dnsLock)
                {
                    // if port exists - remove and add new
                    if (registrationListeners.TryGetValue(port, out ServiceDiscovery sd))
                    {
                        // Disposing before replacing stops the old advertisement, so the port is
                        // not announced twice.
                        sd.Dispose();
                        registrationListeners.Remove(port);
                    }
                    // In an unchecked context, ports above 65535 wrap, so 65536 becomes 0.
                    var serviceProfile = new ServiceProfile(name, "_http._tcp", (ushort)port);
                    var serviceDiscovery = new ServiceDiscovery();
                    // Advertise the service.
                    serviceDiscovery.Advertise(serviceProfile);
                    registrationListeners[port] = serviceDiscovery;
                }
            }
            catch (Exception ex)
            {
                // Errors are printed, not rethrown, so callers cannot tell that registration
                // failed.
                Console.WriteLine(ex);
            }
        }
        
        public static void StopDns()
        {
	        try
	        {
		        lock (dnsLock)
		        {
			        foreach (var sd in registrationListeners)
			        {
				        sd.Value.Dispose();
			        }
			        // The map is cleared only after the loop, because removing entries while
			        // enumerating it would throw.
			        registrationListeners.Clear();
		        }
	        }
	        catch (Exception ex)
	        {
		        Console.WriteLine(ex);
	        }
        }
	}
}
