/*
 * Entry point that starts UIKit with AppDelegate as the delegate class.
 */
using Foundation;
using UIKit;

namespace ValvoNix.Connect.App;

public class Program
{
    static void Main(string[] args) => UIApplication.Main(args, null, typeof(AppDelegate));
}
