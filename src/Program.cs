using Ixveren.Mcp;
using Ixveren.Mcp.Cartographer;
using Ixveren.Mcp.Desktop;
using Ixveren.Mcp.Runs;
using Ixveren.Mcp.Tools;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

/// <summary>
/// Entry point: either runs the offline self-test and exits, or hosts the MCP desktop tool server
/// over stdio until the host shuts down.
/// </summary>
internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        // --self-test exercises capture / pixel-diff / JSONL formatting
        // without ever touching the mouse or the keyboard and without
        // starting an MCP server. Safe to run on any developer machine.
        if (args.Any(arg => string.Equals(arg, "--self-test", StringComparison.OrdinalIgnoreCase)))
        {
            return SelfTest.Run();
        }

        // Configure DPI awareness BEFORE constructing the host so that
        // display scaling does not force Windows to hand the process
        // virtualized ("Modo de Compatibilidade de DPI") coordinates.
        DisplayInfo.EnsureDpiAwareness();

        HostApplicationBuilder builder = Host.CreateApplicationBuilder(args);

        // Both services are singletons, so every tool call in the process shares one run log and
        // one client.
        builder.Services.AddSingleton(_ => RunLog.CreateFromEnvironment());
        builder.Services.AddSingleton(_ => new CartographerClient(null));
        builder.Services
            .AddMcpServer()
            .WithStdioServerTransport()
            .WithTools<DesktopTools>();

        // MCP uses stdout as the protocol channel, so logs go to stderr.
        builder.Logging.ClearProviders();
        // A Trace threshold sends every level to stderr; anything written to stdout would corrupt
        // the protocol stream.
        builder.Logging.AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace);

        await builder.Build().RunAsync();
        // Reached only after the host stops; a failure inside RunAsync propagates instead of
        // returning a code.
        return 0;
    }
}
