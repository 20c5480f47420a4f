/*
 * Declares two immutable records that hold CRM note and timeline-event candidates in the shape
 * they take as JSON. Each property's JSON name is fixed by its attribute. Both records carry the
 * same identity fields (idempotency key, record id, customer code), source and contact details, a
 * review status, a boolean for automatic CRM writes and a string-to-string source reference map.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DradeTix.Domain;

/// <summary>
/// The property: target puts each JsonPropertyName on the generated property, so System.Text.Json
/// uses these exact names whatever naming policy is set. Record equality compares SourceRef by
/// dictionary reference, not by content, so two candidates with equal maps in separate instances
/// are not equal.
/// </summary>
public sealed record CrmNoteCandidate(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("idempotencyKey")] string IdempotencyKey,
    [property: JsonPropertyName("recordId")] string RecordId,
    [property: JsonPropertyName("customerCode")] string CustomerCode,
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("timelineId")] string TimelineId,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("sourceType")] string SourceType,
    [property: JsonPropertyName("sourceAccountId")] string SourceAccountId,
    [property: JsonPropertyName("accountName")] string AccountName,
    [property: JsonPropertyName("contactName")] string ContactName,
    [property: JsonPropertyName("phone")] string Phone,
    [property: JsonPropertyName("reviewStatus")] string ReviewStatus,
    [property: JsonPropertyName("safeForAutomaticCrmWrite")] bool SafeForAutomaticCrmWrite,
    [property: JsonPropertyName("sourceRef")] IReadOnlyDictionary<string, string> SourceRef
);

/// <summary>
/// This shares the note's identity, source, contact and review fields but has no Id, Text or
/// TimelineId. Date is a free string and Timestamp a DateTime, and nothing here keeps the two
/// consistent.
/// </summary>
public sealed record CrmTimelineCandidate(
    [property: JsonPropertyName("eventId")] string EventId,
    [property: JsonPropertyName("noteId")] string NoteId,
    [property: JsonPropertyName("idempotencyKey")] string IdempotencyKey,
    [property: JsonPropertyName("recordId")] string RecordId,
    [property: JsonPropertyName("customerCode")] string CustomerCode,
    [property: JsonPropertyName("date")] string Date,
    [property: JsonPropertyName("timestamp")] DateTime Timestamp,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("channel")] string Channel,
    [property: JsonPropertyName("summary")] string Summary,
    [property: JsonPropertyName("projection")] string Projection,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("sourceType")] string SourceType,
    [property: JsonPropertyName("sourceAccountId")] string SourceAccountId,
    [property: JsonPropertyName("accountName")] string AccountName,
    [property: JsonPropertyName("contactName")] string ContactName,
    [property: JsonPropertyName("phone")] string Phone,
    [property: JsonPropertyName("reviewStatus")] string ReviewStatus,
    [property: JsonPropertyName("safeForAutomaticCrmWrite")] bool SafeForAutomaticCrmWrite,
    [property: JsonPropertyName("sourceRef")] IReadOnlyDictionary<string, string> SourceRef
);
