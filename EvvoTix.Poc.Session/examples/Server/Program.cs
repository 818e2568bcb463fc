using System.Net;
using System.Runtime.InteropServices;
using EvvoTix.Poc.Session;

// BELTARO Server: the signalling server on this computer's data folder.
//   --bind IP:PORT[,IP:PORT…]        first address, then extra binds (required)
//   --advertise HOST:PORT[,HOST:PORT…] addresses handed to clients in the welcome
//   --stun PORT                      STUN responder on the bound addresses (0 = any free port)
// Data: Paths.RoleDir("server") (the BELTARO_DATA variable moves the root); log: Paths.LogDir/server.log.

static string[] Values(string[] args, string flag)
{
    int i = Array.IndexOf(args, flag);
    return i < 0 || i + 1 >= args.Length ? [] : args[i + 1].Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
}

var binds = Values(args, "--bind").Select(IPEndPoint.Parse).ToList();
if (binds.Count == 0)
{
    Console.Error.WriteLine("kullanım: EvvoTix.Poc.Server --bind IP:PORT[,IP:PORT…] [--advertise HOST:PORT[,…]] [--stun PORT]");
    return 2;
}
int stun = Values(args, "--stun") is [var s] ? int.Parse(s) : -1;

var dataDir = Paths.RoleDir("server");
var log = new DiagLog(Path.Combine(Paths.LogDir, "server.log"));
using var identity = DeviceIdentity.LoadOrCreate("server", dataDir);
var server = new SignalingServer(dataDir, identity, binds[0], log, new ServerOptions
{
    ExtraBinds = binds.Skip(1).ToList(),
    AdvertisedAddresses = Values(args, "--advertise"),
    StunPort = stun,
});
server.Start();
Console.WriteLine($"Server parmak izi: {server.Fingerprint}");
foreach (var e in server.Endpoints) Console.WriteLine($"dinleniyor: {e}");
foreach (var (e, why) in server.FailedBinds) Console.WriteLine($"bağlanamadı: {e} ({why})");
if (server.StunPort > 0) Console.WriteLine($"STUN: {server.StunPort}");
Console.WriteLine($"veri: {dataDir}");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.TrySetResult(); });
await stop.Task;
Console.WriteLine("durduruluyor");
await server.DisposeAsync();
return 0;
