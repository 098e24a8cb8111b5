using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Ixveren.Mcp.Cartographer;
using Ixveren.Mcp.Runs;
using Ixveren.Mcp.Tools;
using ModelContextProtocol;
using Xunit;

namespace Ixveren.Mcp.Tests;

/// <summary>The tools as the server hands them out, over the stand-in desktop.</summary>
public class DesktopToolsTests
{
    private readonly RunLog _run =
        new(Path.Combine(Path.GetTempPath(), "ixveren_tests_" + Guid.NewGuid().ToString("N")), "run");

    private DesktopTools Tools(string cartographerUrl = "http://127.0.0.1:9") =>
        new(_run, new CartographerClient(cartographerUrl));

    private List<JsonElement> Rows() =>
        File.ReadLines(_run.InteractionsPath).Select(line => JsonDocument.Parse(line).RootElement).ToList();

    [Fact]
    public void ActiveWindowActivatesByFragmentAndRecordsIt()
    {
        DesktopTools tools = Tools();

        // The stand-in's report window starts minimized, so this also restores it.
        string answer = tools.ActiveWindow("quarterly REPORT");

        Assert.Contains("activated=True", answer);
        Assert.Contains("minimized=False", answer);
        Assert.Contains("title=\"Quarterly report.txt - Editor\"", tools.ActiveWindow());
        JsonElement row = Assert.Single(Rows());
        Assert.Equal("activate_window", row.GetProperty("type").GetString());
        Assert.Equal("quarterly REPORT", row.GetProperty("activate").GetString());
        Assert.True(row.GetProperty("activated").GetBoolean());
    }

    [Fact]
    public void ActiveWindowLeavesAMaximizedWindowMaximized()
    {
        // The stand-in's mail window is maximized over the primary monitor.
        string answer = Tools().ActiveWindow("Inbox");

        Assert.Contains("activated=True", answer);
        Assert.Contains("rect=x=0, y=0, w=1280, h=800", answer);
    }

    [Fact]
    public void ActiveWindowWithoutAMatchIsAnError()
    {
        // The hidden window's title does not count as a match.
        var error = Assert.Throws<McpException>(() => Tools().ActiveWindow("Background Sync"));

        Assert.StartsWith("No visible top-level window title contains \"Background Sync\"", error.Message);
        Assert.False(File.Exists(_run.InteractionsPath));
    }

    [Fact]
    public async Task LocateAnswersTheBoxInDesktopCoordinates()
    {
        string? label = null;
        await using (FakeCartographer fake = FakeCartographer.Start(200,
            "{\"found\":true,\"method\":\"ocr\",\"resolved_label\":\"Save\",\"score\":0.91," +
            "\"bbox\":{\"x\":1300,\"y\":40,\"w\":60,\"h\":20}}", body => label = body))
        {
            string answer = await Tools(fake.Url).Locate("Save");

            // The stand-in's virtual screen starts at x=-1280, so bitmap x 1300 is desktop x 20.
            Assert.Contains("status=FOUND found=True method=ocr resolvedLabel=Save score=0.91", answer);
            Assert.Contains("box=x=20, y=40, w=60, h=20 center=(50, 50)", answer);
            Assert.Contains("candidate 1: label=\"Save\" box=x=20, y=40, w=60, h=20 confidence=0.91", answer);
        }

        Assert.Contains("name=label", label);
        Assert.Contains("image/png", label);
    }

    [Fact]
    public async Task LocateReportsAFailedAnswer()
    {
        await using FakeCartographer fake = FakeCartographer.Start(503, "model loading", _ => { });

        var error = await Assert.ThrowsAsync<McpException>(() => Tools(fake.Url).Locate("Save"));

        Assert.Contains("returned HTTP 503", error.Message);
        Assert.Contains("model loading", error.Message);
    }

    [Fact]
    public void ClickRecordsARowThatValidates()
    {
        DesktopTools tools = Tools();

        tools.Click(400, 300, reasoning: "open the mail");
        string answer = tools.Click(400, 300, "right", double_click: true);

        Assert.Contains("step 2: double_click right at (400, 300), input sent=True", answer);
        Assert.Contains("changed fraction 0.000", answer);
        RunValidationResult validation = RunLogValidator.Validate(_run.RunDir);
        Assert.True(validation.Ok, string.Join("; ", validation.Errors));
        Assert.Equal(2, validation.IngestableCount);
        List<JsonElement> rows = Rows();
        Assert.Equal(new[] { "click", "double_click" }, rows.Select(r => r.GetProperty("type").GetString()));
        string uiaFile = Path.Combine(_run.RunDir, rows[1].GetProperty("uiaFile").GetString()!);
        using JsonDocument uia = JsonDocument.Parse(File.ReadAllText(uiaFile));
        Assert.Equal("UIAutomation", uia.RootElement.GetProperty("framework").GetString());
        Assert.False(uia.RootElement.GetProperty("uiaAvailable").GetBoolean());
        Assert.Equal(400, uia.RootElement.GetProperty("clickPoint").GetProperty("x").GetInt32());
        Assert.True(uia.RootElement.TryGetProperty("elementFromPoint", out _));
        Assert.True(uia.RootElement.TryGetProperty("uiTree", out _));
    }

    [Fact]
    public void ClickWithAnUnknownButtonSendsAndWritesNothing()
    {
        var error = Assert.Throws<McpException>(() => Tools().Click(1, 1, "back"));

        Assert.Contains("Unknown button \"back\"", error.Message);
        Assert.False(Directory.Exists(_run.RunDir));
    }

    [Fact]
    public void TypeTextRecordsTheText()
    {
        DesktopTools tools = Tools();

        Assert.Throws<McpException>(() => tools.TypeText(""));
        string answer = tools.TypeText("héllo", "fill the name");

        Assert.Contains("typed 5 characters", answer);
        JsonElement row = Assert.Single(Rows());
        Assert.Equal("type_text", row.GetProperty("type").GetString());
        Assert.Equal("héllo", row.GetProperty("text").GetString());
        Assert.Equal("fill the name", row.GetProperty("reasoning").GetString());
        Assert.True(row.GetProperty("ok").GetBoolean());
    }

    /// <summary>A one-answer locate server on a loopback port, standing in for Cartographer.</summary>
    private sealed class FakeCartographer : IAsyncDisposable
    {
        private readonly HttpListener _listener = new();
        private Task _serving = Task.CompletedTask;

        public string Url { get; private set; } = string.Empty;

        public static FakeCartographer Start(int status, string body, Action<string> received)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var fake = new FakeCartographer { Url = $"http://127.0.0.1:{port}" };
            fake._listener.Prefixes.Add(fake.Url + "/");
            fake._listener.Start();
            fake._serving = Task.Run(async () =>
            {
                HttpListenerContext context = await fake._listener.GetContextAsync();
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.Latin1))
                {
                    received(context.Request.Url!.AbsolutePath + "\n" + await reader.ReadToEndAsync());
                }

                context.Response.StatusCode = status;
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            });
            return fake;
        }

        public async ValueTask DisposeAsync()
        {
            await _serving;
            _listener.Close();
        }
    }
}
