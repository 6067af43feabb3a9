namespace velrevia.Core.di
{
    // Set once at start-up (App.OnStartup) before any other part of the core is used.
    public static class FpsComponent
    {
        public static FpsModule FpsModule { get; set; } = null!;
    }
}
