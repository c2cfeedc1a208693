using System;

namespace AlreVik.Desktop.Models
{
    /// <summary>
    /// Enhanced event arguments for archive extraction progress with detailed information.
    /// </summary>
    public class ExtractionProgressEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the total number of files to extract.
        /// </summary>
        public int TotalEntries { get; set; }

        /// <summary>
        /// Gets or sets the number of files processed so far.
        /// </summary>
        public int ProcessedEntries { get; set; }

        /// <summary>
        /// Gets or sets the name of the file currently being extracted.
        /// </summary>
        public string CurrentFileName { get; set; }

        /// <summary>
        /// Gets a value representing the extraction progress as a percentage.
        /// </summary>
        public double ProgressPercentage => 
            TotalEntries > 0 ? (double)ProcessedEntries / TotalEntries * 100 : 0;

        /// <summary>
        /// Gets or sets the total number of bytes to extract.
        /// </summary>
        public long TotalBytes { get; set; }

        /// <summary>
        /// Gets or sets the number of bytes processed so far.
        /// </summary>
        public long ProcessedBytes { get; set; }

        /// <summary>
        /// Gets the byte-based progress percentage.
        /// </summary>
        public double ByteProgressPercentage => 
            TotalBytes > 0 ? (double)ProcessedBytes / TotalBytes * 100 : 0;

        /// <summary>
        /// Gets or sets the timestamp when extraction started.
        /// </summary>
        public DateTime StartTime { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Gets the elapsed time since extraction started.
        /// </summary>
        public TimeSpan ElapsedTime => DateTime.UtcNow - StartTime;

        /// <summary>
        /// Gets the current extraction speed in files per second.
        /// </summary>
        public double ExtractionSpeedEntriesPerSecond => 
            ElapsedTime.TotalSeconds > 0 ? ProcessedEntries / ElapsedTime.TotalSeconds : 0;

        /// <summary>
        /// Gets the current extraction speed in bytes per second.
        /// </summary>
        public double ExtractionSpeedBytesPerSecond => 
            ElapsedTime.TotalSeconds > 0 ? (double)ProcessedBytes / ElapsedTime.TotalSeconds : 0;

        /// <summary>
        /// Gets the estimated time remaining for extraction.
        /// </summary>
        public TimeSpan EstimatedTimeRemaining
        {
            // Elapsed time runs from StartTime, which defaults to the moment this object was
            // created. A fresh instance per report restarts the clock unless StartTime is copied
            // over.
            get
            {
                // The ETA uses the average entry rate since start, not the byte rate. It is zero
                // when nothing has been processed yet or all entries are done.
                if (ExtractionSpeedEntriesPerSecond > 0 && TotalEntries > ProcessedEntries)
                {
                    // For example, 50 of 200 entries done in 10 s gives 5 entries/s, so the 150
                    // remaining take 30 s.
                    var remainingEntries = TotalEntries - ProcessedEntries;
                    return TimeSpan.FromSeconds(remainingEntries / ExtractionSpeedEntriesPerSecond);
                }
                return TimeSpan.Zero;
            }
        }

        /// <summary>
        /// Gets the extraction speed formatted as a human-readable string.
        /// </summary>
        public string FormattedSpeed => 
            $"{FormatBytes((long)ExtractionSpeedBytesPerSecond)}/s";

        /// <summary>
        /// Gets the extraction progress formatted as a human-readable string.
        /// </summary>
        public string FormattedProgress => 
            $"{ProcessedEntries}/{TotalEntries} files ({FormatBytes(ProcessedBytes)}/{FormatBytes(TotalBytes)})";

        /// <summary>
        /// Formats bytes into a human-readable string.
        /// </summary>
        /// <param name="bytes">The number of bytes.</param>
        /// <returns>A formatted string like "123.5 MB".</returns>
        private static string FormatBytes(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            int order = 0;
            decimal size = bytes;
            
            // This uses the same unit stepping as the download formatter, so 600 bytes reads "0.6
            // KB".
            while (Math.Round(size / 1024) >= 1)
            {
                size /= 1024;
                order++;
            }
            
            return $"{size:n1} {sizes[order]}";
        }

        /// <summary>
        /// Gets a detailed status string for UI display.
        /// </summary>
        /// <returns>A comprehensive status string including progress, speed, and ETA.</returns>
        public string GetDetailedStatus()
        {
            // The shown percentage is entry-based, while the speed below is byte-based. A null
            // CurrentFileName interpolates as empty text.
            var status = $"Extracting: {CurrentFileName} ({ProgressPercentage:F1}%)";
            
            if (ExtractionSpeedBytesPerSecond > 0)
            {
                status += $" at {FormattedSpeed}";
            }
            
            // ElapsedTime reads the clock on every access, so each read of EstimatedTimeRemaining
            // here can differ slightly.
            if (EstimatedTimeRemaining > TimeSpan.Zero)
            {
                if (EstimatedTimeRemaining.TotalHours >= 1)
                {
                    status += $" - ETA: {(int)EstimatedTimeRemaining.TotalHours}:{EstimatedTimeRemaining:mm\\:ss}";
                }
                else
                {
                    status += $" - ETA: {EstimatedTimeRemaining:mm\\:ss}";
                }
            }
            
            return status;
        }
    }
}
