/*
 * Bundles auto-accept and control flags with a reason into one immutable value.
 */
using System.IO.Pipes;
using System.Text.Json;
using System.Security.Cryptography;
using System.Security.Principal;
namespace EvvoTix.Poc.Session;
/// <summary>
/// Equality compares all four fields by value.
/// </summary>
public readonly record struct GrantDecision(bool AutoAccept, bool Control, string Reason, AccessGrant Grant);
