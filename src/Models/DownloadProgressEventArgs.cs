using System;

namespace AlreVik.Desktop.Models
{
    /// <summary>
    /// Enhanced event arguments for download progress with speed and resume information.
    /// </summary>
    public class DownloadProgressEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the number of bytes received so far.
        /// </summary>
        public long BytesReceived { get; set; }

        /// <summary>
        /// Gets or sets the total number of bytes to receive.
        /// </summary>
        public long TotalBytesToReceive { get; set; }

        /// <summary>
        /// Gets the progress percentage (0-100).
        /// </summary>
        public double ProgressPercentage => 
            TotalBytesToReceive > 0 ? (double)BytesReceived / TotalBytesToReceive * 100 : 0;

        /// <summary>
        /// Gets the download progress formatted as a human-readable string.
        /// </summary>
        public string FormattedProgress => 
            $"{FormatBytes(BytesReceived)} / {FormatBytes(TotalBytesToReceive)}";

        /// <summary>
        /// Gets or sets the estimated time remaining for the download.
        /// </summary>
        public TimeSpan EstimatedTimeRemaining { get; set; }

        /// <summary>
        /// Gets or sets the current download speed in bytes per second.
        /// </summary>
        public double DownloadSpeedBytesPerSecond { get; set; }

        /// <summary>
        /// Gets the download speed formatted as a human-readable string.
        /// </summary>
        public string FormattedSpeed => 
            $"{FormatBytes((long)DownloadSpeedBytesPerSecond)}/s";

        /// <summary>
        /// Gets or sets the position where the download was resumed from (0 if started fresh).
        /// </summary>
        public long ResumedFromPosition { get; set; }

        /// <summary>
        /// Gets whether this download was resumed from a previous position.
        /// </summary>
        public bool IsResumed => ResumedFromPosition > 0;

        /// <summary>
        /// Gets the retry attempt number (1 for first attempt, 2+ for retries).
        /// </summary>
        public int RetryAttempt { get; set; } = 1;

        /// <summary>
        /// Gets a human-readable description of the resume status.
        /// </summary>
        public string ResumeInfo => IsResumed 
            ? $"Resumed from {FormatBytes(ResumedFromPosition)}" 
            : "Fresh download";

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
            
            // The loop steps up a unit whenever the quotient rounds to at least 1, so values from
            // about 512 bytes show in the next unit. For example, 600 bytes gives 600/1024 ≈ 0.59,
            // which rounds to 1, so it prints "0.6 KB". Negative values stay in "B".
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
            // The percentage reads 0 while the total is unknown (0), so the bar does not jump
            // before the size arrives.
            var status = $"{ProgressPercentage:F1}% ({FormattedProgress})";
            
            if (DownloadSpeedBytesPerSecond > 0)
            {
                status += $" at {FormattedSpeed}";
            }
            
            if (EstimatedTimeRemaining > TimeSpan.Zero)
            {
                // Whole hours are counted from TotalHours, so days are part of the text: 25 hours
                // reads "25:00:00".
                if (EstimatedTimeRemaining.TotalHours >= 1)
                {
                    status += $" - ETA: {(int)EstimatedTimeRemaining.TotalHours}:{EstimatedTimeRemaining:mm\\:ss}";
                }
                else
                {
                    // Under an hour, only minutes and seconds are shown. For example, 90 seconds
                    // reads "01:30".
                    status += $" - ETA: {EstimatedTimeRemaining:mm\\:ss}";
                }
            }
            
            // RetryAttempt starts at 1, so the first attempt adds no suffix.
            if (RetryAttempt > 1)
            {
                status += $" (Attempt {RetryAttempt})";
            }
            
            // Suffixes are appended in a fixed order: speed, ETA, attempt, then the resume marker.
            if (IsResumed)
            {
                status += " [Resumed]";
            }
            
            return status;
        }
    }
}
