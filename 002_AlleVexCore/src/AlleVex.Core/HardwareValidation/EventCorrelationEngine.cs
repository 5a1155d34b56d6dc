/*
 * Reads the Windows System event log for records created between start and end and turns the
 * hardware-related ones into HardwareEvidence tagged with the given test, session and
 * configuration ids. CollectHardwareEventsAsync builds an XPath time filter, reads records one at
 * a time and hands each to Map. Map classifies a record by provider name and event id into a
 * component and severity, and returns null for records it does not recognise. SafeXml,
 * ParseEventData and SafeDescription absorb their own failures, so one unreadable record cannot
 * end the scan. The work runs synchronously and the list is returned as an already-completed task.
 */
using System.Diagnostics.Eventing.Reader;

namespace AlleVex.Core.HardwareValidation;

public sealed class EventCorrelationEngine
{
    public Task<List<HardwareEvidence>> CollectHardwareEventsAsync(DateTime start,DateTime end,string testId,string sessionId,string configurationId,CancellationToken token)
    {
        // Cancellation is checked here and again for every record, and the catch below excludes
        // OperationCanceledException, so a cancel reaches the caller as an exception rather than
        // becoming an evidence item.
        token.ThrowIfCancellationRequested();
        var evidence=new List<HardwareEvidence>();
        try
        {
            // SystemTime in event XML is UTC, so both bounds are converted to UTC round-trip
            // strings before comparison; local times would shift the window by the UTC offset.
            // Both bounds are inclusive.
            var isoStart=start.ToUniversalTime().ToString("o");
            var isoEnd=end.ToUniversalTime().ToString("o");
            var query=new EventLogQuery("System",PathType.LogName,
                $"*[System[TimeCreated[@SystemTime >= '{isoStart}' and @SystemTime <= '{isoEnd}']]]");
            using var reader=new EventLogReader(query);
            while(true)
            {
                token.ThrowIfCancellationRequested();
                // ReadEvent returns null once the query results are exhausted, and each record is
                // disposed at the end of its iteration.
                using var record=reader.ReadEvent();
                if(record==null) break;
                // The window length, end minus start, is stored on every mapped item as its
                // CorrelationWindow.
                var mapped=Map(record,testId,sessionId,configurationId,end-start);
                if(mapped!=null) evidence.Add(mapped);
            }
        }
        catch(Exception exception) when(exception is not OperationCanceledException)
        {
            // Items mapped before a read failure stay in the list, and this Info item is appended
            // after them, so callers can see that the log scan was incomplete.
            evidence.Add(new HardwareEvidence
            {
                EvidenceId="eventlog-unavailable-"+Guid.NewGuid().ToString("N"),Timestamp=DateTime.Now,
                Source="Windows Event Log",Component=HardwareComponent.Unknown,TestId=testId,
                Kind=HardwareEvidenceKind.Observed,Severity=HardwareEvidenceSeverity.Info,Reliability=1,
                ObservedValue="Unavailable",ExpectedValue="Readable System log",SessionId=sessionId,
                ConfigurationId=configurationId,
                Description="Windows Event Log access failed: "+exception.Message
            });
        }
        return Task.FromResult(evidence);
    }

