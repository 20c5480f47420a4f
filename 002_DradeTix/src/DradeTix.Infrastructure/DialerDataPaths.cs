/*
 * Derives three JSON queue file paths under the data folder, then validates and normalizes the CRM
 * base address once, at construction.
 */
namespace DradeTix.Infrastructure;

/// <summary>Local queue files in the caller's data folder and the CRM authority's base address.</summary>
public sealed class DialerDataPaths(string dataFolder, string crmApiBaseUri)
{
    public string CrmNotesPath { get; } = Path.Combine(dataFolder, "crm-notes.json");
    public string CrmFollowUpsPath { get; } = Path.Combine(dataFolder, "crm-follow-ups.json");
    public string CrmCallEventsPath { get; } = Path.Combine(dataFolder, "crm-call-events.json");
    public Uri CrmApiBaseUri { get; } = ValidateCrmAuthorityBaseUri(crmApiBaseUri);

    public static Uri ValidateCrmAuthorityBaseUri(string value)
    {
        // Relative addresses, null, and any scheme other than http or https are all rejected with
        // the same error.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            throw new ArgumentException("CRM_AUTHORITY_BASE_URI_INVALID");
        // A trailing slash makes relative URIs resolve beneath the base path rather than replacing
        // its last segment. For example, a path /api becomes /api/, and GetLeftPart drops any
        // query or fragment in that case.
        return uri.AbsolutePath.EndsWith('/') ? uri : new Uri(uri.GetLeftPart(UriPartial.Path) + "/");
    }
}
