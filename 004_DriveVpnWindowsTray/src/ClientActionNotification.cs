/*
 * Immutable record reporting a client action's outcome: its name, success flag, message, and
 * administrator flag.
 */
using System;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;

namespace Drive.Vpn.Windows.Tray;

internal sealed record ClientActionNotification(
    string Action,
    bool Succeeded,
    string Message,
    bool IsAdministratorAction);
