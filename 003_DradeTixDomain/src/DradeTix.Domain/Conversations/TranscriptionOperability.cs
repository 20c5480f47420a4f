/*
 * Defines records for transcription toolchain settings, scheduler limits, and preflight and
 * process-probe results, plus one projection that builds CRM note text from a transcription job.
 * The projection first requires the job to be Ready and approved, then requires non-blank account,
 * contact, call relation and transcript evidence fields.
 */
namespace DradeTix.Domain;

public sealed record ParakeetToolchainConfig(
    string Schema,
    string RootPath,
    string PowerShellPath,
    string WrapperPath,
    string WorkerPath,
    string PythonPath,
    string PythonPackagesPath,
    string FfmpegPath,
    string ModelsPath,
    string Provider,
    string PythonVersion,
    string OnnxAsrVersion,
    string OnnxRuntimeVersion,
    int BatchSize,
    int TimeoutSeconds,
    Dictionary<string, string> Sha256,
    string? PackageId = null,
    string? PackageVersion = null,
    string? PackageManifestPath = null,
    string? PackageManifestSha256 = null);

/// <summary>
/// Defaults work out to a lease of 1200 seconds and a free-disk floor of 1,073,741,824 bytes.
/// </summary>
public sealed record TranscriptionSchedulerOptions(
    int MaxConcurrency = 1,
    int MaxAttempts = 3,
    int RetryBaseSeconds = 2,
    int RetryMaxSeconds = 60,
    int LeaseSeconds = 20 * 60,
    long MinimumFreeDiskBytes = 1024L * 1024 * 1024);

public sealed record TranscriptionPreflightResult(
    bool Passed,
    string Reason,
    string? Detail = null);

public sealed record TranscriptionProcessProbeResult(
    bool TimedOut,
    bool Cancelled,
    int ExitCode);

public static class TranscriptionCrmProjection
{
    public static string ComposeReviewedSummary(CallTranscriptionJob job)
    {
        // Approval is checked first, so an unapproved job with missing identity fields fails with
        // the approval error.
        if (job.Status != CallTranscriptionStatus.Ready || !job.SummaryApproved)
            throw new InvalidOperationException("TRANSCRIPTION_SUMMARY_NOT_APPROVED");
        if (string.IsNullOrWhiteSpace(job.AccountId) ||
            string.IsNullOrWhiteSpace(job.ContactId) ||
            string.IsNullOrWhiteSpace(job.CallRelationId) ||
            string.IsNullOrWhiteSpace(job.TranscriptEvidencePath) ||
            string.IsNullOrWhiteSpace(job.TranscriptEvidenceSha256))
            throw new InvalidOperationException("TRANSCRIPTION_IDENTITY_OR_EVIDENCE_MISSING");
        // Produces five newline-separated lines with no trailing newline; OperationId and
        // ConfidenceLabel are not checked, so a null one renders as empty text.
        return $"[Machine transcription · reviewed] {job.Summary}\n" +
               $"Transcript evidence: {job.TranscriptEvidencePath}\n" +
               $"Transcript SHA-256: {job.TranscriptEvidenceSha256}\n" +
               $"Operation: {job.OperationId} v{job.TranscriptVersion}\n" +
               $"Confidence: {job.ConfidenceLabel}";
    }
}
