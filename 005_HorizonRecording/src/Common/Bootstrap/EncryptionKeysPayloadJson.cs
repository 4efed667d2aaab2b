/*
 * Scans a JSON string by hand, without a parser, and reports whether the first "ClusterSalt" key,
 * matched case-insensitively, holds a non-empty string value.
 */
using System;

namespace Horizon.Recording.Common.Bootstrap;

public static class EncryptionKeysPayloadJson
{
    public static bool IsProvisioned(string json)
    {
        if (string.IsNullOrEmpty(json))
        {
            return false;
        }

        int idx = json.IndexOf("\"ClusterSalt\"", StringComparison.OrdinalIgnoreCase);
        if (idx < 0)
        {
            return false;
        }

        idx += "\"ClusterSalt\"".Length;
        while (idx < json.Length && char.IsWhiteSpace(json[idx]))
        {
            idx++;
        }

        if (idx >= json.Length || json[idx] != ':')
        {
            return false;
        }

        idx++;
        while (idx < json.Length && char.IsWhiteSpace(json[idx]))
        {
            idx++;
        }

        if (idx >= json.Length)
        {
            return false;
        }

        // Any value starting with 'n', such as null, counts as not provisioned.
        if (json[idx] == 'n')
        {
            return false;
        }

        if (json[idx] == '"')
        {
            idx++;
            // Only the character after the opening quote is checked: "" gives false, while "a with
            // no closing quote still gives true.
            return idx < json.Length && json[idx] != '"';
        }

        // Numbers, booleans, arrays and objects all land here and count as not provisioned.
        return false;
    }
}
