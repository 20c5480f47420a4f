/*
 * Turns three kinds of dialer input (a post-call review, a queued follow-up and a queued CRM note)
 * into a CrmCandidateSet. The set holds an account binding, a note, a timeline entry and a task,
 * each marked "needs_review" and not cleared for automatic write. Each public entry point first
 * builds the binding from the CRM match result, then derives the other candidates from that
 * binding. The timeline entry takes its seed from the note's key, or from the task id for
 * follow-ups. Ids come from StableSeed, so repeated inputs produce repeated ids. No state is kept
 * between calls.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace DradeTix.Domain;

public static partial class CrmCandidateFactory
{
    public const string ReviewStatus = "needs_review";
    public const string Source = "dradetix";
    public const string SourceType = "crm_account";

    /// <summary>
    /// Fills both owner fields of every task candidate.
    /// </summary>
    private const string DefaultOwner = "local_operator";

    /// <summary>
    /// Passes no explicit account name or id, so the binding's name and id come from the match or
    /// the contact name. A task is built only when CreateTask is set. The timeline is seeded with
    /// the note's idempotency key.
    /// </summary>
    public static CrmCandidateSet ForCallReview(PostCallReview review)
    {
        var binding = BuildBinding(review.ContactName, review.Phone, review.Match, null, null);
        var note = BuildNoteCandidate(binding, ComposeCallNote(review), review.StartedAt, "call-outcome");
        var timeline = BuildTimelineCandidate(
            binding,
            note.Id,
            note.IdempotencyKey,
            review.StartedAt,
            "phone_call",
            "phone",
            $"Call outcome: {review.Outcome}",
            "account_call_outcome",
            "call-outcome");
        var task = review.CreateTask
            ? BuildTaskCandidate(
                binding,
                $"Follow up after call with {review.ContactName}",
                review.FollowUpDate ?? string.Empty,
                review.Note ?? string.Empty,
                "call_follow_up",
                "call-outcome")
            : null;

        return new CrmCandidateSet(binding, note, timeline, task, ReviewStatus, false);
    }

    /// <summary>
    /// Unlike the other entry points, this one always builds a task. A note is built only when the
    /// follow-up has a non-blank Note, so the timeline's noteId can be null. For that reason the
    /// timeline is seeded from the task id rather than a note key.
    /// </summary>
    public static CrmCandidateSet ForFollowUp(QueuedFollowUp followUp)
    {
        var binding = BuildBinding(followUp.AccountName, followUp.Phone, followUp.Match, followUp.AccountName, followUp.AccountId);
        // A date "D" with time "T" becomes "D T"; a blank time leaves "D" unchanged.
        var due = JoinDateTime(followUp.DueDate, followUp.DueTime);
        var task = BuildTaskCandidate(
            binding,
            followUp.Action,
            due,
            followUp.Note ?? string.Empty,
            "dialer_follow_up",
            "schedule-follow-up");
        var note = string.IsNullOrWhiteSpace(followUp.Note)
            ? null
            : BuildNoteCandidate(binding, $"Follow-up planned: {followUp.Action}. {followUp.Note}", followUp.CreatedAt, "schedule-follow-up");
        var timeline = BuildTimelineCandidate(
            binding,
            note?.Id,
            task.Id,
            followUp.CreatedAt,
            "task_planned",
            "phone",
            $"Scheduled follow-up: {followUp.Action}",
            "account_task_candidate",
            "schedule-follow-up");

        return new CrmCandidateSet(binding, note, timeline, task, ReviewStatus, false);
    }

    public static CrmCandidateSet ForNote(QueuedCrmNote queuedNote)
    {
        var binding = BuildBinding(queuedNote.AccountName, queuedNote.Phone, queuedNote.Match, queuedNote.AccountName, queuedNote.AccountId);
        var note = BuildNoteCandidate(binding, queuedNote.Note, queuedNote.CreatedAt, "note");
        var timeline = BuildTimelineCandidate(
            binding,
            note.Id,
            note.IdempotencyKey,
            queuedNote.CreatedAt,
            "note",
            "phone",
            "Dialer note queued for CRM review",
            "account_note_candidate",
            "note");

        return new CrmCandidateSet(binding, note, timeline, null, ReviewStatus, false);
    }

    /// <summary>
    /// Uses the match's Primary, or else its first candidate. The name falls back in order through
    /// the explicit account name, the candidate's Name, its Company, the contact name and "Unknown
    /// CRM account". A blank id becomes null in both id slots. Confidence is 0.0 when there is no
    /// candidate.
    /// </summary>
    private static CrmAccountBinding BuildBinding(string contactName, string phone, CrmMatchResult match, string? accountName, string? accountId)
    {
        var primary = match.Primary ?? match.Candidates.FirstOrDefault();
        var name = FirstNonEmpty(accountName, primary?.Name, primary?.Company, contactName, "Unknown CRM account");
        var id = FirstNonEmpty(accountId, primary?.AccountId);
        var customerCode = ExtractCustomerCode(id, primary?.Context, primary?.Company, name);

        return new CrmAccountBinding(
            name,
            string.IsNullOrWhiteSpace(id) ? null : id,
            string.IsNullOrWhiteSpace(id) ? null : id,
            customerCode,
            phone,
            contactName,
            match.State.ToString(),
            primary?.Confidence ?? 0.0,
            Source,
            SourceType,
            ReviewStatus,
            false);
    }

    private static CrmNoteCandidate BuildNoteCandidate(
        CrmAccountBinding binding,
        string text,
        DateTime timestamp,
        string action)
    {
        // Blank parts are dropped from the key, so a note without an account id is keyed by name,
        // phone and timestamp. The round-trip "O" timestamp means two notes for the same account
        // and action differ only by instant.
        var idempotencyKey = StableSeed(action, binding.AccountId, binding.AccountName, binding.Phone, timestamp.ToString("O"));
        var recordId = RecordIdFor(binding);
        var noteId = $"NOTE-{idempotencyKey}";
        var operationId = $"NOTE-OP-{idempotencyKey}";
        var normalizedText = string.IsNullOrWhiteSpace(text) ? "Dialer note queued for CRM review." : text.Trim();

        return new CrmNoteCandidate(
            noteId,
            operationId,
            recordId,
            binding.CustomerCode,
            normalizedText,
            $"TL-{noteId}",
            Source,
            SourceType,
            binding.SourceAccountId,
            binding.AccountName,
            binding.ContactName,
            binding.Phone,
            ReviewStatus,
            false,
            SourceRef(binding, action));
    }

    private static CrmTimelineCandidate BuildTimelineCandidate(
        CrmAccountBinding binding,
        string? noteId,
        string idempotencySeed,
        DateTime timestamp,
        string type,
        string channel,
        string summary,
        string projection,
        string action)
    {
        // The caller's seed is included, so the timeline key differs from the note key even at the
        // same timestamp.
        var idempotencyKey = StableSeed(action, idempotencySeed, binding.AccountId, binding.AccountName, binding.Phone, timestamp.ToString("O"));
        var recordId = RecordIdFor(binding);

        return new CrmTimelineCandidate(
            $"TL-{idempotencyKey}",
            noteId,
            $"TL-OP-{idempotencyKey}",
            recordId,
            binding.CustomerCode,
            timestamp.ToString("yyyy-MM-dd"),
            timestamp,
            type,
            channel,
            summary,
            projection,
            Source,
            SourceType,
            binding.SourceAccountId,
            binding.AccountName,
            binding.ContactName,
            binding.Phone,
            ReviewStatus,
            false,
            SourceRef(binding, action));
    }

    private static CrmWorkspaceTaskCandidate BuildTaskCandidate(
        CrmAccountBinding binding,
        string title,
        string due,
        string notes,
        string type,
        string action)
    {
        // The due date is normalized before keying, so inputs that normalize to the same string,
        // such as "D" and "D 00:00", produce one task id.
        var normalizedDue = NormalizeDueDate(due);
        var idempotencyKey = StableSeed(action, binding.AccountId, binding.AccountName, binding.Phone, title, normalizedDue);

        return new CrmWorkspaceTaskCandidate(
            $"TASK-{idempotencyKey}",
            string.IsNullOrWhiteSpace(title) ? $"Follow up with {binding.AccountName}" : title.Trim(),
            normalizedDue,
            normalizedDue,
            normalizedDue,
            DefaultOwner,
            DefaultOwner,
            "normal",
            ReviewStatus,
            string.IsNullOrWhiteSpace(notes) ? "Dialer follow-up queued for CRM task review." : notes.Trim(),
            binding.ContactName,
            binding.AccountName,
            type,
            Source,
            SourceType,
            binding.SourceAccountId,
            binding.AccountId,
            binding.AccountName,
            binding.CustomerCode,
            SourceRef(binding, action),
            ReviewStatus,
            false);
    }

    /// <summary>
    /// With outcome "answered", direction "outbound" and 42 seconds, this yields "Call outcome:
    /// answered. Direction: outbound. Duration: 42 seconds.". The trimmed note and follow-up text
    /// are then appended, each separated by a space.
    /// </summary>
    private static string ComposeCallNote(PostCallReview review)
    {
        var parts = new List<string>
        {
            $"Call outcome: {review.Outcome}.",
            $"Direction: {review.Direction}.",
            $"Duration: {review.DurationSeconds} seconds."
        };

        if (!string.IsNullOrWhiteSpace(review.Note))
        {
            parts.Add(review.Note.Trim());
        }

        if (!string.IsNullOrWhiteSpace(review.FollowUpDate))
        {
            parts.Add($"Follow-up candidate: {review.FollowUpDate.Trim()}.");
        }

        return string.Join(" ", parts);
    }

    private static IReadOnlyDictionary<string, string> SourceRef(
        CrmAccountBinding binding,
        string action)
    {
        return new Dictionary<string, string>
        {
            ["source"] = Source,
            ["action"] = action,
            ["accountId"] = binding.AccountId ?? string.Empty,
            ["accountName"] = binding.AccountName,
            ["customerCode"] = binding.CustomerCode,
            ["contactName"] = binding.ContactName,
            ["phone"] = binding.Phone,
            ["matchState"] = binding.MatchState
        };
    }

    /// <summary>
    /// Prefers the account id, then the customer code. Without either, it falls back to a
    /// phone-derived id: "(555) 0100" gives "dialer-phone-555-0100".
    /// </summary>
    private static string RecordIdFor(CrmAccountBinding binding)
    {
        return FirstNonEmpty(binding.AccountId, binding.CustomerCode, $"dialer-phone-{NormalizeKey(binding.Phone)}");
    }

    private static string NormalizeDueDate(string due)
    {
        // Parsing uses the current culture. A midnight result keeps only the date; any other time
        // is kept to the minute, dropping seconds. Unparseable non-blank text is returned trimmed,
        // and blank input becomes today's date.
        if (DateTime.TryParse(due, out var parsed))
        {
            return parsed.ToString(parsed.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm");
        }

        return string.IsNullOrWhiteSpace(due) ? DateTime.Today.ToString("yyyy-MM-dd") : due.Trim();
    }

    private static string JoinDateTime(string date, string time)
    {
        return string.IsNullOrWhiteSpace(time) ? date : $"{date} {time}";
    }

    /// <summary>
    /// Scans the values in order and returns the first pattern hit, uppercased: "ab1234" yields
    /// "AB1234". Returns empty when nothing matches.
    /// </summary>
    private static string ExtractCustomerCode(params string?[] values)
    {
        foreach (var value in values)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            var match = CustomerCodePattern().Match(value);
            if (match.Success)
            {
                return match.Value.ToUpperInvariant();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Returns the first non-blank value trimmed, or an empty string when every value is blank or
    /// null.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }

    private static string StableSeed(params string?[] values)
    {
        // Blank values are skipped, and each remaining value is normalized before joining with
        // "-".
        var seed = string.Join(
            "-",
            values.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => NormalizeKey(value!)));

        if (string.IsNullOrWhiteSpace(seed))
        {
            // Reached only when every value is blank, and then the result is random rather than
            // stable.
            seed = Guid.NewGuid().ToString("N");
        }

        // A seed of 72 characters or fewer is kept whole. A longer seed becomes its first 55
        // characters, a "-", and 16 lowercase hex digits of the SHA-256 of the full seed, which is
        // exactly 72 characters.
        return seed.Length <= 72
            ? seed
            : $"{seed[..55]}-{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(seed)))[..16].ToLowerInvariant()}";
    }

    private static string NormalizeKey(string value)
    {
        // Lowercases the value, turns each run of characters outside a–z and 0–9 into one "-", and
        // trims the dashes. "Acme Corp." becomes "acme-corp", and text with no such characters
        // becomes "unknown".
        var normalized = Regex.Replace(value.ToLowerInvariant(), @"[^a-z0-9]+", "-").Trim('-');
        return string.IsNullOrWhiteSpace(normalized) ? "unknown" : normalized;
    }

    /// <summary>
    /// Two letters then at least three digits, case-insensitive; the match may sit inside a longer
    /// string.
    /// </summary>
    [GeneratedRegex(@"[A-Z]{2}\d{3,}", RegexOptions.IgnoreCase)]
    private static partial Regex CustomerCodePattern();
}
