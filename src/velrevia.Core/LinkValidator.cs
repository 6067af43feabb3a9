using velrevia.Core.di;

namespace velrevia.Core
{
    public static class LinkValidator
    {
        private const string KeysPath = "/keys/";

        // Accepts an absolute http(s) link whose path is /keys/ followed by a key.
        public static bool ValidateCredentialsLink(string link, IUiCallbacks callbacks)
        {
            if (Uri.TryCreate(link, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                && uri.AbsolutePath.StartsWith(KeysPath) && uri.AbsolutePath.Length > KeysPath.Length)
                return true;

            callbacks.ShowToast(FpsComponent.FpsModule.Localizer.GetLocalizedString("InvalidLink"), 2);
            return false;
        }
    }
}
