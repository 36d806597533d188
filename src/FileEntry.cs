namespace SBGModLauncher
{
    /// <summary>Один файл пакета внутри manifest.json.</summary>
    sealed class FileEntry
    {
        /// <summary>
        /// Relative path with forward slashes, as the server lists it; Keep is read from the
        /// manifest's "keep" flag.
        /// </summary>
        public string Path;    // относительный, со слэшами, как на сервере
        public string Sha256;
        public long   Size;
        public bool   Keep;
    }

    /// <summary>
    /// One earlier release of a package as listed under "history" in the manifest.
    /// </summary>
    class HistoryEntry
    {
        public int    Build;
        public string Version;
        public string UploadedAt;
        public string Changelog;
    }
}
