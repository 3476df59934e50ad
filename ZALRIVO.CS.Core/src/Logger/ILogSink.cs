/*
 * Declares a log sink that is started with logger settings, the logger and the loader, takes
 * messages as plain strings and is stopped again. It also exposes default properties, accepts new
 * ones from a name-value collection and adds its configuration output to a page.
 */
#region Using

using System.Collections.Specialized;
using System.Text;
using ZALRIVO.CS.Core.Interfaces.Loader;
using ZALRIVO.CS.Core.Interfaces.WebServer;
using ZALRIVO.CS.Core.Interfaces.Logger;
using System.Collections;

#endregion

namespace ZALRIVO.CS.Core.Logger
{
  public interface ILogSink
  {
    string DisplayName { get; }
    string Id { get; }
    bool DefaultEnabled { get; }
    void ProcessMessage(string msg);
    void Start(LoggerMemento settings, ILogger logger, ILoader loader);
    void Stop();

    /// <summary>
    ///   Callback, um die Konfigurations-Seite im Seitenmen   hinzuf  gen zu k  nnen
    /// </summary>
    void AppendAdvancedConfigProperties(StringBuilder sb);

    Hashtable DefaultProperties { get; }
    void HandleGetLink(IHttpRequest request);

    string SetProperties(NameValueCollection nvc);
  }
}
