namespace velrevia.Core.Tests
{
    public class LinkValidatorTests
    {
        [Fact]
        public void AcceptsAKeysLink_AndRefusesAnyOtherWithAnInvalidLinkToast()
        {
            using var module = new TestModule();
            var ui = new RecordingUi();

            Assert.True(LinkValidator.ValidateCredentialsLink("https://service.example/keys/abc", ui));
            Assert.Empty(ui.Toasts);
            foreach (var link in new[] { "", "https://service.example/keys/", "https://service.example/other/abc", "ftp://service.example/keys/abc" })
                Assert.False(LinkValidator.ValidateCredentialsLink(link, ui));
            Assert.Equal(Enumerable.Repeat(("InvalidLink", 2), 4), ui.Toasts);
        }
    }
}
