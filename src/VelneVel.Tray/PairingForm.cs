/*
 * Shows a pairing code as a QR image with a status line, and polls the view model once a second
 * until the phase reaches Connected. ShowSingle keeps at most one window through the static _open
 * field, which FormClosed clears. The constructor builds the layout, asks the model for a fresh
 * code and starts the timer. Each tick and each renew click passes a PairingView to Apply, which
 * updates the QR payload, the copy button and the message colour.
 */
using VelneVel.Tray.Core;

namespace VelneVel.Tray;

/// <summary>Connecting an iPhone: the pairing code as a QR, where the wait for it stands, and a way to copy or renew it.</summary>
internal sealed class PairingForm : Form
{
    /// <summary>
    /// Column width in pixels; the QR's left margin comes from it, (320 − 220) / 2 = 50, so the
    /// 220-pixel code sits centred.
    /// </summary>
    private const int Width_ = 320;
    /// <summary>
    /// The window ShowSingle brings forward; reset to null on close so the next request builds a
    /// new one.
    /// </summary>
    private static PairingForm? _open;
    private readonly TrayViewModel _model;
    private readonly QrView _qr;
    private readonly Label _message;
    private readonly Button _copy;
    /// <summary>
    /// A WinForms timer ticks on the UI thread, so its handler can set controls directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };

    /// <summary>One pairing window at a time: a second request brings the open one forward.</summary>
    public static void ShowSingle(TrayViewModel model)
    {
        if (_open is { IsDisposed: false })
        {
            _open.Activate();
            return;
        }
        _open = new PairingForm(model);
        _open.FormClosed += (_, _) => _open = null;
        _open.Show();
        _open.Activate();
    }

    private PairingForm(TrayViewModel model)
    {
        _model = model;
        Theme.Apply(this);
        Text = Strings.PairingTitle;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        var column = Theme.Column(Width_);
        column.Controls.Add(Theme.Label(Strings.PairingTitle, Theme.Title));
        column.Controls.Add(Theme.Label(Strings.PairingInstructions, Theme.Body, Theme.Muted, Width_));
        _qr = new QrView { Size = new Size(220, 220), Margin = new Padding((Width_ - 220) / 2, 8, 0, 8) };
        column.Controls.Add(_qr);
        _message = Theme.Label("", Theme.Small, Theme.Muted, Width_);
        column.Controls.Add(_message);

        var renew = Theme.Secondary(Strings.PairingNew);
        // The timer is started again because Apply stops it once connected, and a new code must be
        // polled from the start.
        renew.Click += (_, _) => { Apply(_model.NewPairingCode()); _timer.Start(); };
        _copy = Theme.Secondary(Strings.PairingCopy);
        _copy.Click += (_, _) =>
        {
            // Nothing happens while no code is shown; Apply also disables the button in that case.
            if (_model.CurrentPairingText is not { } text) return;
            Clipboard.SetText(text);
            _copy.Text = Strings.PairingCopied;
        };
        var done = Theme.Primary(Strings.ActionDone);
        done.Click += (_, _) => Close();
        var row = Theme.Row(renew, _copy, done);
        row.Margin = new Padding(0, 12, 0, 0);
        column.Controls.Add(row);
        AcceptButton = done;
        CancelButton = done;

        var host = new Panel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(24, 20, 24, 16),
            BackColor = Color.Transparent,
        };
        host.Controls.Add(column);
        Controls.Add(host);

        _timer.Tick += (_, _) => Apply(_model.PairingStatus());
        // The timer is disposed here because it is not held in a components container that would
        // dispose it with the form.
        FormClosed += (_, _) => _timer.Dispose();
        // Every opening asks for a new code rather than reusing one shown earlier.
        Apply(_model.NewPairingCode());
        _timer.Start();
    }

    private void Apply(PairingView view)
    {
        // Compared before assignment: a changed or removed code puts the copy label back, while
        // the same code keeps "copied".
        if (view.QrText != _qr.Payload) _copy.Text = Strings.PairingCopy;
        _qr.Payload = view.QrText;
        _copy.Enabled = view.QrText is not null;
        _message.Text = view.Message;
        // Connected shows as Ok, Waiting as Muted, and any other phase as Warning.
        _message.ForeColor = view.Phase == PairingPhase.Connected ? Theme.Ok
            : view.Phase == PairingPhase.Waiting ? Theme.Muted : Theme.Warning;
        // Polling ends at Connected; only the renew button starts it again.
        if (view.Phase == PairingPhase.Connected) _timer.Stop();
    }
}
