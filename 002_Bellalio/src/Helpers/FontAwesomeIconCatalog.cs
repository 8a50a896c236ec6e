/*
 * Maps icon names to Font Awesome glyph code points and styles. From each style it derives the
 * font URI, the font weight or the FontFamily object a view needs to draw the icon. Every public
 * lookup goes through the Icons table and falls back to the Fallback glyph and the Solid style for
 * a null or unknown name. FontFamily objects come from application resources when present.
 * Otherwise they come from three Lazy instances that load the bundled fonts once and substitute
 * the system composite font if construction throws.
 */
using System.Collections.Generic;
using Bellalio.Models;
using System;
using System.Windows;
using System.Windows.Media;

namespace Bellalio.Helpers;
public static class FontAwesomeIconCatalog
{
    /// <summary>
    /// Each Lazy runs its factory only on the first Value access and caches the result, so each
    /// style's font URI is resolved at most once. The default Lazy mode also makes that first
    /// access thread-safe.
    /// </summary>
    private static readonly Lazy<FontFamily> SolidFamily = new(CreateSolidFamily);
    private static readonly Lazy<FontFamily> RegularFamily = new(CreateRegularFamily);
    private static readonly Lazy<FontFamily> BrandsFamily = new(CreateBrandsFamily);
    /// <summary>
    /// Built eagerly. The factories below can return it because static initializers have finished
    /// before any Lazy value is first read.
    /// </summary>
    private static readonly FontFamily FallbackFamily = new("Global User Interface");

