using System;
using ValvoNix.Connect.App.Resources.Strings;

namespace ValvoNix.Connect.App.Views;

/// <summary>An outward link the shell asks to open off-host, with the words its confirmation shows.</summary>
/// <param name="Address">The link that is followed when the user confirms.</param>
/// <param name="Display">The address the view prints, for the user to check.</param>
/// <param name="Message">The words the confirmation explains the move with.</param>
public sealed record ExternalLink(Uri Address, string Display, string? Message = null);
