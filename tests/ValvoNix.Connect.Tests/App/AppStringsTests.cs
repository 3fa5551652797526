/*
 * Reads every public static string of the app's resource class by reflection and checks that the
 * set has its expected size, that no text is blank, and that each listed format needs exactly its
 * number of arguments.
 */
using System.Reflection;
using System.Text;
using ValvoNix.Connect.App.Resources.Strings;

namespace ValvoNix.Connect.Tests.App;

public class AppStringsTests
{
    [Fact]
    public void EveryStringThePagesReadIsThereAndEveryFormatTakesItsArguments()
    {
        var strings = typeof(AppStrings).GetProperties(BindingFlags.Public | BindingFlags.Static)
            .ToDictionary(property => property.Name, property => (string)property.GetValue(null)!);

        Assert.Equal(135, strings.Count);
        Assert.All(strings.Values, text => Assert.False(string.IsNullOrWhiteSpace(text)));
        // MinimumArgumentCount is one more than the highest placeholder index, so a format using
        // {0} to {5} gives 6 and a missing or extra placeholder fails.
        foreach ((string key, int arguments) in new[] { ("AboutAppFormat", 6), ("UpdateDownloadProgress", 2), ("ReportOnlinePrivacy", 1),
            ("ReportAccepted", 1), ("ReportReference", 1), ("ModeReadOnly", 1), ("ImportRejected", 1), ("ExternalMessage", 1),
            ("DownloadSaved", 1), ("NavZoomCurrentFormat", 1), ("AboutUpdateAvailable", 1) })
            Assert.Equal(arguments, CompositeFormat.Parse(strings[key]).MinimumArgumentCount);
    }
}
