/*
 * Builds the string keys under which query results are cached, and reads the action name back out
 * of them. A key joins the bracket-free action name, the action's generation and a short SHA-256
 * digest of the sorted parameters and optional user, so raising the generation leaves every older
 * key for that action unmatched.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using WELSAVAN.Core.API.Models;

namespace WELSAVAN.Core.API.Services.Cache
{
    /// <summary>
    /// The cache key is everything that can make the result differ: the action, its parameters,
    /// the user and the action's generation.
    /// </summary>
    public static class QueryCacheKey
    {
        /// <summary>
        /// The action name as used in a key: without brackets, trimmed. Configuration and
        /// invalidation compare against this, so the same action from two places does not become
        /// two entries.
        /// </summary>
        public static string NormalizeActionName(string actionName)
        {
            // Case is kept here; the configuration dictionary ignores case, but keys built from
            // "dbo.GetX" and "dbo.getx" differ.
            return (actionName ?? string.Empty)
                .Replace("[", string.Empty)
                .Replace("]", string.Empty)
                .Trim();
        }

        public static string Build(string actionName, IEnumerable<Parameter> parameters, string userName, long generation)
        {
            string action = NormalizeActionName(actionName);

            // Sorted by name rather than trusted to arrive in any order - the same filters sent as
            // { a, b } and { b, a } are the same query and should be the same entry.
            var builder = new StringBuilder();
            foreach (var parameter in (parameters ?? Enumerable.Empty<Parameter>())
                .Where(p => p != null)
                .Select(p => new
                {
                    Name = (p.Name ?? string.Empty).TrimStart('@').ToLowerInvariant(),
                    p.Value
                })
                .OrderBy(p => p.Name, StringComparer.Ordinal))
            {
                // Names have lost a leading @ and their case, so "@Region" and "region" are one
                // parameter; values keep their case and are formatted with the invariant culture,
                // so 1.5 is always "1.5" whatever the server culture.
                builder.Append(parameter.Name).Append('=');

                // Null is not the same as an empty string: one is not provided, the other is
                // an explicitly empty value.
                builder.Append(parameter.Value == null
                    ? "\0null\0"
                    : Convert.ToString(parameter.Value, CultureInfo.InvariantCulture));

                builder.Append('|');
            }

            // Users keep their own partitions, so two people running the same filters is not the
            // same result.
            if (!string.IsNullOrEmpty(userName))
            {
                // The user is lower-cased, so "Ann" and "ann" share one partition; a null or empty
                // user adds nothing, and the key is then shared by everyone.
                builder.Append("user=").Append(userName.ToLowerInvariant());
            }

            // Example: "[dbo].[GetX]" with no parameters, user "ann" and generation 3 hashes
            // "user=ann" and gives "qc:dbo.GetX:3:" followed by 16 hex characters.
            return $"qc:{action}:{generation}:{Hash(builder.ToString())}";
        }

        public static string TryGetActionName(string key)
        {
            // qc:{action}:{generation}:{hash}
            if (string.IsNullOrEmpty(key) || !key.StartsWith("qc:"))
            {
                return null;
            }

            string[] parts = key.Split(':');
            // The action is read from the second field; a key with fewer than four colon-separated
            // fields yields null.
            return parts.Length >= 4 ? parts[1] : null;
        }

        private static string Hash(string value)
        {
            using (var sha = SHA256.Create())
            {
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(value));
                var builder = new StringBuilder(16);

                // 16 characters of it, not the whole thing - it is a key, and a SHA256 is far beyond
                // what collision resistance here needs.
                for (int i = 0; i < 8; i++)
                {
                    // Each of the first 8 digest bytes becomes two lower-case hex digits, giving
                    // 16 characters.
                    builder.Append(bytes[i].ToString("x2"));
                }

                return builder.ToString();
            }
        }
    }
}
