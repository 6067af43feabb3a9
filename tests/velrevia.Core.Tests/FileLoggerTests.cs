namespace velrevia.Core.Tests
{
    public class FileLoggerTests
    {
        [Fact]
        public void LoadLogFile_GivesNewestLinesFirst_AtMostMaxLines()
        {
            using var module = new TestModule();
            foreach (var line in new[] { "first", "second", "third" })
                module.Logger.LogMessage(line);

            var lines = module.Logger.LoadLogFile(2).Split(Environment.NewLine);

            Assert.Equal(2, lines.Length);
            Assert.EndsWith(": third", lines[0]);
            Assert.EndsWith(": second", lines[1]);
        }

        [Fact]
        public void OpenLogFile_OpensAnExistingFile_AndAnswersLogNotFoundForAMissingOne()
        {
            using var module = new TestModule();
            var errors = new List<string>();

            module.Logger.OpenLogFile(errors.Add);
            module.Logger.LogMessage("now there is a log");
            module.Logger.OpenLogFile(errors.Add);

            Assert.Equal(new[] { "LogNotFound" }, errors);
            Assert.Equal(new[] { module.Logger.LogFilePath }, module.Files.Opened);
        }

        [Fact]
        public void AFilePastOneMegabyte_IsCutBackToItsRecentTail()
        {
            using var module = new TestModule();
            File.WriteAllText(module.Logger.LogFilePath, "old line" + new string('x', 1_100_000) + "\nrecent line\n");

            module.Logger.LogMessage("newest");

            var log = File.ReadAllText(module.Logger.LogFilePath);
            Assert.True(log.Length < 262_144, $"log kept {log.Length} characters");
            Assert.DoesNotContain("old line", log);
            Assert.StartsWith("recent line", log);
            Assert.Contains(": newest", log);
        }
    }
}
