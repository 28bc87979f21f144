/*
 * Immutable record pairing an organization name with a message, compared by value.
 */
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;

namespace Drive.Vpn.Windows.Tray;

internal sealed record IndividualCredentialPasswordChangePromptRequest(
    string OrganizationName,
    string Message);