    /// <summary>
    /// Keys are compared case-sensitively, so "iconhome" misses and gets the fallback. The
    /// index-initializer syntax overwrites a repeated key instead of throwing, so a duplicate name
    /// silently keeps only its last entry. Several names share a glyph, such as IconUsers and
    /// IconGroup.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, (string Glyph, FontAwesomeStyle Style)> Icons =
        new Dictionary<string, (string, FontAwesomeStyle)>
        {
            ["IconHome"] = ("\uF015", FontAwesomeStyle.Solid),
            ["IconSettings"] = ("\uF013", FontAwesomeStyle.Solid),
            ["IconFolder"] = ("\uF07B", FontAwesomeStyle.Solid),
            ["IconFolderOpen"] = ("\uF07C", FontAwesomeStyle.Solid),
            ["IconBook"] = ("\uF02D", FontAwesomeStyle.Solid),
            ["IconPackage"] = ("\uF466", FontAwesomeStyle.Solid),
            ["IconWarning"] = ("\uF071", FontAwesomeStyle.Solid),
            ["IconClose"] = ("\uF00D", FontAwesomeStyle.Solid),
            ["IconCopy"] = ("\uF0C5", FontAwesomeStyle.Solid),
            ["IconRefresh"] = ("\uF2F1", FontAwesomeStyle.Solid),
            ["IconBack"] = ("\uF060", FontAwesomeStyle.Solid),
            ["IconLink"] = ("\uF0C1", FontAwesomeStyle.Solid),
            ["IconTrash"] = ("\uF1F8", FontAwesomeStyle.Solid),
            ["IconLightbulb"] = ("\uF0EB", FontAwesomeStyle.Solid),
            ["IconMonitor"] = ("\uF108", FontAwesomeStyle.Solid),
            ["IconCheck"] = ("\uF00C", FontAwesomeStyle.Solid),
            ["IconChevronRight"] = ("\uF054", FontAwesomeStyle.Solid),
            ["IconChevronDown"] = ("\uF078", FontAwesomeStyle.Solid),
            ["IconBell"] = ("\uF0F3", FontAwesomeStyle.Solid),
            ["IconHelpCircle"] = ("\uF059", FontAwesomeStyle.Solid),
            ["IconUser"] = ("\uF007", FontAwesomeStyle.Solid),
            ["IconMessageCircle"] = ("\uF075", FontAwesomeStyle.Solid),
            ["IconUsers"] = ("\uF0C0", FontAwesomeStyle.Solid),
            ["IconSliders"] = ("\uF1DE", FontAwesomeStyle.Solid),
            ["IconActivity"] = ("\uF0E4", FontAwesomeStyle.Solid),
            ["IconClipboardList"] = ("\uF46D", FontAwesomeStyle.Solid),
            ["IconMenu"] = ("\uF0C9", FontAwesomeStyle.Solid),
            ["IconSend"] = ("\uF1D8", FontAwesomeStyle.Solid),
            ["IconSave"] = ("\uF0C7", FontAwesomeStyle.Solid),
            ["IconEye"] = ("\uF06E", FontAwesomeStyle.Solid),
            ["IconPaperclip"] = ("\uF0C6", FontAwesomeStyle.Solid),
            ["IconImage"] = ("\uF03E", FontAwesomeStyle.Solid),
            ["IconFile"] = ("\uF15B", FontAwesomeStyle.Solid),
            ["IconAudio"] = ("\uF028", FontAwesomeStyle.Solid),
            ["IconVideo"] = ("\uF03D", FontAwesomeStyle.Solid),
            ["IconSmile"] = ("\uF118", FontAwesomeStyle.Solid),
            ["IconVariable"] = ("\uF111", FontAwesomeStyle.Solid),
            ["IconSearch"] = ("\uF002", FontAwesomeStyle.Solid),
            ["IconUserAdd"] = ("\uF234", FontAwesomeStyle.Solid),
            ["IconContact"] = ("\uF022", FontAwesomeStyle.Solid),
            ["IconGroup"] = ("\uF0C0", FontAwesomeStyle.Solid),
            ["IconSelectAll"] = ("\uF00A", FontAwesomeStyle.Solid),
            ["IconChart"] = ("\uF201", FontAwesomeStyle.Solid),
            ["IconDownload"] = ("\uF019", FontAwesomeStyle.Solid),
            ["IconCalendar"] = ("\uF073", FontAwesomeStyle.Solid),
            ["IconClock"] = ("\uF017", FontAwesomeStyle.Solid),
            ["IconFilter"] = ("\uF0B0", FontAwesomeStyle.Solid),
            ["IconInfo"] = ("\uF05A", FontAwesomeStyle.Solid),
            ["IconError"] = ("\uF057", FontAwesomeStyle.Solid),
            ["IconPause"] = ("\uF04C", FontAwesomeStyle.Solid),
            ["IconPlayCircle"] = ("\uF144", FontAwesomeStyle.Solid),
            ["IconCancel"] = ("\uF057", FontAwesomeStyle.Solid),
            ["IconExport"] = ("\uF019", FontAwesomeStyle.Solid),
            ["IconServer"] = ("\uF233", FontAwesomeStyle.Solid),
            ["IconPlug"] = ("\uF1E6", FontAwesomeStyle.Solid),
            ["IconWifi"] = ("\uF1EB", FontAwesomeStyle.Solid),
            ["IconWifiOff"] = ("\uF6AC", FontAwesomeStyle.Solid),
            ["IconArrowLeft"] = ("\uF060", FontAwesomeStyle.Solid),
            ["IconArrowRight"] = ("\uF061", FontAwesomeStyle.Solid),
            ["IconPlay"] = ("\uF04B", FontAwesomeStyle.Solid),
            ["IconStop"] = ("\uF04D", FontAwesomeStyle.Solid),
            ["IconRestart"] = ("\uF2F1", FontAwesomeStyle.Solid),
            ["IconInstagram"] = ("\uF16D", FontAwesomeStyle.Brands),
            ["IconFacebook"] = ("\uF09A", FontAwesomeStyle.Brands),
            ["IconPlus"] = ("\uF067", FontAwesomeStyle.Solid),
            ["IconGlobe"] = ("\uF0AC", FontAwesomeStyle.Solid),
            ["IconBold"] = ("\uF032", FontAwesomeStyle.Solid),
            ["IconItalic"] = ("\uF033", FontAwesomeStyle.Solid),
            ["IconCode"] = ("\uF121", FontAwesomeStyle.Solid)
        };

    /// <summary>
    /// Returned for null or unknown names; it has the same glyph as the IconInfo entry and the
    /// Solid style.
    /// </summary>
    private static readonly (string Glyph, FontAwesomeStyle Style) Fallback = ("\uF05A", FontAwesomeStyle.Solid);

