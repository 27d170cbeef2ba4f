using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Chasovoy;

/// <summary>
/// The device's details and its fingerprint, as the window shows them and the local server signs them.
/// </summary>
public sealed class DeviceInfo
{
    public DeviceInfo(string pcName, string osUser, string osVersion, string fingerprint)
    {
        PcName = pcName;
        OsUser = osUser;
        OsVersion = osVersion;
        Fingerprint = fingerprint;
    }

    public string PcName { get; }
    public string OsUser { get; }
    public string OsVersion { get; }
    public string Fingerprint { get; }
}

public static class HardwareFingerprint
{
    /// <summary>
    /// Reads the machine name, the user, the OS version, the processor count and the MAC address of the
    /// first non-loopback interface that has one, and hashes the five with SHA-256 into 64 lowercase hex
    /// characters. RuntimeInformation gives the real OS version: on .NET Framework, Environment.OSVersion
    /// reports 6.2 on Windows 10 when the program has no manifest.
    /// </summary>
    public static DeviceInfo Collect()
    {
        string pcName = Environment.MachineName;
        string osUser = Environment.UserName;
        string osVersion = RuntimeInformation.OSDescription.Trim();
        string mac = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(n => n.GetPhysicalAddress().ToString())
            .FirstOrDefault(a => a.Length > 0) ?? "";
        string components = string.Join("|", pcName, osUser, osVersion, Environment.ProcessorCount, mac);
        using var sha = SHA256.Create();
        return new DeviceInfo(pcName, osUser, osVersion, ToHex(sha.ComputeHash(Encoding.UTF8.GetBytes(components))));
    }

    internal static string ToHex(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
}
