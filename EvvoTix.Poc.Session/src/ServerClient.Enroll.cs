using System.IO;
using System.Linq;
using System.Net.Security;
using System.Text.Json;
using EvvoTix.Poc.Session.Ice;

namespace EvvoTix.Poc.Session;

sealed partial class ServerClient
{
    // ----------------------------------------------------------- pairing

    public enum EnrollState { Pending, Enrolled, Rejected, Closed, Full }

    /// <summary>
    /// Pair without an invite: ask the Server to enrol this device under its computer name.
    /// One frame out, one frame in; an operator on the Server decides, so the answer may be
    /// pending, and a refusal comes back with the Server's message.
    /// </summary>
    public static async Task<(EnrollState State, ClientConfig? Config, string Message)> RequestEnrollmentAsync(
        IReadOnlyList<string> addresses, string serverFingerprint, DeviceIdentity me, string computerName,
        CancellationToken ct)
    {
        var (ssl, _) = await OpenAsync(addresses, serverFingerprint, me, ct).ConfigureAwait(false);
        await using var fs = new FrameStream(ssl);

        await fs.WriteJsonAsync(new { type = "enroll-request", computer = ComputerName.Sanitize(computerName) }, ct)
            .ConfigureAwait(false);
        var reply = await fs.ReadJsonAsync(ct).ConfigureAwait(false)
            ?? throw new IOException("Server bağlantıyı kapattı.");

        switch (Json.Str(reply, "type"))
        {
            case "enrolled":
                // The first address becomes the primary, and the rest are kept as alternates in
                // order.
                var cfg = new ClientConfig(addresses[0], serverFingerprint, Json.Str(reply, "id"),
                    Json.Str(reply, "name"), me.Role, addresses.Skip(1).ToArray());
                cfg.Save();
                return (EnrollState.Enrolled, cfg, "");
            case "enroll-pending":
                return (EnrollState.Pending, null, "");
        }

        // A refusal is read from code, not type; an unknown code turns into an exception carrying
        // the server's message.
        var state = Json.Str(reply, "code") switch
        {
            "enroll-rejected" => EnrollState.Rejected,
            "enroll-closed" => EnrollState.Closed,
            "enroll-full" => EnrollState.Full,
            _ => throw new InvalidOperationException("Kayıt isteği: " + Json.Str(reply, "message")),
        };
        return (state, null, Json.Str(reply, "message"));
    }

    /// <summary>The displayed pairing code for BOTH operators to read aloud over a second
    /// channel. Derived, never transmitted.</summary>
    public static string EnrollmentCode(string serverFingerprint, string deviceFingerprint)
        => Sas.Compute(serverFingerprint, deviceFingerprint);
}
