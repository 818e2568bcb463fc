/*
 * A single-window WinForms installer that gets the latest BELTARO build from the configured Server
 * and runs its setup. The constructor builds the header and body and wires the one button. A click
 * runs InstallAsync, which may first wait for an approval code to be confirmed, then checks for an
 * offered version, downloads it with progress, runs setup and reports the exit code. Three flags
 * coordinate with the closing handler: _busy blocks a second run and blocks closing, _waiting lets
 * closing cancel the approval wait through _cts, and _done turns the button into Close. Every
 * visible string is picked by T from the UI culture.
 */
using System.Drawing;
using System.Security.Authentication;
using EvvoTix.Poc.Session;
using static EvvoTix.Poc.Session.ServerClient;
using EvvoTix.Poc.Session.Update;

namespace EvvoTix.Poc.BeltaroInstaller;

internal sealed class InstallerForm : Form
{
    private static readonly Color Orange = Color.FromArgb(255, 121, 0);
    private static readonly Color Dark = Color.FromArgb(36, 39, 44);
    private static readonly Color Gray = Color.FromArgb(107, 114, 128);
    /// <summary>
    /// Read once at type initialization, so a later change of the UI culture does not switch the
    /// language.
    /// </summary>
    private static readonly bool Tr = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "tr";

    private readonly Label _status = new()
    {
        AutoSize = false, Height = 48, Dock = DockStyle.Top, ForeColor = Gray,
        Name = "status"
    };
    /// <summary>
    /// A Maximum of 1000 gives steps of a tenth of a percent. The bar stays hidden except while a
    /// download runs.
    /// </summary>
    private readonly ProgressBar _bar = new() { Dock = DockStyle.Top, Height = 8, Style = ProgressBarStyle.Continuous, Maximum = 1000, Visible = false };
    private readonly Button _install = new() { Dock = DockStyle.Bottom, Height = 44, Name = "installButton" };

    /// <summary>
    /// Null means the installer has no configuration. The button then stays disabled and
    /// InstallAsync returns at once.
    /// </summary>
    private readonly InstallerConfig? _config = InstallerConfig.Embedded();
    /// <summary>
    /// One source is shared by every awaited step. It is cancelled only from FormClosing while the
    /// approval wait is pending.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private bool _busy;
    private bool _done;
    private bool _waiting;

    /// <summary>
    /// Returns the Turkish text when the UI language is Turkish, otherwise the English text.
    /// </summary>
    private static string T(string tr, string en) => Tr ? tr : en;

    public InstallerForm()
    {
        Text = T("BELTARO Kurulum", "BELTARO Installer");
        Font = new Font("Segoe UI", 9.75f);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(480, 380);
        BackColor = Color.White;

        // The icon resource is optional; the stream is disposed only after the Icon has been built
        // from it.
        using (Stream? s = typeof(InstallerForm).Assembly.GetManifestResourceStream("beltaro.ico"))
        {
            if (s is not null) Icon = new Icon(s);
        }

        Panel header = new() { Dock = DockStyle.Top, Height = 72, BackColor = Dark };
        PictureBox pb = new()
        {
            Size = new Size(44, 44),
            Location = new Point(20, 14),
            SizeMode = PictureBoxSizeMode.Zoom
        };
        // A 48x48 variant of the form icon is drawn into the 44x44 box, which Zoom scales down.
        if (Icon is not null) pb.Image = new Icon(Icon, new Size(48, 48)).ToBitmap();
        header.Controls.Add(pb);
        header.Controls.Add(new Label
        {
            AutoSize = true, Text = "BELTARO", ForeColor = Color.White,
            Font = new Font("Segoe UI Semibold", 18f),
            Location = new Point(74, 18)
        });

        Panel body = new() { Dock = DockStyle.Fill, Padding = new Padding(24, 20, 24, 20), BackColor = Color.White };
        Label title = new()
        {
            AutoSize = false, Height = 34, Dock = DockStyle.Top, ForeColor = Dark,
            Font = new Font("Segoe UI Semibold", 12.5f), Text = T("BELTARO'in son sürümünü kur", "Install the latest BELTARO")
        };
        _status.Text = _config is null
            ? T("Bu yükleyici yapılandırılmamış (Server adresi yok).", "This installer is not configured (no Server address).")
            : T("BELTARO Server'dan son sürüm indirilecek, imzası doğrulanıp kurulacak. Bu bilgisayar kayıtlıysa kimliği ve izinleri korunur.",
                "The latest version is downloaded from BELTARO Server, its signature verified, then installed. A registered computer keeps its identity and permissions.");

        _install.Text = T("Kur", "Install");
        _install.FlatStyle = FlatStyle.Flat;
        _install.BackColor = Orange;
        _install.ForeColor = Color.White;
        _install.Font = new Font("Segoe UI Semibold", 11f);
        _install.FlatAppearance.BorderSize = 0;
        _install.Enabled = _config is not null;
        // The same button installs and, once _done is set, closes the form.
        _install.Click += async (_, _) =>
        {
            if (_done) Close();
            else await InstallAsync();
        };

        // Docked controls added later take their edge first, so title ends up above status, status
        // above the bar, and the header added last sits above the body.
        body.Controls.Add(_install);
        body.Controls.Add(_bar);
        body.Controls.Add(_status);
        body.Controls.Add(title);
        Controls.Add(body);
        Controls.Add(header);

        // While the approval wait runs, closing cancels it and the form still closes. During any
        // other busy step the close is refused, and otherwise it proceeds.
        FormClosing += (_, e) =>
        {
            if (_waiting) _cts.Cancel();
            else if (_busy) e.Cancel = true;
        };
    }

