/*
 * Reads Defender status and the firewall profiles in two separate try blocks, so a failure in one
 * still leaves the other's values, and the exception text goes into DefenderError or
 * FirewallError. The first Defender status object is read one property at a time through ReadBool,
 * ReadDate and ReadText. Those helpers turn a missing object, a missing property, a value of the
 * wrong type or a read exception into null, or into "" for text. Firewall profiles are collected
 * by name, case-insensitively, as true, false or null, and looked up for Domain, Private and
 * Public.
 */
using System.Management;
using AlleVex.Core.Models;

namespace AlleVex.Core.Scanners;

/// <summary>
/// Reads Microsoft Defender (MSFT_MpComputerStatus, what Get-MpComputerStatus uses) and the Windows Firewall profiles
/// (MSFT_NetFirewallProfile, what Get-NetFirewallProfile uses). A value Windows does not give stays null: unknown, not off.
/// </summary>
public sealed class SecurityStatusScanner
{
    public Task<SecurityStatusSnapshot> ScanAsync()
    {
        // Stays null when the query throws or returns nothing; every Defender field of the
        // snapshot then comes out null or "".
        ManagementBaseObject? defender = null;
        var defenderError = "";
        var firewall = new Dictionary<string, bool?>(StringComparer.OrdinalIgnoreCase);
        var firewallError = "";

        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\Microsoft\Windows\Defender", "SELECT * FROM MSFT_MpComputerStatus");
            // Only the first instance is used; any further instances are ignored.
            defender = searcher.Get().Cast<ManagementBaseObject>().FirstOrDefault();
            if (defender is null)
                defenderError = "Microsoft Defender returned no status (MSFT_MpComputerStatus is empty).";
        }
        catch (Exception ex)
        {
            defenderError = "Microsoft Defender status could not be read: " + ex.Message;
        }

        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\StandardCimv2", "SELECT Name, Enabled FROM MSFT_NetFirewallProfile");
            // The profile name keys the dictionary; a repeated name overwrites the earlier entry,
            // and a missing name becomes the key "".
            foreach (ManagementObject profile in searcher.Get())
            {
                // GpoBoolean: 0 False, 1 True, 2 NotConfigured.
                firewall[profile["Name"]?.ToString() ?? ""] = Convert.ToInt32(profile["Enabled"]) switch
                {
                    0 => false,
                    1 => true,
                    _ => null
                };
            }

            // With no profiles, IsFirewallAvailable is false and all three profile values below
            // are null.
            if (firewall.Count == 0)
                firewallError = "Windows Firewall returned no profiles (MSFT_NetFirewallProfile is empty).";
        }
        catch (Exception ex)
        {
            firewallError = "Windows Firewall status could not be read: " + ex.Message;
        }

        // GetValueOrDefault gives null for a profile name the query did not return, so one missing
        // profile does not affect the others.
        return Task.FromResult(new SecurityStatusSnapshot
        {
            IsDefenderAvailable = defender is not null,
            IsFirewallAvailable = firewall.Count > 0,
            DefenderServiceEnabled = ReadBool(defender, "AMServiceEnabled"),
            AntivirusEnabled = ReadBool(defender, "AntivirusEnabled"),
            AntispywareEnabled = ReadBool(defender, "AntispywareEnabled"),
            RealTimeProtectionEnabled = ReadBool(defender, "RealTimeProtectionEnabled"),
            BehaviorMonitorEnabled = ReadBool(defender, "BehaviorMonitorEnabled"),
            IoavProtectionEnabled = ReadBool(defender, "IoavProtectionEnabled"),
            NetworkInspectionEnabled = ReadBool(defender, "NISEnabled"),
            TamperProtectionEnabled = ReadBool(defender, "IsTamperProtected"),
            AntivirusSignatureLastUpdated = ReadDate(defender, "AntivirusSignatureLastUpdated"),
            QuickScanEndTime = ReadDate(defender, "QuickScanEndTime"),
            FullScanEndTime = ReadDate(defender, "FullScanEndTime"),
            FirewallDomainEnabled = firewall.GetValueOrDefault("Domain"),
            FirewallPrivateEnabled = firewall.GetValueOrDefault("Private"),
            FirewallPublicEnabled = firewall.GetValueOrDefault("Public"),
            DefenderError = defenderError,
            FirewallError = firewallError,
            EngineVersion = ReadText(defender, "AMEngineVersion"),
            ProductVersion = ReadText(defender, "AMProductVersion"),
            AntivirusSignatureVersion = ReadText(defender, "AntivirusSignatureVersion")
        });
    }

    /// <summary>
    /// Only a boxed bool counts; any other type, such as an integer 1, reads as null. The indexer
    /// throws for an unknown property name, which the catch turns into null.
    /// </summary>
    private static bool? ReadBool(ManagementBaseObject? item, string property)
    {
        try
        {
            return item?[property] is bool value ? value : null;
        }
        catch
        {
            return null;
        }
    }

    private static DateTime? ReadDate(ManagementBaseObject? item, string property)
    {
        try
        {
            // CIM datetimes arrive as DMTF strings; an empty string gives null, and a malformed
            // one throws inside the converter and also gives null.
            return item?[property] is string dmtf && dmtf.Length > 0 ? ManagementDateTimeConverter.ToDateTime(dmtf) : null;
        }
        catch
        {
            return null;
        }
    }

    private static string ReadText(ManagementBaseObject? item, string property)
    {
        try
        {
            // Any value type is rendered with ToString; a null value or a read failure gives "".
            return item?[property]?.ToString() ?? "";
        }
        catch
        {
            return "";
        }
    }
}
