// Stand-in for WPF's PresentationCore, which Mono lacks: only the picture type that the
// Media.DiskChange event hands on, so that the tests can listen to it. Setup builds against the
// real assembly, and on Windows the real one is loaded; only the tests copy this one beside them.
// It draws nothing, and Mono's WindowsBase cannot freeze it, so the tests use discs without a picture.
namespace System.Windows.Media.Imaging
{
    public enum BitmapCacheOption
    {
        OnLoad
    }

    public class BitmapImage : Freezable
    {
        public BitmapCacheOption CacheOption { get; set; }

        public Uri UriSource { get; set; }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        protected override Freezable CreateInstanceCore()
        {
            return new BitmapImage();
        }
    }
}
