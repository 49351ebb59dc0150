using System;
using System.IO;

namespace SetupBootstrapper
{
    /// <summary>
    /// A disc of a set of several discs. When a package of this disc is not there, DiskChange asks
    /// for the disc. Only raiseDiskChange touches WPF types (the picture), so that everything else
    /// also runs where WPF cannot load.
    /// </summary>
    public class Media
    {
        private readonly string volumeLabel;
        private readonly string picture;

        /// <summary>
        /// asks for this disc; false cancels
        /// </summary>
        public event diskChange DiskChange;

        /// <param name="volumeLabel">the volume label of the disc</param>
        /// <param name="picture">the full path of a picture of the disc, "" for none</param>
        public Media(string volumeLabel, string picture)
        {
            this.volumeLabel = volumeLabel;
            this.picture = picture;
        }

        public string VolumeLabel
        {
            get { return volumeLabel; }
        }

        /// <summary>
        /// the full path of the picture of the disc, "" for none
        /// </summary>
        public string Picture
        {
            get { return picture; }
        }

        /// <summary>
        /// Checks that packageFile is there. When it is not and someone listens, DiskChange asks once
        /// for this disc in the drive of packageFile; the caller then checks the file again.
        /// </summary>
        /// <returns>false when the answer was false (cancel), else true</returns>
        public bool CheckDisk(string packageFile, string packageName)
        {
            if (File.Exists(packageFile) || DiskChange == null)
            {
                return true;
            }
            return raiseDiskChange(packageName, Path.GetPathRoot(Path.GetFullPath(packageFile)));
        }

        /// <summary>
        /// raises DiskChange with the picture of the disc (frozen, so any thread may show it)
        /// </summary>
        private bool raiseDiskChange(string packageName, string driveLetter)
        {
            System.Windows.Media.Imaging.BitmapImage image = null;
            if (File.Exists(picture))
            {
                image = new System.Windows.Media.Imaging.BitmapImage();
                image.BeginInit();
                image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(picture);
                image.EndInit();
                image.Freeze();
            }
            return DiskChange(volumeLabel, packageName, driveLetter, image);
        }
    }
}
