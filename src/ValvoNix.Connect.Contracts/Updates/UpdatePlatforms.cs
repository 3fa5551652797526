/*
 * Holds lowercase platform identifier strings for updates: two Android values and two Windows
 * architecture values.
 */
namespace ValvoNix.Connect.Contracts.Updates;

public static class UpdatePlatforms
{
 public const string Android = "android";
 public const string AndroidBazaar = "android-bazaar";
 public const string WindowsX64 = "windows-x64";
 public const string WindowsX86 = "windows-x86";
}
