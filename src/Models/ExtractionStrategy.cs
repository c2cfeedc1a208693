namespace AlreVik.Desktop.Models
{
    /// <summary>
    /// Defines extraction strategies used during the installation and update process.
    /// </summary>
    public class ExtractionStrategy
    {
        /// <summary>
        /// Gets or sets whether the root folder should be removed when extracting.
        /// </summary>
        public bool RemoveRootPrefix { get; set; }

        /// <summary>
        /// Gets or sets whether extracted files should replace existing ones.
        /// </summary>
        public bool OverwriteExisting { get; set; }

        /// <summary>
        /// Gets or sets whether the target directory is already a BradeTec client folder.
        /// </summary>
        public bool TargetIsXSOClientFolder { get; set; }

        /// <summary>
        /// Gets or sets whether both Client and XSO-Client folders should be restored.
        /// </summary>
        public bool ExtractBothFolders { get; set; }

        /// <summary>
        /// Gets or sets whether the extraction should update files in place.
        /// </summary>
        public bool UpdateInPlace { get; set; }

        /// <summary>
        /// Gets or sets whether essential files should be backed up before extraction.
        /// </summary>
        public bool BackupCriticalFiles { get; set; }
    }
}
