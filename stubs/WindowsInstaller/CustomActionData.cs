// Stand-in for Microsoft.Deployment.WindowsInstaller.CustomActionData (Windows Installer): the
// "Key=Value;Key=Value" text a deferred custom action receives, with ";;" for a ";" inside a value.
using System;
using System.Collections.Generic;
using System.Text;

namespace Microsoft.Deployment.WindowsInstaller
{
    public sealed class CustomActionData
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.Ordinal);

        public CustomActionData(string keyValueList)
        {
            if (string.IsNullOrEmpty(keyValueList))
            {
                return;
            }

            var pair = new StringBuilder();
            for (int i = 0; i < keyValueList.Length; i++)
            {
                char c = keyValueList[i];
                if (c == ';' && i + 1 < keyValueList.Length && keyValueList[i + 1] == ';')
                {
                    pair.Append(';');
                    i++;
                }
                else if (c == ';')
                {
                    AddPair(pair.ToString());
                    pair.Clear();
                }
                else
                {
                    pair.Append(c);
                }
            }

            AddPair(pair.ToString());
        }

        /// <summary>A missing key reads as null.</summary>
        public string this[string key]
        {
            get { return values.TryGetValue(key, out var value) ? value : null; }
        }

        public override string ToString()
        {
            var text = new StringBuilder();
            foreach (var pair in values)
            {
                if (text.Length > 0)
                {
                    text.Append(';');
                }

                text.Append(pair.Key).Append('=').Append((pair.Value ?? string.Empty).Replace(";", ";;"));
            }

            return text.ToString();
        }

        private void AddPair(string pair)
        {
            if (pair.Length == 0)
            {
                return;
            }

            // Only the first '=' separates, so a value may hold '='.
            int eq = pair.IndexOf('=');
            if (eq <= 0)
            {
                throw new ArgumentException("Invalid CustomActionData entry: " + pair);
            }

            values[pair.Substring(0, eq)] = pair.Substring(eq + 1);
        }
    }
}
