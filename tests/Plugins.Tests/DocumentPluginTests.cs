using System.Net.WebSockets;
using System.Text;
using Xunit;

namespace Plugins.Tests;

[Collection(HostCollection.Name)]
public class DocumentPluginTests(HostFixture host)
{
    /// <summary>
    /// Sends the message as a browser does, on a new connection each second until the command gives the
    /// answer expected: on .NET the WebSocket library drops the connection when a message arrives before
    /// it has opened it.
    /// </summary>
    private async Task<string> SendBrowserMessage(string json, string command, string expected)
    {
        for (var attempt = 0; attempt < 5 && host.Run(command) != expected; attempt++)
        {
            using var socket = new ClientWebSocket();
            await socket.ConnectAsync(new Uri("ws://127.0.0.1:19211/"), CancellationToken.None);
            await socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);
            for (var i = 0; i < 10 && host.Run(command) != expected; i++)
                await Task.Delay(100);
        }
        return host.Run(command);
    }

    [Fact]
    public async Task Socket_browser_message_gives_document_and_status_of_its_process()
    {
        Assert.Equal("no document", host.Run("document firefox 4001 - Page"));
        Assert.Equal("no status", host.Run("status firefox 4001"));

        const string page = "document: example.com | https://example.com/docs/page.html | webpage";
        Assert.Equal(page, await SendBrowserMessage("""{ "ProcessId": 4001, "Url": "https://example.com/docs/page.html", "IsPrivate": true }""",
            "document firefox 4001 - Page", page));
        Assert.Equal("status: Private", host.Run("status firefox 4001"));

        // Without a process id the message is kept by process name; a "url" document is grouped by host.
        const string url = "document: www.example.org | https://www.example.org/a | url";
        Assert.Equal(url, await SendBrowserMessage("""{ "ProcessName": "Opera", "DocumentType": "url", "Document": "https://www.example.org/a", "IsPrivate": false }""",
            "document opera 4002 - A", url));
        Assert.Equal("status: Normal", host.Run("status opera 4002"));
    }

    [Fact]
    public void Revu_answers_no_document_without_a_visitor_id_in_the_title()
    {
        Assert.Contains("Plugins.BluebeamRevu: document retriever Plugins.BluebeamRevu.BluebeamRevuRetriever", host.Run("plugins"));
        Assert.Equal("no document", host.Run("document Revu.exe 4100 20 Plan.pdf - Revu"));
        Assert.Equal("no document", host.Run("document brconnect.exe 4100 - Plan.pdf"));
    }
}
