/*
 * Tests for TtsProcessor.GetTtsText, which takes a pipe-separated log line and returns its message
 * text when an enabled condition matches, or null otherwise. Each test replaces the static
 * SettingsManager.Settings.Tts.Conditions list before calling it. Because that state is shared,
 * the assembly attribute turns off parallel test runs.
 */
using System.Collections.Generic;
using FF14TextReaderACT;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FF14TextReaderACT.Tests
{
    public class TtsProcessorTests
    {
        /// <summary>
        /// Field 3 (000E) is the code these tests treat as Party, and field 5 is the text expected
        /// back.
        /// </summary>
        private const string PartyLine = "00|2026-12-13T10:00:00.0000000+09:00|000E|Alys|stack on me|";

        private static MessageCondition Message(string matchType, string text, string op = "AND")
        {
            return new MessageCondition { MatchType = matchType, Text = text, Operator = op };
        }

        private static TtsCondition Condition(params MessageCondition[] messages)
        {
            // Every condition built here lists only Party, so non-Party lines never match it. With
            // no messages it matches any Party line.
            return new TtsCondition { Name = "c", ChatTypes = new List<string> { "Party" }, MessageConditions = new List<MessageCondition>(messages) };
        }

        private static string Speak(string line, params TtsCondition[] conditions)
        {
            // Replacing the whole list keeps one test's conditions from leaking into the next.
            SettingsManager.Settings.Tts.Conditions = new List<TtsCondition>(conditions);
            return TtsProcessor.GetTtsText(line);
        }

        [Fact]
        public void SavedConditionSpeaksItsChatLine()
        {
            // Saving and then loading checks that a stored condition still matches once it is read
            // back.
            SettingsManager.Load();
            SettingsManager.Settings.Tts.Conditions = new List<TtsCondition> { Condition(Message("部分一致", "stack")) };
            SettingsManager.Save();
            SettingsManager.Load();

            Assert.Equal("stack on me", TtsProcessor.GetTtsText(PartyLine));
        }

        [Fact]
        public void DisabledConditionsAreSkipped()
        {
            var disabled = Condition(Message("部分一致", "stack"));
            // On its own this gives null. An enabled condition later in the list still speaks.
            disabled.IsEnabled = false;

            Assert.Null(Speak(PartyLine, disabled));
            Assert.Equal("stack on me", Speak(PartyLine, disabled, Condition(Message("部分一致", "me"))));
        }

        [Fact]
        public void LinesOutsideTheRulesGiveNull()
        {
            var any = Condition();
            Assert.Equal("stack on me", Speak(PartyLine, any));
            // Unmapped chat type, a mapped type the condition does not list, another log type, a short line.
            Assert.Null(Speak("00|t|0039|Alys|stack on me|", any));
            Assert.Null(Speak("00|t|000A|Alys|stack on me|", any));
            Assert.Null(Speak("21|t|000E|Alys|stack on me|", any));
            Assert.Null(Speak("00|t|000E|Alys", any));
        }

        [Fact]
        public void SentAndReceivedTellsAreBothTell()
        {
            // No MessageConditions are set, so only the chat type decides the result.
            var tell = new TtsCondition { Name = "t", ChatTypes = new List<string> { "Tell" } };
            Assert.Equal("hi", Speak("00|t|000C|Alys|hi|", tell));
            Assert.Equal("hi", Speak("00|t|000D|Alys|hi|", tell));
        }

        [Theory]
        [InlineData("部分一致", "on", true)]
        [InlineData("完全一致", "stack on", false)]
        [InlineData("前方一致", "on me", false)]
        [InlineData("後方一致", "on me", true)]
        [InlineData("正規表現", "^st.*me$", true)]
        [InlineData("正規表現", "[", false)]
        public void EachMatchType(string matchType, string text, bool speaks)
        {
            // An invalid pattern such as "[" must give null rather than throw. "on me" fails as a
            // prefix because the line starts with "stack".
            Assert.Equal(speaks, Speak(PartyLine, Condition(Message(matchType, text))) != null);
        }

        [Fact]
        public void ConditionsCombineLeftToRightWithThePreviousOperator()
        {
            // true OR false AND false is (true || false) && false, not true || (false && false).
            var condition = Condition(Message("部分一致", "stack", "OR"), Message("部分一致", "tank", "AND"), Message("部分一致", "healer", "OR"));

            // Traced: "stack" is true, OR "tank" (false) gives true, then AND "healer" (false)
            // gives false, so the result is null.
            Assert.Null(Speak(PartyLine, condition));
        }
    }
}
