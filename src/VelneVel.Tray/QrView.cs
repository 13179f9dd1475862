using System.ComponentModel;
using QRCoder;
using VelneVel.Tray.Core;

namespace VelneVel.Tray;

/// <summary>Draws <see cref="Payload"/> as a QR code, dark modules on white, scaled to whole pixels and centred.
/// Nothing is drawn while the payload is null.</summary>
internal sealed class QrView : Control
{
    /// <summary>How much of the code may be damaged and still read.</summary>
    private const QrEcc Ecc = QrEcc.Medium;
    private string? _payload;
    private QRCodeData? _code;

    public QrView()
    {
        // Double-buffered, fully owner-painted, and repainted on resize, so the code redraws
        // without flicker.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                 ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        BackColor = Color.White;
        ForeColor = Color.Black;
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string? Payload
    {
        get => _payload;
        set
        {
            // The same payload keeps the cached code and skips a repaint.
            if (value == _payload) return;
            _payload = value;
            // The old code is disposed; a new one is generated lazily on the next paint.
            _code?.Dispose();
            _code = null;
            Invalidate();
        }
    }

    private static QRCodeGenerator.ECCLevel Level(QrEcc ecc) => ecc switch
    {
        QrEcc.Low => QRCodeGenerator.ECCLevel.L,
        QrEcc.Quartile => QRCodeGenerator.ECCLevel.Q,
        QrEcc.High => QRCodeGenerator.ECCLevel.H,
        _ => QRCodeGenerator.ECCLevel.M,
    };

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (_payload is null) return;
        // Generated at most once per payload, and only when actually painted.
        _code ??= QRCodeGenerator.GenerateQrCode(_payload, Level(Ecc));

        // The matrix already holds the quiet zone around the code.
        var modules = _code.ModuleMatrix;
        var count = modules.Count;
        // Cells are whole pixels. For example, 220 pixels and 29 modules give 7-pixel cells, 203
        // pixels drawn and an 8-pixel margin each side. Below one pixel per module it still draws,
        // and overflows.
        var cell = Math.Max(1, Math.Min(ClientSize.Width, ClientSize.Height) / count);
        var left = (ClientSize.Width - cell * count) / 2;
        var top = (ClientSize.Height - cell * count) / 2;
        using var dark = new SolidBrush(ForeColor);
        for (var y = 0; y < count; y++)
            for (var x = 0; x < count; x++)
                if (modules[y][x])
                    e.Graphics.FillRectangle(dark, left + x * cell, top + y * cell, cell, cell);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _code?.Dispose();
        base.Dispose(disposing);
    }
}
