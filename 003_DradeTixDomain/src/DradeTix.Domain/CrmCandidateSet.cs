/*
 * JSON-mapped records for one proposed set of CRM changes: an account binding, an optional note, a
 * timeline entry and an optional task. Every property's wire name is fixed by JsonPropertyName, so
 * renaming a C# parameter leaves the JSON unchanged, while editing an attribute string changes the
 * format. The set and its parts each carry their own ReviewStatus and SafeForAutomaticCrmWrite
 * values, and nothing here forces them to agree. The records are immutable positional records, so
 * changes are made by creating copies with with-expressions.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DradeTix.Domain;

/// <summary>
/// Links an account name, customer code, phone and contact to a match state and numeric confidence.
/// Only AccountId and SourceAccountId are declared nullable.
/// </summary>
public sealed record CrmAccountBinding(
    [property: JsonPropertyName("accountName")] string AccountName,
    [property: JsonPropertyName("accountId")] string? AccountId,
    [property: JsonPropertyName("sourceAccountId")] string? SourceAccountId,
    [property: JsonPropertyName("customerCode")] string CustomerCode,
    [property: JsonPropertyName("phone")] string Phone,
    [property: JsonPropertyName("contactName")] string ContactName,
    [property: JsonPropertyName("matchState")] string MatchState,
    [property: JsonPropertyName("confidence")] double Confidence,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("sourceType")] string SourceType,
    [property: JsonPropertyName("reviewStatus")] string ReviewStatus,
    [property: JsonPropertyName("safeForAutomaticCrmWrite")] bool SafeForAutomaticCrmWrite
);

/// <summary>
/// The three date fields Due, DueDate and Date, and the two people fields Owner and Assignee, are
/// kept side by side exactly as received. SourceRef is a free string-to-string map.
/// </summary>
public sealed record CrmWorkspaceTaskCandidate(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("due")] string Due,
    [property: JsonPropertyName("dueDate")] string DueDate,
    [property: JsonPropertyName("date")] string Date,
    [property: JsonPropertyName("owner")] string Owner,
    [property: JsonPropertyName("assignee")] string Assignee,
    [property: JsonPropertyName("priority")] string Priority,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("notes")] string Notes,
    [property: JsonPropertyName("contactName")] string ContactName,
    [property: JsonPropertyName("accountName")] string AccountName,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("sourceType")] string SourceType,
    [property: JsonPropertyName("sourceAccountId")] string? SourceAccountId,
    [property: JsonPropertyName("accountId")] string? AccountId,
    [property: JsonPropertyName("hotelName")] string HotelName,
    [property: JsonPropertyName("customerCode")] string CustomerCode,
    [property: JsonPropertyName("sourceRef")] IReadOnlyDictionary<string, string> SourceRef,
    [property: JsonPropertyName("reviewStatus")] string ReviewStatus,
    [property: JsonPropertyName("safeForAutomaticCrmWrite")] bool SafeForAutomaticCrmWrite
);

/// <summary>
/// Binding and Timeline are always declared present, while Note and Task are nullable, so a set may
/// propose neither.
/// </summary>
public sealed record CrmCandidateSet(
    [property: JsonPropertyName("binding")] CrmAccountBinding Binding,
    [property: JsonPropertyName("note")] CrmNoteCandidate? Note,
    [property: JsonPropertyName("timeline")] CrmTimelineCandidate Timeline,
    [property: JsonPropertyName("task")] CrmWorkspaceTaskCandidate? Task,
    [property: JsonPropertyName("reviewStatus")] string ReviewStatus,
    [property: JsonPropertyName("safeForAutomaticCrmWrite")] bool SafeForAutomaticCrmWrite
);
