/*
 * Holds the client version an update targets and its SHA-256 string as one immutable record.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Drive.Vpn.Windows.Contracts;

namespace Drive.Vpn.Windows.Tray;
internal sealed record ClientUpdateMetadata(string TargetVersion, string Sha256);
