using System;

namespace AlreVik.Desktop.Models
{
    /// <summary>
    /// Event arguments raised before a failed download is retried.
    /// </summary>
    public class RetryAttemptEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the number of this retry (1 for the first).
        /// </summary>
        public int AttemptNumber { get; set; }

        /// <summary>
        /// Gets or sets the most attempts that will be made.
        /// </summary>
        public int MaxAttempts { get; set; }

        /// <summary>
        /// Gets or sets the wait before the next attempt.
        /// </summary>
        public TimeSpan Delay { get; set; }

        /// <summary>
        /// Gets the wait formatted for display, such as "2s" or "1m 30s".
        /// </summary>
        public string FormattedDelay => Delay.TotalMinutes >= 1
            ? $"{(int)Delay.TotalMinutes}m {Delay.Seconds}s"
            : $"{Math.Max(1, (int)Math.Ceiling(Delay.TotalSeconds))}s";

        /// <summary>
        /// Gets or sets the byte position the next attempt asks to resume from (0 to start over).
        /// </summary>
        public long ResumePosition { get; set; }

        /// <summary>
        /// Gets the resume position formatted as a human-readable size.
        /// </summary>
        public string FormattedResumePosition
        {
            get
            {
                string[] sizes = { "B", "KB", "MB", "GB", "TB" };
                int order = 0;
                decimal size = ResumePosition;
                while (size >= 1024 && order < sizes.Length - 1)
                {
                    size /= 1024;
                    order++;
                }
                return $"{size:n1} {sizes[order]}";
            }
        }
    }
}
