/*
 * Captures a snapshot of the machine's configuration: facts from Environment, single-instance WMI
 * classes flattened into the System, Cpu and Gpu maps, and the memory-module and disk classes as
 * one dictionary per instance. Output from WindowsReadOnlyDiagnosticsCollector is added under a
 * "Diagnostics." prefix. WMI failures are stored as "Unable to verify" entries rather than thrown,
 * so one missing class does not stop the capture. The method runs synchronously and returns a
 * completed task.
 */
using System.Management;

namespace AlleVex.Core.HardwareValidation;

public sealed class HardwareBaselineService
{
    public Task<HardwareBaseline> CaptureAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var result=new HardwareBaseline{CapturedAt=DateTime.Now};
        result.System["OSVersion"]=Environment.OSVersion.VersionString;
        result.System["MachineName"]=Environment.MachineName;
        result.System["ProcessorCount"]=Environment.ProcessorCount.ToString();
        result.System["Is64BitOperatingSystem"]=Environment.Is64BitOperatingSystem.ToString();
        // TickCount64 is milliseconds since boot. For example, 90061000 ms is stored as
        // "1.01:01:01".
        result.System["Uptime"]=TimeSpan.FromMilliseconds(Environment.TickCount64).ToString();
        // The prefixes keep BIOS and BaseBoard Manufacturer apart from the unprefixed
        // Win32_ComputerSystem Manufacturer, which is stored as plain "Manufacturer".
        TryAddWmiObject("Win32_BIOS",result.System,["Manufacturer","SMBIOSBIOSVersion","ReleaseDate"],"BIOS.");
        TryAddWmiObject("Win32_BaseBoard",result.System,["Manufacturer","Product","Version"],"BaseBoard.");
        TryAddWmiObject("Win32_ComputerSystem",result.System,["Model","Manufacturer","SystemType","HypervisorPresent"]);
        TryAddWmiObject("Win32_Processor",result.Cpu,["Name","NumberOfCores","NumberOfLogicalProcessors","MaxClockSpeed","CurrentClockSpeed","ProcessorId"]);
        TryAddWmiObject("Win32_VideoController",result.Gpu,["Name","AdapterCompatibility","PNPDeviceID","DriverVersion","DriverDate","AdapterRAM","CurrentHorizontalResolution","CurrentVerticalResolution"]);
        result.MemoryModules.AddRange(QueryWmiObjects("Win32_PhysicalMemory",[
            "Manufacturer","PartNumber","Capacity","Speed","ConfiguredClockSpeed","BankLabel","DeviceLocator"]));
        result.StorageDevices.AddRange(QueryWmiObjects("Win32_DiskDrive",[
            "Model","FirmwareRevision","InterfaceType","MediaType","Status","Size"]));
        // The collector is handed the same Notes list that the capture itself appends to.
        var diagnostics=new WindowsReadOnlyDiagnosticsCollector().Collect(result.Notes);
        foreach(var item in diagnostics) result.System["Diagnostics."+item.Key]=item.Value;
        result.Notes.Add("Voltage, exact XMP/EXPO state, GPU hotspot and VRAM temperature require vendor or sensor-provider support and are stored as unavailable when not exposed by Windows.");
        return Task.FromResult(result);
    }

    /// <summary>
    /// Only the first instance returned is read, so a machine with two video controllers records
    /// just one. A class with no instances adds nothing. A null or blank property is left out, a
    /// failing property is stored as "Unable to verify" under its prefixed key, and a failed query
    /// is stored under the bare class name.
    /// </summary>
    private static void TryAddWmiObject(string className,Dictionary<string,string> target,string[] properties,string keyPrefix="")
    {
        try
        {
            using var searcher=new ManagementObjectSearcher("SELECT * FROM "+className);
            using var collection=searcher.Get();
            var first=collection.Cast<ManagementObject>().FirstOrDefault();
            if(first==null) return;
            foreach(var property in properties)
            {
                try
                {
                    var value=first[property]?.ToString()?.Trim();
                    if(!string.IsNullOrWhiteSpace(value)) target[keyPrefix+property]=value;
                }
                catch { target[keyPrefix+property]="Unable to verify"; }
            }
        }
        catch { target[className]="Unable to verify"; }
    }

    /// <summary>
    /// Unlike TryAddWmiObject, every requested property gets a key in each instance's dictionary,
    /// with null becoming "". If the query fails, any instances already read are kept and one
    /// dictionary holding only Status "Unable to verify" is appended.
    /// </summary>
    private static IReadOnlyList<Dictionary<string,string>> QueryWmiObjects(string className,string[] properties)
    {
        var result=new List<Dictionary<string,string>>();
        try
        {
            using var searcher=new ManagementObjectSearcher("SELECT * FROM "+className);
            using var collection=searcher.Get();
            foreach(var item in collection.Cast<ManagementObject>())
            {
                var values=new Dictionary<string,string>();
                foreach(var property in properties)
                {
                    try { values[property]=item[property]?.ToString()?.Trim()??""; }
                    catch{values[property]="Unable to verify";}
                }
                result.Add(values);
            }
        }
        catch { result.Add(new Dictionary<string,string>{["Status"]="Unable to verify"}); }
        return result;
    }
}
