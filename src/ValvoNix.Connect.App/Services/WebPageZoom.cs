/*
 * Translates a user-facing page zoom factor into JavaScript that the page evaluates. The displayed
 * factor is the browser's native zoom (devicePixelRatio divided by the display scale) times the
 * CSS zoom on the root element. ReadScript returns that product, and SetScript writes factor /
 * nativeZoom as the root zoom so the product equals the requested factor. NextFactor steps a
 * factor and ParseFactor reads back a script result.
 */
using System.Globalization;

namespace ValvoNix.Connect.App.Services;

/// <summary>
/// Page-zoom state in Connect's user-facing factor: the fraction of the page's own
/// (CSS-pixel) size that gets displayed. 1.0 is 100 %; 1.1 makes the page 10 % larger.
/// It is implemented in the page by rewriting its own <c>zoom</c> factor.
/// </summary>
internal static class WebPageZoom
{
    internal const double Minimum = 0.25, Maximum = 5, Step = 0.1;
    internal static string FormatPercentage(double factor, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(culture);
        ValidatePositive(factor, nameof(factor));
        // P0 multiplies by 100 and rounds to a whole percent, so 1.1 shows as 110 with the
        // culture's percent sign.
        return factor.ToString("P0", culture);
    }
    internal static double ParseFactor(string value)
    {
        // The invariant culture means the decimal separator is always a period, whatever the
        // device culture; NaN, infinity, zero and negative values are reported as a page failure
        // rather than an argument error.
        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var factor)
            || !double.IsFinite(factor) || factor <= 0)
            throw new InvalidOperationException("The page did not return a valid zoom factor.");
        return factor;
    }
    internal static double NextFactor(double current, int direction)
    {
        ValidatePositive(current, nameof(current));
        if (direction is not (-1 or 1)) throw new ArgumentOutOfRangeException(nameof(direction));
        // Rounding to four places cancels binary drift: 0.7 + 0.1 is 0.7999999999999999 and
        // becomes 0.8; steps past the limits stop at them, so 4.95 stepped up gives 5.
        return Math.Clamp(Math.Round(current + direction * Step, 4), Minimum, Maximum);
    }

    /// <summary>
    /// An expression evaluating to the current factor, for injection after the page loaded.
    /// </summary>
    internal static string ReadScript(double displayScale)
        => $"(() => {{{Prelude(displayScale)}return nativeZoom * cssZoom;}})()";

    /// <summary>An expression applying <paramref name="factor"/> (CSS-pixel zoom).</summary>
    internal static string SetScript(double factor, double displayScale)
        => factor is >= Minimum and <= Maximum
            ? $"(() => {{{Prelude(displayScale)}root.style.setProperty('zoom', " +
              $"String({factor.ToString("R", CultureInfo.InvariantCulture)} / nativeZoom), 'important');" +
              $"return nativeZoom * Number.parseFloat(getComputedStyle(root).zoom);}})()"
            : throw new ArgumentOutOfRangeException(nameof(factor));

    private static string Prelude(double displayScale)
    {
        ValidatePositive(displayScale, nameof(displayScale));
        // cssZoom reads 'normal' as 1 and a percentage such as '150%' as 1.5; invalid values throw
        // inside the page instead of producing a bogus factor.
        return ("const root = document.documentElement;\n" +
            "if (!root) throw new Error('The page is not ready for zoom.');\n" +
            "const nativeZoom = window.devicePixelRatio / " +
            displayScale.ToString("R", CultureInfo.InvariantCulture) + ";\n" +
            "const cssValue = getComputedStyle(root).zoom;\n" +
            "const cssZoom = cssValue === 'normal' ? 1 :\n" +
            "    Number.parseFloat(cssValue) / (cssValue.endsWith('%') ? 100 : 1);\n" +
            "if (!Number.isFinite(nativeZoom) || nativeZoom <= 0 ||\n" +
            "    !Number.isFinite(cssZoom) || cssZoom <= 0)\n" +
            "    throw new Error('The page zoom state is invalid.');");
    }

    private static void ValidatePositive(double value, string parameterName)
    {
        if (!double.IsFinite(value) || value <= 0) throw new ArgumentOutOfRangeException(parameterName);
    }
}