    private async Task InstallAsync()
    {
        // This guards against re-entry even though the button is disabled on the next lines.
        if (_config is null || _busy) return;
        _busy = true;
        _install.Enabled = false;
        // Each attempt gets its own temp folder, named from the first 8 hex characters of a new
        // GUID, for example beltaro-yukleyici-3f2a9c1e.
        string workDir = Path.Combine(
            Path.GetTempPath(),
            "beltaro-yukleyici-" + Guid.NewGuid().ToString("N")[..8]);
        // A new core is built per attempt and cleaned up in the finally block on every exit path.
        InstallerCore core = new(_config, UpdateKeys.Trusted, workDir, null);
        try
        {
            if (InstallerCore.NeedsEnrollment)
            {
                // The status label is enlarged to hold the multi-line approval text and is set
                // back to 48 once the wait ends.
                _status.Height = 130;
                // The ceremony can wait for the Server owner: the code is never shared out of
                // band — the owner reads it here and approves it in the Console.
                Progress<(string Code, string Detail)> code = new(x =>
                    _status.Text = T(
                        "Bu bilgisayar BELTARO'e kayıt istedi.\n\nONAY KODU:  " + x.Code + "\n\n" +
                        "Server sahibi BELTARO Server Konsolu'nda AYNI kodu onaylayınca kurulum kendiliğinden başlar. Bekleniyor…",
                        "This computer requested BELTARO registration.\n\nAPPROVAL CODE:  " + x.Code + "\n\n" +
                        "Installation starts once the Server owner approves the SAME code in BELTARO Server Console. Waiting…") +
                        (x.Detail.Length > 0 ? T("\n(Server'a ulaşılamadı, yeniden deneniyor.)", "\n(Server unreachable, retrying.)") : ""));
                // The flag is set only around this await, so closing cancels just the approval
                // wait. The finally resets it even when the wait throws or is cancelled.
                _waiting = true;
                (EnrollState State, string Detail) enroll;
                try { enroll = await core.EnrollWithApprovalAsync(code, _cts.Token); }
                finally { _waiting = false; }
                _status.Height = 48;
                // Every result but Enrolled ends the attempt with the button enabled again, so the
                // user can retry without restarting the program.
                if (enroll.State != EnrollState.Enrolled)
                {
                    // Rejected and Full get fixed messages. Any other non-Enrolled state shows the
                    // returned detail, or a generic message if the detail is empty.
                    _status.Text = enroll.State switch
                    {
                        EnrollState.Rejected => T("Kayıt isteği Server'da reddedildi.", "The registration request was rejected."),
                        EnrollState.Full => T("Server'da çok fazla bekleyen istek var; sonra yeniden deneyin.", "Too many pending requests; try later."),
                        _ => enroll.Detail.Length > 0 ? enroll.Detail
                            : T("Server kayıt isteği kabul etmiyor.", "The Server is not accepting registration requests.")
                    };
                    _install.Enabled = true;
                    return;
                }
                _status.Text = T("Kayıt onaylandı.", "Registration approved.");
            }

            _status.Text = T("BELTARO Server'a bağlanılıyor…", "Connecting to BELTARO Server…");
            (UpdateVerdict verdict, UpdateManifest? m, Func<IProgress<double>, CancellationToken, Task<InstallerCore.Result>>? download) =
                await core.CheckAsync(_cts.Token);
            // With no downloader or manifest there are three outcomes. Any verdict other than
            // UpToDate shows the verdict name, UpToDate with NotOffered asks for an Update Offer,
            // and otherwise no version is published.
            if (download is null || m is null)
            {
                _status.Text = verdict != UpdateVerdict.UpToDate
                    ? T("Sürüm bilgisi reddedildi: ", "Version information rejected: ") + verdict.ToString()
                    : core.NotOffered
                        ? T("Server bu bilgisayara sürüm sunmadı. BELTARO Server Konsolu'nda bu cihaza \"Update Offer\" yapın ve yeniden deneyin.",
                            "The Server did not offer a version to this computer. Use \"Update Offer\" for it in BELTARO Server Console and try again.")
                        : T("Server'da yayınlanmış sürüm yok.", "No version is published on the Server.");
                _install.Enabled = true;
                return;
            }

            _status.Text = T("BELTARO " + m.Version + " indiriliyor…", "Downloading BELTARO " + m.Version + "…");
            // The Progress instance below is created on the UI thread, so its callback updates the
            // bar on that thread.
            _bar.Visible = true;
            // A fraction is scaled by the bar's Maximum (1000) and clamped; for example 0.4567
            // gives 456, and values outside 0..1 stop at the ends.
            Progress<double> progress = new(x => _bar.Value = Math.Clamp((int)(x * _bar.Maximum), 0, _bar.Maximum));
            // The returned Result supplies the verified version text and the path of the setup
            // file that RunSetupAsync runs.
            InstallerCore.Result r = await download(progress, _cts.Token);
            _bar.Visible = false;
            _status.Text = T("BELTARO " + r.Version + " doğrulandı. Kurulum açılıyor (yönetici onayı istenecek)…",
                "BELTARO " + r.Version + " verified. Opening setup (administrator approval)…");

            // This is taken a minute before setup starts and passed to SendSetupLogsAsync as the
            // start time.
            DateTime setupStarted = DateTime.UtcNow.AddMinutes(-1);
            int exitCode = await core.RunSetupAsync(m, r.SetupPath, _cts.Token);
            // Logs are sent only when setup exits with a nonzero code, and a count above zero adds
            // a note to the message.
            int logsSent = exitCode == 0 ? 0 : await InstallerCore.SendSetupLogsAsync(setupStarted, null, _cts.Token);
            _status.Text = exitCode == 0
                ? T("BELTARO " + r.Version + " kuruldu.", "BELTARO " + r.Version + " installed.")
                : T($"Kurulum tamamlanmadı (çıkış {exitCode}). Önceki durum korunur.{(logsSent > 0 ? " Kurulum günlüğü Server'a gönderildi." : "")}",
                    $"Setup did not complete (exit {exitCode}). The previous state is kept.{(logsSent > 0 ? " The setup log was sent to the Server." : "")}");
            // After this point the button only closes the form; a later click never starts another
            // install.
            _done = true;
            _install.Text = T("Kapat", "Close");
            _install.Enabled = true;
        }
        catch (Exception ex) when (
            ex is IOException or InvalidDataException or InvalidOperationException
            or UnauthorizedAccessException or System.Net.Sockets.SocketException
            or AuthenticationException or PinMismatchException
            or OperationCanceledException or System.ComponentModel.Win32Exception)
        {
            // Only the listed exception types are handled here. Each one shows its message and
            // re-enables the button for a retry, and a PinMismatchException gets a security
            // prefix.
            _bar.Visible = false;
            _status.Text = (ex is PinMismatchException
                ? T("GÜVENLİK: Server kimliği beklenen değil; bağlanılmadı. ", "SECURITY: unexpected Server identity; not connected. ")
                : T("Kurulamadı: ", "Could not install: ")) + ex.Message;
            _install.Enabled = true;
        }
        finally
        {
            // This runs after early returns, failures and success alike. Clearing _busy lets the
            // next click start a new attempt and lets FormClosing allow the form to close.
            core.Cleanup();
            _busy = false;
        }
    }
}
