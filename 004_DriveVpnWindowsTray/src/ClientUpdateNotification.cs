/*
 * Immutable update report for a target version; unless set, Stage is "Complete", progress null,
 * and cancel false.
 */
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;

namespace Drive.Vpn.Windows.Tray;

internal sealed record ClientUpdateNotification(
    string TargetVersion,
    bool Succeeded,
    string Message,
    string Stage = "Complete",
    int? ProgressPercent = null,
    bool CanCancel = false);
