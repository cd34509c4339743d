using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using WELSAVAN.Core.API.Models;

namespace WELSAVAN.Core.API.Services.Cache;

/// <summary>
/// The key of a cached answer, so a call with the same inputs is still a hit.
/// </summary>
public static class QueryCacheKey
{
    /// <summary>
    /// The name in a request sometimes comes as [GetSomething] and sometimes plain GetSomething.
    /// Without this the two would fight over one configuration row and two cache entries.
    /// </summary>
    public static string NormalizeActionName(string? actionName)
    {
        // Only brackets and outer spaces are removed; case is kept, matching is left to the
        // dictionary comparer.
        return (actionName ?? string.Empty).Replace("[", string.Empty).Replace("]", string.Empty).Trim();
    }

    /// <param name="generation">The invalidation version of the action, see QueryCacheService.</param>
    /// <param name="userName">Appended only when the procedure really takes the user.</param>
    public static string Build(string actionName, IEnumerable<Parameter>? parameters, string? userName, long generation)
    {
        // Parameters are sorted by lowercase name without @, so @Line=1,@Shift=2 and
        // shift=2,line=1 give the same key.
        var action = NormalizeActionName(actionName);
        var sb = new StringBuilder();
        foreach (var parameter in (parameters ?? Enumerable.Empty<Parameter>()).Where(p => p != null).Select(p => new { Name = (p.Name ?? string.Empty).TrimStart('@').ToLowerInvariant(), p.Value }).OrderBy(p => p.Name, StringComparer.Ordinal))
        {
            sb.Append(parameter.Name).Append('=');
            // A null value gets a marker no real value produces, so null and an empty string give
            // different keys.
            sb.Append(parameter.Value == null ? "\0null\0" : Convert.ToString(parameter.Value, CultureInfo.InvariantCulture));
            sb.Append('|');
        }

        if (!string.IsNullOrEmpty(userName))
        {
            // Users are folded to lower case, so Ann and ann share one entry.
            sb.Append("user=").Append(userName!.ToLowerInvariant());
        }

        // The generation is part of the key, so bumping it makes every older entry unreachable
        // without deleting it.
        return $"qc:{action}:{generation}:{Hash(sb.ToString())}";
    }

    /// <summary>
    /// qc:{action}:{generation}:{hash} back into the action name.
    /// </summary>
    public static string? TryGetActionName(string key)
    {
        if (string.IsNullOrEmpty(key) || !key.StartsWith("qc:"))
        {
            return null;
        }

        // An action name that contains a colon would be split and give a wrong name here.
        var parts = key.Split(':');
        return parts.Length < 4 ? null : parts[1];
    }

    /// <summary>
    /// Only used to make the key a fixed length, not as a security measure, so 64 bits is enough.
    /// </summary>
    private static string Hash(string value)
    {
        using var sha = SHA256.Create();
        var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(value));
        var sb = new StringBuilder(16);
        // 8 bytes as two hex digits each give 16 characters.
        for (int i = 0; i < 8; i++)
        {
            sb.Append(bytes[i].ToString("x2"));
        }

        return sb.ToString();
    }
}
