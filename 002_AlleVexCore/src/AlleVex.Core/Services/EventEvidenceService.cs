using System.Diagnostics.Eventing.Reader;
using AlleVex.Core.Models;

namespace AlleVex.Core.Services;

public sealed record EventEvidenceCursor(long RecordId, DateTime? LogCreatedAt, DateTime BackfillFrom);

public sealed record EventEvidenceBatch(
    IReadOnlyList<EventLogSnapshot> Events,
    EventEvidenceCursor Cursor,
    bool HasMore,
    string Warning = "");
