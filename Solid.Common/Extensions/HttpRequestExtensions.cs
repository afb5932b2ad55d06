/*
 * Extension method that turns the client address of an ASP.NET request into an IPv4 address. It
 * resolves UserHostAddress through DNS and returns the first InterNetwork entry. For local
 * requests it falls back to the server's own host addresses, and otherwise it throws.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Web;

namespace Solid.Common.Extensions
{
    public static class HttpRequestExtensions
    {
        /// <summary>
        /// Forces IPv4 address to be returned, throws an exception if no IPv4 address can be found.
        /// </summary>
        public static IPAddress GetIPv4(this HttpRequest Request)
        {
            foreach (var Address in Dns.GetHostAddresses(Request.UserHostAddress))
            {
                if (Address.AddressFamily == AddressFamily.InterNetwork)
                {
                    return Address;
                }
            }

            if (Request.IsLocal)
            {
                foreach (var Address in Dns.GetHostAddresses(Dns.GetHostName()))
                {
                    if (Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        return Address;
                    }
                }
            }

            // Reached when neither lookup yields IPv4, for example for a remote client seen only
            // over IPv6.
            throw new Exception("Unable to get IPv4 address, disable IPv6 on the server.");
        }
    }

}
