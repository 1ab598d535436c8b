using System.Collections.Generic;
using FF14TextReaderACT;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FF14TextReaderACT.Tests
{
    public class TtsProcessorTests
    {
        private static TtsCondition Condition(params MessageCondition[] messages)
        {
            return new TtsCondition { Name = "c", ChatTypes = new List<string> { "Party" }, MessageConditions = new List<MessageCondition>(messages) };
        }

        private static string Speak(string message, params TtsCondition[] conditions)
        {
            SettingsManager.Settings.Tts.Conditions = new List<TtsCondition>(conditions);
            return TtsProcessor.GetTtsText("00|2026-12-13T10:00:00.0000000+09:00|000E|Alys|" + message + "|");
        }

        [Fact]
        public void SavedConditionSpeaksItsChatLine()
        {
            SettingsManager.Load();
            SettingsManager.Settings.Tts.Conditions = new List<TtsCondition> { Condition(new MessageCondition { MatchType = "部分一致", Text = "stack" }) };
            SettingsManager.Save();
            SettingsManager.Load();

            Assert.Equal("stack on me", TtsProcessor.GetTtsText("00|2026-12-13T10:00:00.0000000+09:00|000E|Alys|stack on me|"));
        }
    }
}
