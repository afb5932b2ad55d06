using System;
using System.Net;

namespace Solid.Common;

/// <summary>
/// The proxy named by the config keys proxy.address, proxy.username and proxy.password.
/// </summary>
public class ProxyCredentials : IWebProxy
{
    /// <summary>
    /// Read once at construction. A missing or relative proxy.address makes the Uri constructor
    /// throw.
    /// </summary>
    private readonly Uri address = new(AppConfig.GetString("proxy.address"));

    public ICredentials? Credentials { get; set; } = string.IsNullOrEmpty(AppConfig.GetString("proxy.username"))
        ? null
        : new NetworkCredential(AppConfig.GetString("proxy.username"), AppConfig.GetString("proxy.password"));

    public Uri GetProxy(Uri destination) => address;

    /// <summary>
    /// Every other host goes through the one address.
    /// </summary>
    public bool IsBypassed(Uri host) => host.IsLoopback;
}
