/*
 * Holds the shared colours and fonts of the credential dialogs and two styled WinForms controls
 * built on them. InputField wraps a borderless TextBox in a padded, bordered panel, and
 * ModernButton restyles itself each time its Variant changes.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Drive.Vpn.Windows.Tray.UI;

/// <summary>
/// Colours and fonts of the credential dialogs.
/// </summary>
internal static class Theme
{
    public static readonly Color Background = Color.FromArgb(248, 249, 251);
    public static readonly Color Surface = Color.White;
    public static readonly Color Border = Color.FromArgb(208, 213, 221);
    public static readonly Color Accent = Color.FromArgb(0, 95, 184);
    public static readonly Color TextPrimary = Color.FromArgb(24, 28, 36);
    public static readonly Color TextSecondary = Color.FromArgb(88, 96, 110);
    public static readonly Font FontBody = new("Segoe UI", 10F);
    public static readonly Font FontSmall = new("Segoe UI", 9F);
    public static readonly Font FontHeading = new("Segoe UI Semibold", 14F);
}

internal enum ButtonVariant
{
    Primary,
    Ghost
}

/// <summary>
/// A bordered text box of the given height; masked text shows as password characters.
/// </summary>
internal sealed class InputField : Panel
{
    public InputField(bool multiline, bool readOnly, bool masked, int height)
    {
        Height = height;
        Dock = DockStyle.Fill;
        Padding = new Padding(10, 9, 10, 6);
        Margin = new Padding(0);
        BackColor = Theme.Surface;
        BorderStyle = BorderStyle.FixedSingle;
        // The text box has no border of its own and fills the panel inside its padding, so the
        // panel's single border and surface colour form the visible frame.
        TextBox = new TextBox
        {
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.None,
            Multiline = multiline,
            ReadOnly = readOnly,
            UseSystemPasswordChar = masked,
            BackColor = Theme.Surface,
            ForeColor = Theme.TextPrimary,
            Font = Theme.FontBody
        };
        Controls.Add(TextBox);
        // A click on the padding focuses the text box.
        Click += (_, _) => TextBox.Focus();
    }

    public TextBox TextBox { get; }
}

/// <summary>
/// A flat button: Primary is filled with the accent colour, Ghost is plain text.
/// </summary>
internal sealed class ModernButton : Button
{
    /// <summary>
    /// An unset enum field is Primary, its first member, so the constructor's ApplyVariant call
    /// gives a new button the filled accent look.
    /// </summary>
    private ButtonVariant variant;

    public ModernButton()
    {
        FlatStyle = FlatStyle.Flat;
        Height = 36;
        Font = Theme.FontBody;
        Cursor = Cursors.Hand;
        ApplyVariant();
    }

    /// <summary>
    /// This matches the field's initial value, so the designer writes Variant into generated code
    /// only when it is Ghost.
    /// </summary>
    [DefaultValue(ButtonVariant.Primary)]
    public ButtonVariant Variant
    {
        get => variant;
        set
        {
            variant = value;
            ApplyVariant();
        }
    }

    private void ApplyVariant()
    {
        var primary = variant == ButtonVariant.Primary;
        BackColor = primary ? Theme.Accent : Theme.Background;
        ForeColor = primary ? Color.White : Theme.TextPrimary;
        FlatAppearance.BorderSize = primary ? 0 : 1;
        // The border colour is set for both variants, but it only shows on Ghost, whose border is
        // one pixel wide.
        FlatAppearance.BorderColor = Theme.Border;
    }
}
