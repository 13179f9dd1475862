/*
 * Holds the fonts, colours and icon the forms share, and factories that return controls already
 * styled with them. The font family is taken from the system message-box font, so the text matches
 * the system's dialogs. The layout factories fit together: a fixed-width top-down column, labels
 * that wrap at that same width, and rows of buttons inside it. All fields are static and created
 * once, so every control shares the same Font and Icon instances.
 */
namespace VelneVel.Tray;

/// <summary>The look shared by every window: fonts, colours, the icon, and small factories for the controls the forms build.</summary>
internal static class Theme
{
    /// <summary>
    /// The ?? covers a null message-box font by falling back to the generic sans-serif family.
    /// </summary>
    private static readonly FontFamily Family = SystemFonts.MessageBoxFont?.FontFamily ?? FontFamily.GenericSansSerif;

    /// <summary>
    /// Sizes are in points: Body 9.75, Small 8.25, Title 14 bold, and Strong is Body's size in
    /// bold.
    /// </summary>
    public static readonly Font Body = new(Family, 9.75f);
    public static readonly Font Small = new(Family, 8.25f);
    public static readonly Font Title = new(Family, 14f, FontStyle.Bold);
    public static readonly Font Strong = new(Family, 9.75f, FontStyle.Bold);

    public static readonly Color Accent = Color.FromArgb(0, 103, 192);
    public static readonly Color Muted = Color.FromArgb(96, 96, 96);
    public static readonly Color Danger = Color.FromArgb(196, 43, 28);
    public static readonly Color Warning = Color.FromArgb(214, 134, 0);
    public static readonly Color Ok = Color.FromArgb(16, 124, 16);

    /// <summary>
    /// Private because only CardPanel uses this shading.
    /// </summary>
    private static readonly Color Card = Color.FromArgb(243, 243, 243);

    /// <summary>A blank placeholder shipped inside the executable (AppIcon.ico); it carries 16 to 256 pixel sizes.</summary>
    public static Icon AppIcon { get; } = LoadIcon();

    private static Icon LoadIcon()
    {
        // The name must match the embedded resource's manifest name exactly; a null stream turns
        // into an InvalidOperationException.
        using var stream = typeof(Theme).Assembly.GetManifestResourceStream("VelneVel.Tray.AppIcon.ico")
            ?? throw new InvalidOperationException("AppIcon.ico is not embedded");
        return new Icon(stream);
    }

    public static void Apply(Form form)
    {
        form.Font = Body;
        // Window colours come from the system, so forms follow the system colour scheme, while the
        // accent and status colours stay fixed.
        form.BackColor = SystemColors.Window;
        form.ForeColor = SystemColors.WindowText;
        form.Icon = AppIcon;
    }

    /// <summary>Controls stacked top to bottom in a column of fixed width.</summary>
    public static FlowLayoutPanel Column(int width) => new()
    {
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        MinimumSize = new Size(width, 0),
        MaximumSize = new Size(width, 0),
        Margin = Padding.Empty,
        Padding = Padding.Empty,
    };

    /// <summary>Controls side by side, left to right.</summary>
    public static FlowLayoutPanel Row(params Control[] controls)
    {
        // The top margin of 8 separates the row from the control above; callers may replace it, as
        // PairingForm does.
        var row = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(0, 8, 0, 0),
            Padding = Padding.Empty,
        };
        row.Controls.AddRange(controls);
        return row;
    }

    /// <summary>A label that wraps at <paramref name="width"/> when one is given.</summary>
    public static Label Label(string text, Font font, Color? color = null, int width = 0)
    {
        // A zero in MaximumSize means no limit: with width 0 the label grows on one line, and with
        // a width, AutoSize wraps the text at it.
        var label = new Label
        {
            Text = text,
            Font = font,
            AutoSize = true,
            MaximumSize = new Size(width, 0),
            Margin = new Padding(0, 2, 0, 6),
        };
        // Without a colour the label keeps the ForeColor it inherits from its parent.
        if (color is { } c) label.ForeColor = c;
        return label;
    }

    public static CheckBox Check(string text, bool isChecked) => new()
    {
        Text = text,
        Checked = isChecked,
        Font = Body,
        AutoSize = true,
        Margin = new Padding(0, 3, 0, 3),
    };

    public static LinkLabel Link(string text, Action onClick)
    {
        var link = new LinkLabel
        {
            Text = text,
            Font = Small,
            AutoSize = true,
            LinkColor = Accent,
            ActiveLinkColor = Accent,
            LinkBehavior = LinkBehavior.HoverUnderline,
            Margin = new Padding(0, 2, 0, 2),
        };
        // The click handler ignores the link's event arguments, so the whole text acts as one
        // link.
        link.LinkClicked += (_, _) => onClick();
        return link;
    }

    /// <summary>A lightly shaded box around <paramref name="content"/>, <paramref name="width"/> wide.</summary>
    public static Panel CardPanel(Control content, int width)
    {
        // Only MinimumSize is set, so the card grows wider than width when its content is wider.
        var card = new Panel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = Card,
            Padding = new Padding(12, 10, 12, 10),
            MinimumSize = new Size(width, 0),
            Margin = new Padding(0, 8, 0, 8),
        };
        card.Controls.Add(content);
        return card;
    }

    /// <summary>The one button a window most expects to be pressed.</summary>
    public static Button Primary(string text)
    {
        var button = Button(text);
        // Flat style with no border, together with UseVisualStyleBackColor off, lets the Accent
        // back colour show instead of the system button face.
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 0;
        button.BackColor = Accent;
        button.ForeColor = Color.White;
        button.UseVisualStyleBackColor = false;
        return button;
    }

    /// <summary>
    /// Secondary buttons keep the system look.
    /// </summary>
    public static Button Secondary(string text) => Button(text);

    /// <summary>
    /// GrowOnly with a 96×30 minimum widens buttons for long text but never shrinks them below that
    /// size; the right margin of 8 spaces buttons in a row.
    /// </summary>
    private static Button Button(string text) => new()
    {
        Text = text,
        Font = Body,
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowOnly,
        MinimumSize = new Size(96, 30),
        Padding = new Padding(8, 0, 8, 0),
        Margin = new Padding(0, 0, 8, 0),
        UseVisualStyleBackColor = true,
    };
}
