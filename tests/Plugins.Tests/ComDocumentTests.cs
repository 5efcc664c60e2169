using Xunit;

namespace Plugins.Tests;

[Collection(HostCollection.Name)]
public class ComDocumentTests(HostFixture host)
{
    [Theory]
    [InlineData("inventor", "Plugins.AutoDeskInventor.InventorRetriever", "Inventor.Application")]
    [InlineData("WINPROJ", "Plugins.MsProject.MsProjectRetriever", "MsProject.Application")]
    [InlineData("Visio", "Plugins.Visio.VisioRetriever", "Visio.Application")]
    public void Retriever_asks_its_running_application_only_for_its_process(string process, string retriever, string progId)
    {
        // Without the registration, "no document" below would prove nothing.
        Assert.Contains(retriever, host.Run("plugins"));

        // No application runs here: the lookup's error is logged and no document is given.
        var (output, log) = host.RunLogged($"document {process} 51 - Drawing1");
        Assert.Equal("no document", output);
        Assert.Contains("COMException (0x800401E3)", log);
        Assert.Contains(progId, log);

        (output, log) = host.RunLogged("document notepad 52 - Drawing1");
        Assert.Equal("no document", output);
        // Another process name never starts the lookup, so the ProgID never reaches the log.
        Assert.DoesNotContain(progId, log);
    }
}
