/*
 * Carries the details for sending one AS2 request as mutable public fields, with proxy settings
 * nested inside by value.
 */
namespace ZalsaTro.AS2.OnPremise.Models;

public struct RequestHeader
{
    public string from;
    public string to;
    public string subject;
    public string messageId;
    public string filename;
    public string contentType;
    public string userAgent;
    public string asyncMdn;
    /// <summary>
    /// A struct field, so copying a RequestHeader copies these settings too.
    /// </summary>
    public ProxySettings proxySettings;

}

public struct ProxySettings
{
    public string Uri;
    public string Username;
    public string Password;
    public string Domain;
}
