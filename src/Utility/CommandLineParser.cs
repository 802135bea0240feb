/*
 * Turns the process command line into a key-value dictionary and reads typed values from it. Parse
 * skips the program path and expects strict "-key value" pairs. It throws on any token that breaks
 * that shape. The extension methods look up a key and convert its text, throwing when the key is
 * absent or the text does not convert.
 */
using System;
using System.Collections.Generic;

namespace Telbenix.Utility
{
    public static class CommandLineParser
    {
        public static Dictionary<string, string> Parse()
        {
            var parameterMap = new Dictionary<string, string>();
            // Element 0 is the program path, so a length of 1 means there are no arguments and an
            // empty map is returned.
            var commands = Environment.GetCommandLineArgs();
            if (commands.Length == 1)
            {
                return parameterMap;
            }

            // Each pass reads one key and its value, moving i forward by two in all. For example,
            // the args {app, -port, 7777, -debug, yes} give port="7777" and debug="yes".
            for (var i = 1; i < commands.Length; i++)
            {
                var key = commands[i].Trim();
                if (!key.StartsWith("-"))
                {
                    throw new Exception($"invalid argument '{key}' must start with '-'.");
                }

                // A key containing '=' is rejected, so "-port=7777" throws instead of being split
                // into key and value.
                if (key.Contains("="))
                {
                    throw new Exception($"invalid argument '{key}' must not contain '='.");
                }

                // Drops the leading '-' and trims, so "-port" becomes "port". A lone "-" leaves an
                // empty key, which throws.
                var realKey = key[1..].Trim();
                if (string.IsNullOrEmpty(realKey))
                {
                    throw new Exception("empty key is not allowed.");
                }

                // A value may not start with '-', so a negative number such as "-5" is read as a
                // missing value and throws.
                if (i + 1 >= commands.Length || commands[i + 1].StartsWith("-"))
                {
                    throw new Exception($"key '{realKey}' has no value.");
                }

                var value = commands[i + 1].Trim();
                // Moves past the value token, so the next pass starts on the next key.
                ++i;

                // Strips one pair of surrounding double quotes. A lone '"' both starts and ends
                // with a quote, so the length check is what keeps it from being sliced.
                if (value.StartsWith("\"") && value.EndsWith("\"") && value.Length >= 2 /*ignore single quotation*/)
                {
                    value = value[1..^1];
                }

                // Assigning through the indexer means a repeated key keeps its last value instead
                // of throwing.
                parameterMap[realKey] = value;
            }

            return parameterMap;
        }

        public static bool HasParameter(this Dictionary<string, string> commandLine, string key)
        {
            return commandLine.ContainsKey(key);
        }

        public static string GetParameterString(this Dictionary<string, string> commandLine, string key)
        {
            if (commandLine.TryGetValue(key, out var parameter))
            {
                return parameter;
            }

            throw new Exception($"'{key}' parameter not found");
        }

        public static ushort GetParameterUshort(this Dictionary<string, string> commandLine, string key)
        {
            var paramStr = GetParameterString(commandLine, key);
            // Only text that ushort.TryParse accepts, 0 to 65535, converts. Values such as "70000"
            // or "-1" throw.
            if (ushort.TryParse(paramStr, out var result))
            {
                return result;
            }

            throw new Exception($"'{key}' parameter value '{paramStr}' cannot be converted to an ushort");
        }

        public static int GetParameterInt(this Dictionary<string, string> commandLine, string key)
        {
            var paramStr = GetParameterString(commandLine, key);
            if (int.TryParse(paramStr, out var result))
            {
                return result;
            }

            throw new Exception($"'{key}' parameter value '{paramStr}' cannot be converted to an integer");
        }

        public static bool GetParameterBool(this Dictionary<string, string> commandLine, string key)
        {
            var paramStr = GetParameterString(commandLine, key);
            if (bool.TryParse(paramStr, out var result1))
            {
                return result1;
            }

            // After bool.TryParse, which accepts true or false in any case, this also accepts
            // "1"/"yes" and "0"/"no". The comparison is in lower case, so "YES" gives true.
            if (paramStr.ToLower() == "1" || paramStr.ToLower() == "yes")
            {
                return true;
            }

            if (paramStr.ToLower() == "0" || paramStr.ToLower() == "no")
            {
                return false;
            }

            throw new Exception($"'{key}' parameter value '{paramStr}' cannot be converted to a boolean");
        }
    }
}
