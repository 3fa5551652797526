/*
 * Gives callers empty tester hooks. Every method here carries [Conditional] on
 * VALVONIX_TESTER_ACTIVITY, so without that symbol the compiler removes each call site together
 * with its argument expressions. IsNoticeOpen is a property, so it stays in every build.
 */
using Microsoft.Maui.Controls;
using ValvoNix.Connect.Contracts.Config;
using ValvoNix.Connect.Core.Resolution;
using System.Diagnostics;
using System.Runtime.CompilerServices;
namespace ValvoNix.Connect.App.Services;
/// <summary>Tester activity hooks. Calls are compiled in only when VALVONIX_TESTER_ACTIVITY is defined,
/// and the hooks themselves do nothing.</summary>
static class TesterActivity
{
    private const string Symbol = "VALVONIX_TESTER_ACTIVITY";
    [Conditional(Symbol)] internal static void Start(NativeHttpClients clients, OperationLifetime operations) { }
    [Conditional(Symbol)] internal static void Record(string kind, string? detail = null) { }
    /// <summary>
    /// When the argument is omitted, CallerMemberName fills name with the calling member's name at
    /// compile time.
    /// </summary>
    [Conditional(Symbol)] internal static void Action([CallerMemberName] string name = "") { }
    [Conditional(Symbol)] internal static void Foreground() { }
    [Conditional(Symbol)] internal static void Channel(string channel) { }
    [Conditional(Symbol)] internal static void Stopped() { }
    [Conditional(Symbol)] internal static void Network() { }
    [Conditional(Symbol)] internal static void Resolver(ResolverDecision decision) { }
    [Conditional(Symbol)] internal static void Flush() { }
    /// <summary>
    /// This property is not conditional, so callers can always read it, and it always answers
    /// false.
    /// </summary>
    internal static bool IsNoticeOpen => false;
    [Conditional(Symbol)] internal static void ShowNoticeOnce(Page page) { }
}
