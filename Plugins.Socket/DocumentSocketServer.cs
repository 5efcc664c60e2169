/*
 * Hosts a local WebSocket server on port 19211, which receives browser messages through
 * DocumentExtension. It keeps two static LRU caches of the latest message, one keyed by process id
 * and one by process name, with items removed after five minutes. Lookups try the id cache first,
 * then the name cache. GetDocument turns a cached message into DocumentInfo, and a message without
 * a document type is handled as a webpage. A one-minute timer starts a new server whenever the
 * current one is not listening. Each constructor call replaces the static caches, so one must run
 * before any lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using WebSocketSharp.Server;
using Timer = System.Timers.Timer;
using Finkit.ManicTime.Shared;

namespace Plugins.Socket;

public class DocumentSocketServer
{
    /// <summary>
    /// Every listed browser name resolves to the single "firefox" cache key, and unlisted names use
    /// their own lowercased form.
    /// </summary>
    public static Dictionary<string, string> _mapProcessNames = new Dictionary<string, string> {
        { "firefox", "firefox" },
        { "iexplore", "firefox" },
        { "chrome", "firefox" },
        { "edge", "firefox" },
        { "msedge", "firefox" },
    };
    private readonly int _port = 19211;
    private WebSocketServer _server;
    
    public static LruCache<int?, BrowserMessage> DocumentCacheById { get; private set; }
    
    public static LruCache<string, BrowserMessage> DocumentCacheByProcessName { get; private set; }

    public DocumentSocketServer()
    {
        var maxItemCount = null as int?;
        // The time after the items are removed from the cache
        var keepFor = TimeSpan.FromMinutes(5);

        DocumentCacheByProcessName = new LruCache<string, BrowserMessage>(maxItemCount, keepFor, null, null, null, false);
        DocumentCacheById = new LruCache<int?, BrowserMessage>(maxItemCount, keepFor, null, null, null, false);

        StartServer();

        // Repeats every 60 seconds to check whether the server is still listening.
        Timer timer = new Timer();
        timer.AutoReset = true;
        timer.Interval = 60000;
        timer.Elapsed += OnTimerElapsed;
        timer.Start();
    }

    /// <summary>
    /// Returns null when neither cache holds a message for the process.
    /// </summary>
    public static DocumentInfo GetDocument(string processName, int? processId)
    {
        var document = GetBrowserMessage(processName, processId);

        if (document is null)
            return null;

        return GetDocument(document);
    }

    private static DocumentInfo GetDocument(BrowserMessage document)
    {
        // An untyped message is rewritten as a webpage and passed through this method again, and
        // the second pass takes the typed path.
        if (document.DocumentType is null)
        {
            return GetDocumentForWebPage(document);
        }

        string documentType = document.DocumentType;
        // An explicit DocumentName wins; for a webpage the name is the URL parsed by UrlHelper,
        // and a failed parse returns null for the whole result.
        var documentName = document.DocumentName ?? GetDocumentName(document.Document, documentType);

        if (documentName is null)
            return null;

        var groupName = document.DocumentGroup ?? GetDocumentNameForGroup(documentName, documentType);

        return new DocumentInfo()
        {
            DocumentGroupName = groupName,
            DocumentName = documentName,
            DocumentType = documentType,
            Title = document.Title
        };
    }

    private static DocumentInfo GetDocumentForWebPage(BrowserMessage message)
    {
        // Sets these fields on the message that was passed in.
        message.Document = message.Url;
        message.DocumentType = "webpage";

        return GetDocument(message);
    }

    private static string GetDocumentName(string document, string documentType)
    {
        if (documentType == "webpage")
        {
            var url = UrlHelper.ExtractUrl(document);
            return url?.ToString();
        }
        
        return document;
    }

    private static string GetDocumentNameForGroup(string documentName, string documentType)
    {
        // Both "url" and "webpage" group by the URL host, and any other type groups by the full
        // document name.
        if (documentType == "url")
        {
            var url = UrlHelper.ExtractUrl(documentName);
            return url?.Host;
        }

        if (documentType != "webpage")
            return documentName;

        return UrlHelper.ExtractUrl(documentName)?.Host;
    }

    /// <summary>
    /// Null when nothing is cached or the message carried no IsPrivate value.
    /// </summary>
    public static bool? IsPrivate(string processName, int? processId)
    {
        var document = GetBrowserMessage(processName, processId);

        return document?.IsPrivate;
    }

    private static BrowserMessage GetBrowserMessage(string processName, int? processId)
    {
        var document = DocumentCacheById.GetValueOrDefault(processId);
		
        // Example: "Chrome" lowercases to "chrome", maps to "firefox" and reads the entry stored
        // under "firefox"; "Notepad" has no mapping and reads "notepad".
        document ??= DocumentCacheByProcessName.GetValueOrDefault(_mapProcessNames.GetValueOrDefault(processName.ToLower())?.ToLower() ?? processName.ToLower());

        return document;
    }

    private void StartServer()
    {
        // Binds to the loopback address, so only connections from this machine can reach it.
        _server = new WebSocketServer($"ws://127.0.0.1:{_port}");
        _server.Log.Output = (data, s) => ApplicationLog.WriteDebug(new Exception(data.ToString()));
        // WebSocketSharp creates a DocumentExtension per session, so sessions share data only
        // through the static caches.
        _server.AddWebSocketService<DocumentExtension>("/");
        _server.Start();
    }


    private void OnTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        // Starts the server again only when it has stopped listening.
        if (!_server.IsListening)
            StartServer();
    }

}