    /// <summary>
    /// The branches are tested in order and the first match wins: a WHEA provider is checked before
    /// the display test, for example. For WHEA, id 18 or 20 gives Critical, 19 or 47 gives Medium,
    /// and any other id, such as 1, gives High.
    /// </summary>
    private static HardwareEvidence? Map(EventRecord record,string testId,string sessionId,string configurationId,TimeSpan window)
    {
        var provider=record.ProviderName??"";
        var xml=SafeXml(record);
        var data=ParseEventData(xml);
        var description=SafeDescription(record);
        var component=HardwareComponent.Unknown;
        var severity=HardwareEvidenceSeverity.Info;
        var kind=HardwareEvidenceKind.Correlated;
        var relevant=false;
        if(provider.Contains("WHEA",StringComparison.OrdinalIgnoreCase))
        {
            relevant=true;
            component=MapWheaComponent(data,description);
            severity=record.Id switch
            {
                18 or 20=>HardwareEvidenceSeverity.Critical,
                19 or 47=>HardwareEvidenceSeverity.Medium,
                _=>HardwareEvidenceSeverity.High
            };
        }
        else if(record.Id==4101||provider.Contains("Display",StringComparison.OrdinalIgnoreCase)||provider.Contains("DxgKrnl",StringComparison.OrdinalIgnoreCase))
        {
            // Id 4101 counts as GPU evidence from any provider and is High; other Display or
            // DxgKrnl events are Medium.
            relevant=true;component=HardwareComponent.GpuCore;
            severity=record.Id==4101?HardwareEvidenceSeverity.High:HardwareEvidenceSeverity.Medium;
        }
        else if(provider.Contains("Stor",StringComparison.OrdinalIgnoreCase)||
            provider.Contains("Disk",StringComparison.OrdinalIgnoreCase)||
            provider.Contains("Ntfs",StringComparison.OrdinalIgnoreCase))
        {
            relevant=true;component=HardwareComponent.Storage;
            // Id 98 counts against a storage fault when its description says healthy or any
            // EventData value is exactly "0". Otherwise ids 129, 153, 157, 524 and 549 are High
            // and every other storage id is Medium.
            if(record.Id==98&&(description.Contains("healthy",StringComparison.OrdinalIgnoreCase)||
                data.Values.Any(v=>v.Equals("0",StringComparison.Ordinal))))
            {
                kind=HardwareEvidenceKind.EvidenceAgainst;
                severity=HardwareEvidenceSeverity.Info;
                description="NTFS health event indicates no corruption/action was required. "+description;
            }
            else severity=record.Id is 129 or 153 or 157 or 524 or 549
                ?HardwareEvidenceSeverity.High:HardwareEvidenceSeverity.Medium;
        }
        else if(provider.Contains("Kernel-PnP",StringComparison.OrdinalIgnoreCase)&&
            record.Level is 1 or 2 or 3)
        {
            // Only Kernel-PnP records at level 1, 2 or 3 (critical, error, warning) are kept.
            relevant=true;component=HardwareComponent.Pcie;severity=HardwareEvidenceSeverity.Medium;
        }
        else if(provider.Contains("Kernel-Power",StringComparison.OrdinalIgnoreCase)&&record.Id==41)
        {
            // Only Kernel-Power id 41 is kept, and at Low severity.
            relevant=true;component=HardwareComponent.PowerDelivery;
            severity=HardwareEvidenceSeverity.Low;
            description="Kernel-Power 41 confirms an unclean restart only; it does not identify the PSU as the cause. "+description;
        }
        if(!relevant) return null;
        // For example, record 5120 with event id 41 becomes "event-5120-41". A record without a
        // creation time is stamped with the local current time.
        return new HardwareEvidence
        {
            EvidenceId=$"event-{record.RecordId?.ToString()??"none"}-{record.Id}",Timestamp=record.TimeCreated??DateTime.Now,
            Source=provider,Component=component,TestId=testId,Kind=kind,Severity=severity,
            Reliability=.90,Reproducibility=1,ObservedValue=$"Event {record.Id}",
            ExpectedValue="No new relevant hardware event during validation",Unit="event",
            CorrelationWindow=window,SessionId=sessionId,ConfigurationId=configurationId,Description=description,EventRecordId=record.RecordId,
EventId=record.Id,Channel=record.LogName??"System",EventData=data,RawXml=xml
        };
    }
    /// <summary>
    /// The order of checks decides ties: text that mentions both "Bus" and "Memory" maps to Pcie.
    /// Text matching none of the terms falls back to CpuCore.
    /// </summary>
    private static HardwareComponent MapWheaComponent(Dictionary<string,string> data,string description)
    {
        var all=string.Join(" ",data.Values)+" "+description;
        if(all.Contains("PCI",StringComparison.OrdinalIgnoreCase)||all.Contains("Bus",StringComparison.OrdinalIgnoreCase)) return HardwareComponent.Pcie;
        if(all.Contains("Memory",StringComparison.OrdinalIgnoreCase)) return HardwareComponent.SystemRam;
        if(all.Contains("Cache",StringComparison.OrdinalIgnoreCase)) return HardwareComponent.CpuCache;
        return HardwareComponent.CpuCore;
    }
    /// <summary>
    /// Keys compare case-insensitively. Data elements without a Name attribute get Data0, Data1 and
    /// so on, counted only across the unnamed ones, and a repeated name overwrites the earlier
    /// value. Malformed or empty XML yields an empty dictionary.
    /// </summary>
    private static Dictionary<string,string> ParseEventData(string xml)
    {
        var result=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        if(string.IsNullOrWhiteSpace(xml)) return result;
        try
        {
            var document=System.Xml.Linq.XDocument.Parse(xml);
            var i=0;
            foreach(var element in document.Descendants().Where(e=>e.Name.LocalName=="Data"))
            {
                var name=element.Attribute("Name")?.Value??$"Data{i++}";
                result[name]= element.Value;
            }
            // Only leaf children of UserData are added, and TryAdd keeps any value already taken
            // from a Data element with the same key.
            foreach(var element in document.Descendants().Where(e=>e.Parent?.Name.LocalName=="UserData"))
            {
                if(!element.HasElements) result.TryAdd(element.Name.LocalName,element.Value);
            }
        }
        catch { }
        return result;
    }
    private static string SafeDescription(EventRecord record)
    {
        // A null format result and a thrown exception get different texts, so a reader can tell
        // the two cases apart.
        try { return record.FormatDescription()??"Description unavailable; inspect EventData/XML."; }
        catch { return "Formatted description unavailable; EventData/XML was retained."; }
    }
    private static string SafeXml(EventRecord record)
    {
        // An empty string here makes ParseEventData return an empty dictionary.
        try { return record.ToXml(); }
        catch { return ""; }
    }
}
