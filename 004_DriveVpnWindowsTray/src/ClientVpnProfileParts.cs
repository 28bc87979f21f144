/*
 * Declares three immutable positional records that carry security-check results, off-fabric
 * detection rules and lifecycle commands as plain data with value-based equality and no behaviour
 * of their own.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Pipes;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.Claims;
using System.Text.Json;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.AspNetCore.SignalR.Client;
using WpfApplication = System.Windows.Application;
using WpfButton = System.Windows.Controls.Button;
using WpfMessageBox = System.Windows.MessageBox;
using WpfPath = System.Windows.Shapes.Path;
using WpfRectangle = System.Windows.Shapes.Rectangle;
using WpfUserControl = System.Windows.Controls.UserControl;
using Drawing = System.Drawing;
using Microsoft.Identity.Client;
using Microsoft.Win32;
using Drive.Vpn.Windows.Contracts;
using WpfMenuItem = System.Windows.Controls.MenuItem;
using IOPath = System.IO.Path;
using WpfSize = System.Windows.Size;
using Svg;
using System.Net.Http.Json;

namespace Drive.Vpn.Windows.Tray;

/// <summary>
/// Both evidence fields are nullable, so a result can be built with no observed time or source
/// whatever Passed says.
/// </summary>
sealed record ClientSecurityCheckResult(Guid SecurityCheckId, string DisplayName, string CheckType, bool Passed, string Action, DateTimeOffset? EvidenceObservedAtUtc, string? EvidenceSource);
/// <summary>
/// Port is nullable, and the record checks neither its range nor whether it fits RuleType and
/// Target.
/// </summary>
sealed record ClientOffFabricDetectionRule(Guid RuleId, string DisplayName, string RuleType, string Target, int? Port, bool IsEnabled);
/// <summary>
/// SortOrder is a plain int that the record neither applies nor keeps unique, so equal values can
/// occur.
/// </summary>
sealed record ClientLifecycleCommand(string Phase, int SortOrder, string Command, bool HideFromUserVisibility);
