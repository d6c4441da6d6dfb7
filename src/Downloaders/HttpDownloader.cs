/*
 * Opens http(s) addresses with a WebRequest whose proxy follows the saved settings. It then hands
 * the request to the base class's shared Open, which reports the response's content length as the
 * size.
 */
using System;
using System.IO;
using System.Net;
using ApplicationUpdater.Properties;

namespace ApplicationUpdater.Downloaders
{
  /// <summary>
  /// Downloads files from an http(s) server, through the proxy of the settings.
  /// </summary>
  internal sealed class HttpDownloader : Downloader
  {
    public HttpDownloader(Updater notifier)
      : base(notifier)
    {
    }

    protected override Stream Open(string address, out long size)
    {
      WebRequest request = WebRequest.Create(address);
      Settings settings = Settings.Default;
      // With proxying off, Proxy is set to null so the request goes direct instead of through the
      // default proxy.
      if (!settings.UseProxy)
      {
        request.Proxy = null;
      }
      else
      {
        request.Proxy = settings.UseDefaultProxy
          ? WebRequest.GetSystemWebProxy()
          : new WebProxy(settings.ProxyHost, settings.ProxyPort);
        // Default credentials take precedence. A user id is used only when they are off, and an
        // empty user id leaves the proxy without credentials.
        if (settings.UseDefaulCredentials)
        {
          request.Proxy.Credentials = CredentialCache.DefaultCredentials;
        }
        else if (!String.IsNullOrEmpty(settings.ProxyUserId))
        {
          request.Proxy.Credentials = new NetworkCredential(settings.ProxyUserId, settings.ProxyPassword);
        }
      }
      return Open(request, out size);
    }
  }
}
