// A plain stand-in for the maker's LansaVio server, which is not in this repository. It does the
// server's side of what lansavio-agent talks to, for real and on 127.0.0.1 only: enrollment, certificate
// renewal, sync, correlation and the threat-list push. It never sends or signs a licence.
//
//   serve --dir <folder> [--port <n>] [--no-renew] [--no-sync]
//       makes the CA and the server's certificate in the folder on first start, prints the fingerprint
//       and a one-time enrollment code, and serves until Ctrl+C (port 8443 unless told; 0 takes a free one);
//       --no-renew and --no-sync leave out those routes, as a server that does not offer them
//   code --dir <folder>       one more one-time enrollment code
//   push --dir <folder> --to https://127.0.0.1:<port> --sensor <id> --name <list> --file <path>
//       pushes a threat list to a sensor's listener ("addresses" is the server address list)
//
// The folder holds ca-*.pem and server-*.pem, enroll-codes.txt, what sync offers (addresses.txt in the
// server address list format, public-lists/<name>.txt) and correlation.jsonl, one accepted envelope a line.
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using LansaVio.Core.Protocol;

namespace LansaVio.Stubs.Server;

internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        try
        {
            if (args is not ["serve" or "code" or "push", ..])
                throw new ArgumentException("usage: serve|code|push --dir <folder> ... (see the top of stubs/LansaVioServer/Program.cs)");
            var options = new Dictionary<string, string>(StringComparer.Ordinal);
            for (var index = 1; index < args.Length; index++)
                options[args[index]] = args[index] is "--no-renew" or "--no-sync" ? ""
                    : index + 1 < args.Length ? args[++index] : throw new ArgumentException(args[index] + " needs a value");
            var folder = options.GetValueOrDefault("--dir") ?? throw new ArgumentException("--dir is required");
            switch (args[0])
            {
                case "serve":
                {
                    await using var server = new StandInServer(folder, !options.ContainsKey("--no-renew"), !options.ContainsKey("--no-sync"), Console.Out);
                    server.Start(int.Parse(options.GetValueOrDefault("--port", "8443"), NumberStyles.None, CultureInfo.InvariantCulture));
                    var code = server.NewCode();
                    Console.WriteLine($"LansaVio stand-in server {StandInServer.ServerId} on {server.Url}");
                    Console.WriteLine($"fingerprint {server.Fingerprint}");
                    Console.WriteLine($"enrollment code {code}");
                    Console.WriteLine($"enroll a sensor: lansavio-agent enroll --server 127.0.0.1:{server.Port} --code {code} --fingerprint {server.Fingerprint}");
                    using var stop = new CancellationTokenSource();
                    Console.CancelKeyPress += (_, press) => { press.Cancel = true; stop.Cancel(); };
                    using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, signal => { signal.Cancel = true; stop.Cancel(); });
                    try { await Task.Delay(Timeout.Infinite, stop.Token); }
                    catch (OperationCanceledException) { }
                    return 0;
                }
                case "code":
                {
                    await using var server = new StandInServer(folder);
                    Console.WriteLine(server.NewCode());
                    return 0;
                }
                default: // push
                {
                    await using var server = new StandInServer(folder);
                    var status = await server.PushAsync(Required(options, "--to"), Required(options, "--sensor"), Required(options, "--name"),
                        File.ReadAllBytes(Required(options, "--file")), CancellationToken.None);
                    Console.WriteLine($"push: HTTP {status}");
                    return status is >= 200 and < 300 ? 0 : 1;
                }
            }
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or CryptographicException
            or CorrelationException or FormatException or TimeoutException or System.Net.Sockets.SocketException)
        {
            Console.Error.WriteLine("lansavio-server-standin: " + exception.Message);
            return 1;
        }
    }

    private static string Required(Dictionary<string, string> options, string name) =>
        options.GetValueOrDefault(name) ?? throw new ArgumentException(name + " is required");
}
