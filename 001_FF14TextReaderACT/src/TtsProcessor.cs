/*
 * Decides whether a raw log line is read aloud, returning the text to speak or null. GetTtsText
 * keeps only lines that start with "00|" and split into at least five fields. It maps the last two
 * characters of field 2 to a chat type name through ChatTypeMap. It then returns field 4 for the
 * first enabled TtsCondition that IsMatch accepts. IsMatch chains MessageCondition results,
 * CheckMessageMatch applies one condition, and IsRegexMatch shares compiled regexes across threads
 * through a locked cache.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace FF14TextReaderACT
{
    public static class TtsProcessor
    {
        private static readonly Dictionary<string, string> ChatTypeMap = new Dictionary<string, string>
        {
            { "0a", "Say" },
            { "1e", "Yell" },
            { "0b", "Shout" },
            { "0c", "Tell" },
            { "0d", "Tell" },
            { "38", "Echo" },
            { "0e", "Party" },
            { "0f", "Alliance" },
            { "18", "FreeCompany" },
            { "1b", "Beginner" },
            { "24", "PvPTeam" },
            { "10", "LinkShell1" },
            { "11", "LinkShell2" },
            { "12", "LinkShell3" },
            { "13", "LinkShell4" },
            { "14", "LinkShell5" },
            { "15", "LinkShell6" },
            { "16", "LinkShell7" },
            { "17", "LinkShell8" },
            { "25", "CWLS1" },
            { "65", "CWLS2" },
            { "66", "CWLS3" },
            { "67", "CWLS4" },
            { "68", "CWLS5" },
            { "69", "CWLS6" },
            { "6a", "CWLS7" },
            { "6b", "CWLS8" }
        };

        /// <summary>
        /// Keyed by pattern text and never emptied. The lock guards only the dictionary, since one
        /// Regex instance can run IsMatch concurrently.
        /// </summary>
        private static readonly Dictionary<string, Regex> RegexCache = new Dictionary<string, Regex>();
        private static readonly object RegexLock = new object();

        public static string GetTtsText(string logLine)
        {
            if (string.IsNullOrEmpty(logLine)) return null;

            // Fast filter: check if line starts with "00|"
            if (!logLine.StartsWith("00|", StringComparison.Ordinal))
                return null;

            string[] splitLine = logLine.Split('|');
            // TtsProcessor expects splitLine.Length >= 5
            // line[2] = code, line[4] = text
            if (splitLine.Length < 5) return null;

            string codeStr = splitLine[2];
            string text = splitLine[4];

            if (string.IsNullOrEmpty(codeStr) || string.IsNullOrEmpty(text))
                return null;

            // Fast parse for hex chat code last 2 chars
            if (codeStr.Length < 2) return null;
            // Only the final two characters count, and case is ignored: a code ending in 0A
            // becomes "0a" and maps to Say. Several codes can map to one name, as two do to Tell.
            string lastByte = codeStr.Substring(codeStr.Length - 2).ToLower();

            if (!ChatTypeMap.TryGetValue(lastByte, out string chatTypeName))
            {
                // Unmapped chat type
                return null;
            }

            // Condition checks
            foreach (var cond in SettingsManager.Settings.Tts.Conditions)
            {
                if (!cond.IsEnabled) continue;

                if (IsMatch(cond, chatTypeName, text))
                {
                    // The first matching enabled condition wins. The message field is returned as
                    // it stands, and a message containing '|' has already been cut at that
                    // character by the split.
                    return text;
                }
            }

            return null;
        }

        /// <summary>
        /// There is no operator precedence: for A(OR), B(AND), C the result is (A || B) &amp;&amp;
        /// C. Each condition's operator joins it to the next, so the last operator is ignored, and
        /// any value other than "OR" acts as AND. A condition with no chat types matches nothing.
        /// </summary>
        private static bool IsMatch(TtsCondition condition, string chatType, string message)
        {
            if (!condition.ChatTypes.Contains(chatType))
                return false;

            if (condition.MessageConditions == null || condition.MessageConditions.Count == 0)
                return true;

            bool result = true;

            for (int i = 0; i < condition.MessageConditions.Count; i++)
            {
                var msgCond = condition.MessageConditions[i];
                bool currentMatch = CheckMessageMatch(msgCond, message);

                if (i == 0)
                {
                    result = currentMatch;
                }
                else
                {
                    var prevCond = condition.MessageConditions[i - 1];
                    if (prevCond.Operator == "OR")
                    {
                        result = result || currentMatch;
                    }
                    else // "AND"
                    {
                        result = result && currentMatch;
                    }
                }
            }

            return result;
        }

        private static bool CheckMessageMatch(MessageCondition cond, string message)
        {
            // An empty pattern matches every message. Comparisons are ordinal and therefore
            // case-sensitive.
            if (string.IsNullOrEmpty(cond.Text)) return true;

            switch (cond.MatchType)
            {
                case "前方一致":
                    return message.StartsWith(cond.Text, StringComparison.Ordinal);
                case "後方一致":
                    return message.EndsWith(cond.Text, StringComparison.Ordinal);
                case "完全一致":
                    return message.Equals(cond.Text, StringComparison.Ordinal);
                case "正規表現":
                    return IsRegexMatch(message, cond.Text);
                case "部分一致":
                default:
                    return message.IndexOf(cond.Text, StringComparison.Ordinal) >= 0;
            }
        }

        /// <summary>
        /// An invalid pattern makes the constructor throw and yields false; it is never cached, so
        /// it is rebuilt and fails again for each message.
        /// </summary>
        private static bool IsRegexMatch(string input, string pattern)
        {
            try
            {
                Regex regex;
                lock (RegexLock)
                {
                    if (!RegexCache.TryGetValue(pattern, out regex))
                    {
                        regex = new Regex(pattern, RegexOptions.Compiled);
                        RegexCache[pattern] = regex;
                    }
                }
                return regex.IsMatch(input);
            }
            catch
            {
                return false;
            }
        }
    }
}
