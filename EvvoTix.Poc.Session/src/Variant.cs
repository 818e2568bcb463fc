using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.IO.Compression;
using System.IO.Pipes;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.AccessControl;
using System.Runtime.Versioning;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Channels;
using Microsoft.Win32;

namespace EvvoTix.Poc.Session
{
/// <summary>
/// Ürün varyantının kimliği: veri klasörü, anahtar öneki, mutex, pipe, servis ve çalıştırılabilir dosya adları,
/// kurulum klasörü, makine tuzu ve veri ortam değişkeni.
/// </summary>
public sealed record VariantInfo(
    string Name, string DisplayTag, string DataFolder, string KeyPrefix,
    string HostMutex, string PipePrefix, string ServiceName, string ServiceDisplayName,
    string HostExe, string AgentExe, string ServiceExe, string ServerExe, string InstallFolder,
    string MachineSalt, string DataEnvVar)
{
    /// <summary>Kilit servisi pipe adı: "EvvoTix.{Name}.LockService".</summary>
    public string ServicePipe => @"EvvoTix." + Name + ".LockService";
    /// <summary>Varyantın tüm ad alanları (veri klasörü, mutex, pipe, servis, exe adları, pipe adı).</summary>
    public IEnumerable<string> AllNames() => [DataFolder, KeyPrefix, HostMutex, PipePrefix, ServiceName, ServiceDisplayName,
                                               HostExe, AgentExe, ServiceExe, ServerExe, InstallFolder, DataEnvVar, ServicePipe];
}

/// <summary>
/// Holds one fixed identity per build variant. Only Current decides which one this build uses, so
/// the others are kept for comparison and for naming.
/// </summary>
public static class Variant
{
    /// <summary>Üretim varyantı (Poc).</summary>
    public static readonly VariantInfo Production = new(
        Name: "Poc", DisplayTag: "", DataFolder: "EvvoTixPoc", KeyPrefix: "EvvoTixPoc-",
        HostMutex: @"Local\EvvoTixPocHost", PipePrefix: "EvvoTix.Poc.LockScreen.S",
        ServiceName: "EvvoTixPocLockScreen", ServiceDisplayName: "EvvoTix Kilit Ekranı Hizmeti (Deneysel)",
        HostExe: "EvvoTix.Poc.Host.exe", AgentExe: "EvvoTix.Poc.LockScreenAgent.exe", ServiceExe: "EvvoTix.Poc.LockScreenService.exe",
        ServerExe: "EvvoTix.Poc.Server.exe", InstallFolder: "EvvoTix Deneysel",
        MachineSalt: "", DataEnvVar: "EVVOTIX_POC_DATA");
    /// <summary>T4 test/dağıtım varyantı (T4).</summary>
    public static readonly VariantInfo T4 = new(
        Name: "T4", DisplayTag: "T4 TEST", DataFolder: "EvvoTixT4", KeyPrefix: "EvvoTixT4-",
        HostMutex: @"Local\EvvoTixT4Host", PipePrefix: "EvvoTix.T4.LockScreen.S",
        ServiceName: "EvvoTixT4LockScreen", ServiceDisplayName: "EvvoTix T4 Test — Kilit Ekranı",
        HostExe: "EvvoTix.T4.Host.exe", AgentExe: "EvvoTix.T4.LockScreenAgent.exe", ServiceExe: "EvvoTix.T4.LockScreenService.exe",
        ServerExe: "EvvoTix.T4.Server.exe", InstallFolder: "EvvoTix T4 Test",
        MachineSalt: "|t4", DataEnvVar: "EVVOTIX_T4_DATA");
    /// <summary>BELTARO varyantı — veri klasörü, anahtar öneki, mutex, pipe, servis adı ve makine tuzu T4 ile ortak.</summary>
    public static readonly VariantInfo Beltaro = new(
        Name: "Beltaro", DisplayTag: "BELTARO", DataFolder: T4.DataFolder, KeyPrefix: T4.KeyPrefix,
        HostMutex: T4.HostMutex, PipePrefix: T4.PipePrefix,
        ServiceName: T4.ServiceName, ServiceDisplayName: "BELTARO Host Service",
        HostExe: "BELTARO.Host.exe", AgentExe: "BELTARO.Agent.exe", ServiceExe: "BELTARO.Service.exe", ServerExe: "BELTARO.Server.exe",
        InstallFolder: "BELTARO", MachineSalt: T4.MachineSalt, DataEnvVar: "BELTARO_DATA");
    /// <summary>BELTARO kurulum test varyantı — ayrı veri/mutex/pipe/servis adları.</summary>
    public static readonly VariantInfo BeltaroTest = new(
        Name: "BeltaroTest", DisplayTag: "BELTARO TEST", DataFolder: "BeltaroSetupTest", KeyPrefix: "BeltaroSetupTest-",
        HostMutex: @"Local\BeltaroSetupTestHost", PipePrefix: "Beltaro.SetupTest.LockScreen.S",
        ServiceName: "BeltaroSetupTestService", ServiceDisplayName: "BELTARO Setup Test Service",
        HostExe: "LINXTEST.Host.exe", AgentExe: "LINXTEST.Agent.exe", ServiceExe: "LINXTEST.Service.exe",
        ServerExe: "LINXTEST.Server.exe", InstallFolder: "BELTARO Setup Test", MachineSalt: "|linxtest",
        DataEnvVar: "LINXTEST_DATA");

    /// <summary>Bu yapının etkin varyantı.</summary>
    public static VariantInfo Current => Beltaro;
    /// <summary>
    /// Compares references, not record values. Beltaro copies most of its fields from T4, but IsT4
    /// stays false when Current is Beltaro. Value equality would still tell them apart by Name, but
    /// the reference check keeps the test tied to these exact instances.
    /// </summary>
    public static bool IsT4 => ReferenceEquals(Current, T4);
    /// <summary>
    /// Both BELTARO variants count as Beltaro here, even though BeltaroTest has its own data, mutex, pipe
    /// and service names. Code that branches on IsBeltaro therefore treats the setup test build like
    /// the shipping BELTARO build.
    /// </summary>
    public static bool IsBeltaro => ReferenceEquals(Current, Beltaro) || ReferenceEquals(Current, BeltaroTest);
}
}