    /// <summary>
    /// Pack URIs to the bundled font folder, where the part after # selects the family name inside
    /// it. GetFontFamily returns these strings unchanged, and the factories turn them into
    /// FontFamily objects.
    /// </summary>
    public static string SolidFontFamily => "pack://application:,,,/Bellalio;component/Assets/Fonts/FontAwesome/#Font Awesome 6 Free Solid";
    public static string RegularFontFamily => "pack://application:,,,/Bellalio;component/Assets/Fonts/FontAwesome/#Font Awesome 6 Free";
    public static string BrandsFontFamily => "pack://application:,,,/Bellalio;component/Assets/Fonts/FontAwesome/#Font Awesome 6 Brands";

    // Métodos auxiliares para criação preguicosa de FontFamily com tratamento de exceção
    private static FontFamily CreateSolidFamily()
    {
        // Any exception while building the family yields the system composite font instead, so the
        // failure never escapes the Lazy and, once cached, is not retried.
        try { return new FontFamily(SolidFontFamily); }
        catch { return FallbackFamily; }
    }

    private static FontFamily CreateRegularFamily()
    {
        try { return new FontFamily(RegularFontFamily); }
        catch { return FallbackFamily; }
    }

    private static FontFamily CreateBrandsFamily()
    {
        try { return new FontFamily(BrandsFontFamily); }
        catch { return FallbackFamily; }
    }

    /// <summary>
    /// The null check comes first because Dictionary.TryGetValue throws on a null key; a null or
    /// missing name returns the fallback glyph.
    /// </summary>
    public static string GetGlyph(string iconName)
        => iconName != null && Icons.TryGetValue(iconName, out var icon) ? icon.Glyph : Fallback.Glyph;

    /// <summary>
    /// Same lookup as GetGlyph. An unknown name reports Solid, and that result drives the three
    /// methods below.
    /// </summary>
    public static FontAwesomeStyle GetStyle(string iconName)
        => iconName != null && Icons.TryGetValue(iconName, out var icon) ? icon.Style : Fallback.Style;

    /// <summary>
    /// Returns the URI string, not a FontFamily. For example, "IconFacebook" maps to Brands and so
    /// to BrandsFontFamily, while an unknown name resolves to Solid.
    /// </summary>
    public static string GetFontFamily(string iconName)
        => GetStyle(iconName) switch
        {
            FontAwesomeStyle.Solid => SolidFontFamily,
            FontAwesomeStyle.Regular => RegularFontFamily,
            FontAwesomeStyle.Brands => BrandsFontFamily,
            _ => SolidFontFamily
        };

    /// <summary>
    /// Solid maps to 900 and Regular and Brands to 400, so "IconHome" gives 900 and "IconInstagram"
    /// gives 400.
    /// </summary>
    public static int GetFontWeight(string iconName)
        => GetStyle(iconName) switch
        {
            FontAwesomeStyle.Solid => 900,
            FontAwesomeStyle.Regular => 400,
            FontAwesomeStyle.Brands => 400,
            _ => 900
        };

    public static FontFamily GetFontFamilyResource(string iconName)
    {
        // Picks the application resource key for the style; an unknown name falls to Solid and so
        // to "FontAwesomeSolid".
        var resourceKey = GetStyle(iconName) switch
        {
            FontAwesomeStyle.Solid => "FontAwesomeSolid",
            FontAwesomeStyle.Regular => "FontAwesomeRegular",
            FontAwesomeStyle.Brands => "FontAwesomeBrands",
            _ => "FontAwesomeSolid"
        };

        // An application-level resource wins when it exists and is a FontFamily. With no
        // Application.Current, a missing key or a value of another type, the code falls through to
        // the lazily built families.
        if (Application.Current?.TryFindResource(resourceKey) is FontFamily fontFamily)
            return fontFamily;

        // The style is looked up a second time here instead of reusing the first switch; both
        // lookups give the same answer for the same name.
        return GetStyle(iconName) switch
        {
            FontAwesomeStyle.Solid => SolidFamily.Value,
            FontAwesomeStyle.Regular => RegularFamily.Value,
            FontAwesomeStyle.Brands => BrandsFamily.Value,
            _ => SolidFamily.Value
        };
    }
}
