/*
 * Entry point that parses a --port option, then builds a generic host that loads JSON settings and
 * Serilog, and runs CanCommTcpServer as a hosted service on that port until cancelled.
 */
using System.CommandLine;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using BRIRIREX.Can.LegacyHost;
using Serilog;

internal class Program
{
    private static int Main(string[] args)
    {
        var portOption = new Option<int>("--port")
        {
            Description = "TCP port the CAN comm server will listen on.",
            DefaultValueFactory = (_) => CanCommTcpServer.DefaultPort
        };
        var rootCommand = new RootCommand("BRIRIREX CAN legacy host. Hosts CANcomm.dll for access over TCP.");
        rootCommand.Options.Add(portOption);
        // The action runs only after parsing succeeds, so port holds either the given value or
        // CanCommTcpServer.DefaultPort.
        rootCommand.SetAction(async (parseResult, cancellationToken) =>
        {
            var port = parseResult.GetValue(portOption);
            var builder = Host.CreateApplicationBuilder(args);
            builder.Configuration.AddJsonFile("BRIRIREX.Can.LegacyHost.settings.json");
            builder.Services.AddSerilog((services, lc) => lc.ReadFrom.Configuration(builder.Configuration));
            builder.Services.Configure<CanCommTcpServerSettings>(s => s.Port = port);
            builder.Services.AddSingleton<CanCommTcpServer>();
            // Resolves the same singleton registered above, so the hosted service and any other
            // consumer share one server instance.
            builder.Services.AddHostedService(sp => sp.GetRequiredService<CanCommTcpServer>());
            // Flushes Serilog even when the host throws, so final log lines are written.
            try { await builder.Build().RunAsync(cancellationToken); } finally { Log.CloseAndFlush(); }
        });
        return rootCommand.Parse(args).Invoke();
    }
}
