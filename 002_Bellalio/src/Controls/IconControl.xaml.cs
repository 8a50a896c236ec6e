/*
 * Shows a glyph from FontAwesomeIconCatalog in the IconText element, choosing the glyph, font
 * family and weight from the icon name. UpdateIcon runs again when Icon changes, when the template
 * is applied and when the control gets a new visual parent, so the text catches up whichever of
 * these comes first.
 */
using System.Windows;
using System.Windows.Controls;
using Bellalio.Helpers;

namespace Bellalio.Controls;

public partial class IconControl : UserControl
{
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(
            nameof(Icon),
            typeof(string),
            typeof(IconControl),
            new PropertyMetadata(null, OnIconChanged));

    public static readonly DependencyProperty IconSizeProperty =
        DependencyProperty.Register(
            nameof(IconSize),
            typeof(double),
            typeof(IconControl),
            new PropertyMetadata(16.0));

    public string? Icon
    {
        get => (string?)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public double IconSize
    {
        get => (double)GetValue(IconSizeProperty);
        set => SetValue(IconSizeProperty, value);
    }

    public IconControl()
    {
        InitializeComponent();
    }

    private static void OnIconChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is IconControl control)
        {
            control.UpdateIcon();
        }
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        UpdateIcon();
    }

    protected override void OnVisualParentChanged(DependencyObject oldParent)
    {
        base.OnVisualParentChanged(oldParent);
        UpdateIcon();
    }

    private void UpdateIcon()
    {
        // IconText stays null until InitializeComponent has connected the XAML, so a call made
        // before then is skipped and the later hooks fill in the text.
        if (IconText == null) return;

        if (Icon == null)
        {
            IconText.Text = string.Empty;
            return;
        }

        var icon = Icon!;
        
        // The glyph is set before the font. If the font lookup throws, the text has still changed
        // and keeps the previous font and weight.
        IconText.Text = FontAwesomeIconCatalog.GetGlyph(icon);
        
        // Aplica a fonte correta baseada no nome do ícone
        try
        {
            IconText.FontFamily = FontAwesomeIconCatalog.GetFontFamilyResource(icon);
            IconText.FontWeight = FontWeight.FromOpenTypeWeight(FontAwesomeIconCatalog.GetFontWeight(icon));
        }
        catch
        {
            // Fallback silencioso se não conseguir mudar a fonte
        }
    }
}
