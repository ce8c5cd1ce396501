/*
 * Builds small flag visuals for two-letter codes by cropping 64×48 tiles out of one embedded
 * sprite sheet, and uses a font glyph instead when a code is null or not listed. A code's position
 * in Codes is its tile index. The sprite is loaded once on first need, and each cropped brush is
 * frozen and cached per code so later calls for that code reuse it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CalroTor.Windows.Platform;

internal static class FlagIcon
{
    /// <summary>
    /// Must match the sheet's layout and the 16 codes per row in Codes, so that a tile index splits
    /// into column and row.
    /// </summary>
    private const int Columns = 16;
    private const int TileWidth = 64;
    private const int TileHeight = 48;
    /// <summary>
    /// Codes are separated by spaces and newlines, and their running position across all rows is
    /// the tile index; for example, "BA" is index 16, the first tile of the second row.
    /// </summary>
    private const string Codes = "AD AE AF AG AI AL AM AO AQ AR AS AT AU AW AX AZ\nBA BB BD BE BF BG BH BI BJ BL BM BN BO BQ BR BS\nBT BV BW BY BZ CA CC CD CF CG CH CI CK CL CM CN\nCO CP CR CU CV CW CX CY CZ DE DG DJ DK DM DO DZ\nEC EE EG EH ER ES ET EU FI FJ FK FM FO FR GA GB\nGD GE GF GG GH GI GL GM GN GP GQ GR GS GT GU GW\nGY HK HM HN HR HT HU IC ID IE IL IM IN IO IQ IR\nIS IT JE JM JO JP KE KG KH KI KM KN KP KR KW KY\nKZ LA LB LC LI LK LR LS LT LU LV LY MA MC MD ME\nMF MG MH MK ML MM MN MO MP MQ MR MS MT MU MV MW\nMX MY MZ NA NC NE NF NG NI NL NO NP NR NU NZ OM\nPA PC PE PF PG PH PK PL PM PN PR PS PT PW PY QA\nRE RO RS RU RW SA SB SC SD SE SG SH SI SJ SK SL\nSM SN SO SR SS ST SV SX SY SZ TC TD TF TG TH TJ\nTK TL TM TN TO TR TT TV TW TZ UA UG UM UN US UY\nUZ VA VC VE VG VI VN VU WF WS XK XX YE YT ZA ZM\nZW";

    /// <summary>
    /// Null until the first known code is requested, then shared by every later crop.
    /// </summary>
    private static BitmapImage? sprite;

    /// <summary>Returns button content using the real flag for <paramref name="code"/>.</summary>
    public static FrameworkElement Create(string? code, double size)
    {
        // The lookup is ordinal and case-sensitive, so "us" misses and gets the glyph, which is
        // sized to the same width as a flag.
        if (code == null || !Positions.TryGetValue(code, out var index))
        {
            return new TextBlock
            {
                Text = "\uE774",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = size * .82,
                TextAlignment = TextAlignment.Center,
                Width = size,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false,
            };
        }
        // Example: index 17 gives x = 17 % 16 × 64 = 64 and y = 17 / 16 × 48 = 48, the second tile
        // of the second row.
        if (!Flags.TryGetValue(code, out var fill))
        {
            sprite ??= ReadSprite();
            var rectangle = new Int32Rect(
                index % Columns * TileWidth,
                index / Columns * TileHeight,
                TileWidth,
                TileHeight);
            var crop = new CroppedBitmap(sprite, rectangle);
            // A frozen bitmap and brush can be shared by every Border that later uses this cached
            // entry.
            crop.Freeze();
            fill = new ImageBrush(crop) { Stretch = Stretch.Fill };
            fill.Freeze();
            Flags[code] = fill;
        }
        // A height of 0.75 × size keeps the tile's 48/64 ratio under Stretch.Fill; for example,
        // size 20 gives 20×15 with a corner radius of 1.6.
        return new Border
        {
            Width = size,
            Height = size * .75,
            Background = fill,
            CornerRadius = new CornerRadius(size * .08),
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
    }

    private static BitmapImage ReadSprite()
    {
        // The pack URI names this assembly so that Assets/flags.png resolves to the resource
        // compiled into it.
        var assembly = typeof(FlagIcon).Assembly.GetName().Name;
        var result = new BitmapImage();
        result.BeginInit();
        result.UriSource = new Uri(
            "pack://application:,,,/" + assembly + ";component/Assets/flags.png",
            UriKind.Absolute);
        // OnLoad decodes the whole image during EndInit, so the frozen bitmap does not depend on
        // the source staying open.
        result.CacheOption = BitmapCacheOption.OnLoad;
        result.EndInit();
        result.Freeze();
        return result;
    }

    /// <summary>
    /// A null separator splits on any whitespace, newlines included. ToDictionary throws during
    /// type initialization if a code appears twice.
    /// </summary>
    private static readonly Dictionary<string, int> Positions = Codes
        .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
        .Select((code, index) => (code, index))
        .ToDictionary(entry => entry.code, entry => entry.index, StringComparer.Ordinal);

    /// <summary>
    /// Filled lazily in Create, one frozen brush per code that has been shown.
    /// </summary>
    private static readonly Dictionary<string, Brush> Flags = new(StringComparer.Ordinal);
}
