/*
 * Pulls the integer value of the first "DBType" key out of a JSON settings string by scanning the
 * text. It returns 0 when the text is blank, the key or colon is missing, or no digits or minus
 * signs follow.
 */
using System;

namespace Horizon.Recording.Common.Bootstrap;

public static class ServiceSettingsJson
{
    public static int ReadDbType(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return 0;
        }

        int index = json.IndexOf("\"DBType\"", StringComparison.OrdinalIgnoreCase);
        if (index < 0)
        {
            return 0;
        }

        index += "\"DBType\"".Length;
        while (index < json.Length && char.IsWhiteSpace(json[index]))
        {
            index++;
        }

        if (index >= json.Length || json[index] != ':')
        {
            return 0;
        }

        index++;
        while (index < json.Length && char.IsWhiteSpace(json[index]))
        {
            index++;
        }

        int start = index;
        // Digits and '-' are gathered in any order, so -5 parses while 5-3 fails TryParse and
        // gives 0. A quoted "3" also gives 0, since scanning stops at the quote.
        while (index < json.Length && (char.IsDigit(json[index]) || json[index] == '-'))
        {
            index++;
        }

        if (start == index)
        {
            return 0;
        }

        // Values outside the int range, such as 99999999999, fail TryParse and become 0.
        return int.TryParse(json.Substring(start, index - start), out var value) ? value : 0;
    }
}
