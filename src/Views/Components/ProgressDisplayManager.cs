/*
 * Builds an Avalonia progress bar and an info panel for a download-then-install operation, then
 * turns progress, retry and cancellation events into bar values, status text and colours. Callers
 * create the controls, call StartOperation, feed the three On… handlers, and end with
 * ShowCompletionMessage, HandleCancellation or a reset. Handlers can be called from any thread
 * because each one posts its work to the UI thread, and all of them read or write the shared flags
 * under one lock. The operation counts as finished once both a download flag and an extraction
 * flag are latched, which raises CompletionDetected once per operation. A thread-pool timer
 * re-runs that test every five seconds.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Threading;
using System;
using System.Threading.Tasks;
using AlreVik.Desktop.Models;
using AlreVik.Desktop.Services;

namespace AlreVik.Desktop.Views.Components
{
    /// <summary>
    /// Stores references to the controls it builds, so one instance serves one panel. Calling a
    /// Create method again replaces the stored reference, and later updates go only to the new
    /// control.
    /// </summary>
    public class ProgressDisplayManager : IDisposable
    {
        /// <summary>
        /// These stay null until CreateProgressBar and CreateProgressInfoPanel run. The progress
        /// handlers write several of them without null checks, so both Create methods need to run
        /// before the first progress event arrives.
        /// </summary>
        private ProgressBar _progressBar;
        private TextBlock _statusText;
        private TextBlock _downloadSpeedText;
        private TextBlock _downloadSizeText;
        private TextBlock _downloadTimeText;
        private TextBlock _retryInfoText;
        private TextBlock _resumeInfoText;
        private TextBlock _connectionQualityText;

        /// <summary>
        /// Of these phases, only OperationComplete changes behaviour: once it is reached,
        /// UpdateStatus refuses new text. The other values only record which handler wrote last.
        /// </summary>
        private enum OperationPhase
        {
            NotStarted,
            Downloading,
            DownloadComplete,
            Extracting,
            ExtractionComplete,
            OperationComplete
        }

        private OperationPhase _currentPhase = OperationPhase.NotStarted;
        /// <summary>
        /// Each flag latches the first time its handler sees a near-100 value and stays set until a
        /// start, cancel or reset. Total completion needs both flags.
        /// </summary>
        private bool _downloadPhaseCompleted = false;
        private bool _extractionPhaseCompleted = false;
        /// <summary>
        /// Every write to these three flags happens under _completionLock. The delayed reset in
        /// HandleCancellation reads _operationCancelled without the lock, and volatile keeps that
        /// read current.
        /// </summary>
        private volatile bool _operationInProgress = false;
        private volatile bool _operationCancelled = false;
        /// <summary>
        /// While this is set, the status line is frozen: the handlers drop their updates and
        /// UpdateStatus ignores new text.
        /// </summary>
        private volatile bool _showingFinalMessage = false;
        
        private double _lastDownloadProgress = 0;
        private double _lastExtractionProgress = 0;
        /// <summary>
        /// StartOperation creates one watchdog timer per operation, and it runs
        /// CheckForStuckCompletion on a thread-pool thread. Each path that ends monitoring disposes
        /// it under the lock and nulls the field.
        /// </summary>
        private System.Threading.Timer? _completionDetectionTimer;
        private DateTime _operationStartTime;
        /// <summary>
        /// Elapsed time is measured in UTC from _operationStartTime. Once it passes 60 minutes, the
        /// watchdog drops its own timer.
        /// </summary>
        private const int MAX_OPERATION_TIMEOUT_MINUTES = 60;
        private bool _disposed = false;

        public event EventHandler<string>? StatusUpdateRequested;
        public event EventHandler? CompletionDetected;

        /// <summary>
        /// Guards the flags, the phase and the timer field. It is held only briefly, and
        /// CompletionDetected and StatusUpdateRequested are raised after it has been released.
        /// </summary>
        private readonly object _completionLock = new object();
        private DateTime _lastProgressUpdate = DateTime.MinValue;

        public ProgressDisplayManager()
        {
        }

        public ProgressBar CreateProgressBar()
        {
            // The foreground gradient runs horizontally, from relative point (0,0) to (1,0),
            // across the filled part of the bar.
            _progressBar = new ProgressBar
            {
                Height = 18,
                Background = new SolidColorBrush(Color.FromRgb(60, 60, 60)),
                Foreground = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
                    GradientStops = new GradientStops
                    {
                        new GradientStop(Color.FromRgb(153, 102, 204), 0),
                        new GradientStop(Color.FromRgb(120, 70, 180), 1)
                    }
                }
            };
            
            return _progressBar;
        }

        public Border CreateProgressInfoPanel()
        {
            var progressInfoPanel = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(50, 50, 50)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(80, 80, 80)),
                BorderThickness = new Avalonia.Thickness(1),
                Padding = new Avalonia.Thickness(12),
                Margin = new Avalonia.Thickness(0, 5, 0, 0)
            };

            var progressInfoStackPanel = new StackPanel
            {
                Spacing = 6
            };

            // The initial text is the same ready text that ResetToReadyState and ResetProgress
            // restore, so a reset panel looks like a fresh one.
            _statusText = new TextBlock
            {
                Text = "Ready to install BradeTec from official server",
                Foreground = new SolidColorBrush(Color.FromRgb(153, 102, 204)),
                HorizontalAlignment = HorizontalAlignment.Center,
                FontSize = 12,
                FontWeight = FontWeight.Medium
            };

            progressInfoStackPanel.Children.Add(_statusText);

            // Building the grid also assigns the size, speed, time and connection-quality fields
            // as a side effect.
            var downloadInfoGrid = CreateDownloadInfoGrid();
            progressInfoStackPanel.Children.Add(downloadInfoGrid);

            // The retry and resume notes start hidden and empty. The handlers set their text and
            // show them, and ClearProgressInfo hides them again.
            _retryInfoText = new TextBlock
            {
                Text = "",
                Foreground = new SolidColorBrush(Color.FromRgb(255, 193, 7)),
                HorizontalAlignment = HorizontalAlignment.Center,
                FontSize = 10,
                FontWeight = FontWeight.Medium,
                IsVisible = false,
                Background = new SolidColorBrush(Color.FromRgb(40, 30, 0)),
                Padding = new Avalonia.Thickness(8, 4)
            };
            progressInfoStackPanel.Children.Add(_retryInfoText);

            _resumeInfoText = new TextBlock
            {
                Text = "",
                Foreground = new SolidColorBrush(Color.FromRgb(76, 175, 80)),
                HorizontalAlignment = HorizontalAlignment.Center,
                FontSize = 10,
                FontWeight = FontWeight.Medium,
                IsVisible = false,
                Background = new SolidColorBrush(Color.FromRgb(0, 30, 10)),
                Padding = new Avalonia.Thickness(8, 4)
            };
            progressInfoStackPanel.Children.Add(_resumeInfoText);

            progressInfoPanel.Child = progressInfoStackPanel;
            return progressInfoPanel;
        }

        /// <summary>
        /// Disposes any earlier watchdog before creating a new one, so the field holds a single
        /// timer. It then reopens the handler gates by marking the operation active and clearing
        /// the cancel and final-message flags and both phase latches.
        /// </summary>
        public void StartOperation()
        {
            try
            {
                lock (_completionLock)
                {
                    if (_completionDetectionTimer != null)
                    {
                        _completionDetectionTimer.Dispose();
                        _completionDetectionTimer = null;
                    }

                    _operationInProgress = true;
                    _operationCancelled = false;
                    _showingFinalMessage = false;
                    _currentPhase = OperationPhase.NotStarted;
                    _downloadPhaseCompleted = false;
                    _extractionPhaseCompleted = false;
                    _lastDownloadProgress = 0;
                    _lastExtractionProgress = 0;
                    _operationStartTime = DateTime.UtcNow;
                    
                    // The first check comes 30 seconds after start, then every 5 seconds. The
                    // async lambda is a fire-and-forget callback, so CheckForStuckCompletion
                    // catches its own exceptions.
                    _completionDetectionTimer = new System.Threading.Timer(
                        async (_) => await CheckForStuckCompletion(),
                        null,
                        TimeSpan.FromSeconds(30),
                        TimeSpan.FromSeconds(5));
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Stops the watchdog and marks the operation inactive, but leaves the phase flags and the
        /// UI as they are. CheckForTotalCompletion, ShowCompletionMessage and the watchdog call it
        /// after their own work.
        /// </summary>
        public void StopOperation()
        {
            try
            {
                lock (_completionLock)
                {
                    if (_completionDetectionTimer != null)
                    {
                        _completionDetectionTimer.Dispose();
                        _completionDetectionTimer = null;
                    }
                    
                    _operationInProgress = false;
                }
            }
            catch (Exception)
            {
            }
        }
        
        public void OnDownloadProgress(DownloadProgressEventArgs e)
        {
            try
            {
                // The work is posted to the UI thread because it touches controls. The gate is
                // checked there as well, so an update that was queued before a cancel, completion
                // or dispose is dropped when it finally runs.
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    bool shouldUpdateUI = false;
                    
                    lock (_completionLock)
                    {
                        shouldUpdateUI = !_disposed && 
                                       !_operationCancelled && 
                                       !_showingFinalMessage && 
                                       _operationInProgress;
                        
                        if (shouldUpdateUI)
                        {
                            _lastDownloadProgress = e.ProgressPercentage;
                            _currentPhase = OperationPhase.Downloading;
                            _lastProgressUpdate = DateTime.UtcNow;
                        }
                    }
                    
                    if (!shouldUpdateUI) return;
                    
                    UpdateProgressBar(e.ProgressPercentage);
                    UpdateStatus($"Downloading game... {e.ProgressPercentage:F1}%", Color.FromRgb(76, 175, 80));
                    
                    // FormattedProgress and FormattedSpeed arrive already formatted in the event
                    // args and go straight into the size and speed cells.
                    _downloadSizeText.Text = e.FormattedProgress;
                    _downloadSpeedText.Text = e.FormattedSpeed;
                    
                    // A zero or negative estimate means no rate is known yet. Under one hour the
                    // hours field is left out, so 0:12:34 shows as 12:34; from one hour on it
                    // counts whole hours, days included, so 25 hours shows as 25:00:00.
                    if (e.EstimatedTimeRemaining > TimeSpan.Zero)
                    {
                        if (e.EstimatedTimeRemaining.TotalHours >= 1)
                        {
                            _downloadTimeText.Text = $"ETA: {(int)e.EstimatedTimeRemaining.TotalHours}:{e.EstimatedTimeRemaining:mm\\:ss}";
                        }
                        else
                        {
                            _downloadTimeText.Text = $"ETA: {e.EstimatedTimeRemaining:mm\\:ss}";
                        }
                    }
                    else
                    {
                        _downloadTimeText.Text = "Calculating...";
                    }
                    
                    // Once shown, the resume and retry notes stay visible for later samples even
                    // if the flags drop. Only an extraction sample, ClearProgressInfo or a reset
                    // hides them.
                    if (e.IsResumed)
                    {
                        _resumeInfoText.Text = $"Resume: {e.ResumeInfo}";
                        _resumeInfoText.IsVisible = true;
                    }
                    
                    // Only attempts after the first are shown: RetryAttempt 1 leaves the note as
                    // it is, while 3 shows "Retry attempt 3".
                    if (e.RetryAttempt > 1)
                    {
                        _retryInfoText.Text = $"Retry attempt {e.RetryAttempt}";
                        _retryInfoText.IsVisible = true;
                    }
                    
                    // Called on every sample, but it writes the label only while the label is
                    // hidden.
                    UpdateConnectionQuality(e.DownloadSpeedBytesPerSecond);
                    
                    // At 99.5% or more the download counts as finished. The flag latches once, but
                    // every sample at or above the threshold rewrites the status, replacing the
                    // percentage text set above. For example, 99.6% ends up showing the
                    // preparing-extraction message.
                    if (e.ProgressPercentage >= 99.5)
                    {
                        lock (_completionLock)
                        {
                            // _operationInProgress is checked again because the lock was released
                            // between the gate and this point, and a cancel may have come in
                            // between.
                            if (!_downloadPhaseCompleted && _operationInProgress)
                            {
                                _downloadPhaseCompleted = true;
                                _currentPhase = OperationPhase.DownloadComplete;
                            }
                        }
                        
                        UpdateStatus("Download complete, preparing extraction...", Color.FromRgb(255, 193, 7));
                    }
                });
            }
            catch (Exception)
            {
            }
        }
        
        public void OnExtractionProgress(ExtractionProgressEventArgs e)
        {
            try
            {
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    bool shouldUpdateUI = false;
                    
                    lock (_completionLock)
                    {
                        shouldUpdateUI = !_disposed && 
                                       !_operationCancelled && 
                                       !_showingFinalMessage && 
                                       _operationInProgress;
                        
                        if (shouldUpdateUI)
                        {
                            _lastExtractionProgress = e.ProgressPercentage;
                            _currentPhase = OperationPhase.Extracting;
                            _lastProgressUpdate = DateTime.UtcNow;
                        }
                    }
                    
                    if (!shouldUpdateUI) return;
                    
                    UpdateProgressBar(e.ProgressPercentage);
                    UpdateStatus($"Installing game... {e.ProgressPercentage:F1}%", Color.FromRgb(76, 175, 80));
                    
                    // During extraction the three download cells are reused, showing the entry
                    // count, the percentage by entries and the percentage by bytes.
                    _downloadSizeText.Text = $"{e.ProcessedEntries}/{e.TotalEntries} files";
                    _downloadSpeedText.Text = $"{e.ProgressPercentage:F1}% complete";
                    
                    // When ByteProgressPercentage is zero or less, the time cell keeps its
                    // previous text, such as the last download ETA.
                    if (e.ByteProgressPercentage > 0)
                    {
                        _downloadTimeText.Text = $"{e.ByteProgressPercentage:F1}% by size";
                    }
                    
                    // All three notes are hidden at the first extraction sample. Because
                    // UpdateConnectionQuality checks IsVisible, a later download sample would
                    // choose a fresh quality label.
                    _retryInfoText.IsVisible = false;
                    _resumeInfoText.IsVisible = false;
                    _connectionQualityText.IsVisible = false;
                    
                    bool extractionComplete = false;
                    
                    // Three tests, tried in order, mark extraction as done: all entries processed
                    // (120 of 120), at least 99.9% with any entry processed (99.9% with 3), or at
                    // least 99.5% with more than 50 entries (99.6% with 51). A total of zero never
                    // passes the first test, so 0 of 0 does not count as done.
                    if (e.ProcessedEntries >= e.TotalEntries && e.ProcessedEntries > 0 && e.TotalEntries > 0) 
                    {
                        extractionComplete = true;
                    }
                    else if (e.ProgressPercentage >= 99.9 && e.ProcessedEntries > 0)
                    {
                        extractionComplete = true;
                    }
                    else if (e.ProgressPercentage >= 99.5 && e.ProcessedEntries > 50)
                    {
                        extractionComplete = true;
                    }
                    
                    if (extractionComplete)
                    {
                        bool shouldCheckCompletion = false;
                        
                        lock (_completionLock)
                        {
                            // The flag latches under the lock, so of several samples above the
                            // threshold only the first one triggers the completion check.
                            if (!_extractionPhaseCompleted && _operationInProgress)
                            {
                                _extractionPhaseCompleted = true;
                                _currentPhase = OperationPhase.ExtractionComplete;
                                shouldCheckCompletion = true;
                            }
                        }
                        
                        if (shouldCheckCompletion)
                        {
                            // Runs on the UI thread. If no download sample ever reached 99.5%, the
                            // download flag is unset and this returns without completing; the
                            // watchdog applies the same two-flag test, so it will not complete
                            // either.
                            CheckForTotalCompletion();
                        }
                    }
                });
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// Makes the final transition once per operation. The two-flag test and the setting of
        /// _showingFinalMessage happen in one locked block, so the extraction handler and the
        /// watchdog cannot both pass it. Afterwards it fills the bar, clears the info cells, raises
        /// CompletionDetected and stops the watchdog. The status text is left as it is, and
        /// UpdateStatus will not change it until a reset.
        /// </summary>
        private void CheckForTotalCompletion()
        {
            try
            {
                lock (_completionLock)
                {
                    if (_downloadPhaseCompleted && _extractionPhaseCompleted && _operationInProgress && !_showingFinalMessage)
                    {
                        _currentPhase = OperationPhase.OperationComplete;
                        _showingFinalMessage = true;
                        _operationInProgress = false;
                    }
                    else
                    {
                        return;
                    }
                }
                
                UpdateProgressBar(100);
                ClearProgressInfo();
                
                // Raised after the lock has been released, so a subscriber can call back into this
                // manager, for example ShowCompletionMessage, while it runs.
                CompletionDetected?.Invoke(this, EventArgs.Empty);
                // When this run came from a watchdog tick, disposing the timer here prevents any
                // further ticks.
                StopOperation();
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// Unlike the progress handlers, it only reads the gate and changes no flags. The note
        /// shows attempt and limit, for example "Retry 2/5 in " followed by the preformatted delay.
        /// </summary>
        public void OnRetryAttempt(RetryAttemptEventArgs e)
        {
            try
            {
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    bool shouldUpdateUI = false;
                    lock (_completionLock)
                    {
                        shouldUpdateUI = !_disposed && !_operationCancelled && !_showingFinalMessage && _operationInProgress;
                    }
                    
                    if (!shouldUpdateUI) return;
                    
                    _retryInfoText.Text = $"Retry {e.AttemptNumber}/{e.MaxAttempts} in {e.FormattedDelay}";
                    _retryInfoText.IsVisible = true;

                    // The resume note appears only when the retry will continue from a positive
                    // byte position.
                    if (e.ResumePosition > 0)
                    {
                        _resumeInfoText.Text = $"Resume: {e.FormattedResumePosition}";
                        _resumeInfoText.IsVisible = true;
                    }

                    UpdateStatus($"Connection issue - retrying in {e.FormattedDelay}...", Color.FromRgb(255, 152, 0));
                });
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// The phase flags reset and the timer stops at once. The UI returns to the ready text
        /// after 1.5 seconds, so the user can still see the last state briefly. The delay runs on
        /// the thread pool, and the reset is marshalled back to the UI thread; it is skipped when
        /// a new operation has started in the meantime.
        /// </summary>
        public void HandleCancellation()
        {
            try
            {
                lock (_completionLock)
                {
                    _operationCancelled = true;
                    _operationInProgress = false;
                    _showingFinalMessage = false;
                    _currentPhase = OperationPhase.NotStarted;
                    _downloadPhaseCompleted = false;
                    _extractionPhaseCompleted = false;
                    
                    if (_completionDetectionTimer != null)
                    {
                        _completionDetectionTimer.Dispose();
                        _completionDetectionTimer = null;
                    }
                }
                
                // The delayed reset is skipped if anything clears _operationCancelled within the
                // 1.5 seconds, including StartOperation, ShowCompletionMessage, either reset
                // method or Dispose.
                Task.Run(async () => {
                    await Task.Delay(1500);
                    await Dispatcher.UIThread.InvokeAsync(() => {
                        try
                        {
                            if (_operationCancelled)
                                ResetToReadyState();
                        }
                        catch (Exception)
                        {
                        }
                    });
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Writes the status text directly rather than through UpdateStatus, because UpdateStatus
        /// refuses new text once _showingFinalMessage has been set above. For the same reason,
        /// StatusUpdateRequested is not raised for this message. A null or empty argument falls
        /// back to the default text.
        /// </summary>
        public void ShowCompletionMessage(string? completionMessage = null)
        {
            try
            {
                lock (_completionLock)
                {
                    _showingFinalMessage = true;
                    // Clearing the cancel flag also stops a pending delayed reset from
                    // HandleCancellation from wiping this message.
                    _operationCancelled = false;
                    _currentPhase = OperationPhase.OperationComplete;
                    _operationInProgress = false;
                }
                
                string message = !string.IsNullOrEmpty(completionMessage) ? 
                    completionMessage : 
                    "🎉 Operation Complete! You can now click PLAY to start BradeTec!";
                
                if (_statusText != null)
                {
                    _statusText.Text = message;
                    _statusText.Foreground = new SolidColorBrush(Color.FromRgb(76, 175, 80));
                }
                
                UpdateProgressBar(100);
                ClearProgressInfo();
                
                StopOperation();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Restores the flags and the UI to their initial look but leaves the watchdog timer alone.
        /// The next tick sees the operation inactive and stops itself through StopOperation. The
        /// status text is set directly, so StatusUpdateRequested is not raised.
        /// </summary>
        public void ResetToReadyState()
        {
            try
            {
                lock (_completionLock)
                {
                    _operationInProgress = false;
                    _showingFinalMessage = false;
                    _operationCancelled = false;
                    _currentPhase = OperationPhase.NotStarted;
                    _downloadPhaseCompleted = false;
                    _extractionPhaseCompleted = false;
                }
                
                if (_progressBar != null)
                {
                    _progressBar.Value = 0;
                    _progressBar.IsIndeterminate = false;
                }
                
                ClearProgressInfo();
                
                if (_statusText != null)
                {
                    _statusText.Text = "Ready to install BradeTec from official server";
                    _statusText.Foreground = new SolidColorBrush(Color.FromRgb(153, 102, 204));
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Does the same reset as ResetToReadyState but without a try/catch, so control exceptions
        /// reach the caller. The flags must be cleared before UpdateStatus is called, because after
        /// a completion it would refuse the ready text; this path does raise StatusUpdateRequested.
        /// </summary>
        public void ResetProgress()
        {
            lock (_completionLock)
            {
                _operationInProgress = false;
                _showingFinalMessage = false;
                _operationCancelled = false;
                _currentPhase = OperationPhase.NotStarted;
                _downloadPhaseCompleted = false;
                _extractionPhaseCompleted = false;
            }
            
            if (_progressBar != null)
            {
                _progressBar.Value = 0;
                _progressBar.IsIndeterminate = false;
            }
            
            ClearProgressInfo();
            UpdateStatus("Ready to install BradeTec from official server", Color.FromRgb(153, 102, 204));
        }

        /// <summary>
        /// Empties the three info cells and hides the three notes. The retry and resume notes keep
        /// their old text, but each is given new text before it is shown again. The null checks let
        /// this run before the panel exists.
        /// </summary>
        public void ClearProgressInfo()
        {
            try
            {
                if (_downloadSizeText != null) _downloadSizeText.Text = "";
                if (_downloadSpeedText != null) _downloadSpeedText.Text = "";
                if (_downloadTimeText != null) _downloadTimeText.Text = "";
                if (_retryInfoText != null) _retryInfoText.IsVisible = false;
                if (_resumeInfoText != null) _resumeInfoText.IsVisible = false;
                if (_connectionQualityText != null) _connectionQualityText.IsVisible = false;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Every status change from the handlers goes through here. The gate drops it once the
        /// final message is showing or the phase is OperationComplete. Otherwise it sets the text
        /// and colour and raises StatusUpdateRequested with the same message, and since it touches
        /// the control directly, callers need to be on the UI thread.
        /// </summary>
        public void UpdateStatus(string message, Color color)
        {
            try
            {
                bool shouldUpdateStatus = false;
                lock (_completionLock)
                {
                    shouldUpdateStatus = !_showingFinalMessage && _currentPhase != OperationPhase.OperationComplete;
                }
                
                if (_statusText != null && shouldUpdateStatus)
                {
                    _statusText.Text = message;
                    _statusText.Foreground = new SolidColorBrush(color);
                    
                    StatusUpdateRequested?.Invoke(this, message);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Two auto-height rows over three equal star columns. Row 0 holds size on the left, speed
        /// in the centre and time on the right; row 1 holds the quality label spanning all three
        /// columns.
        /// </summary>
        private Grid CreateDownloadInfoGrid()
        {
            var grid = new Grid
            {
                Margin = new Avalonia.Thickness(0, 3, 0, 0)
            };

            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            _downloadSizeText = new TextBlock
            {
                Text = "",
                Foreground = new SolidColorBrush(Color.FromRgb(200, 200, 200)),
                HorizontalAlignment = HorizontalAlignment.Left,
                FontSize = 10
            };
            Grid.SetColumn(_downloadSizeText, 0);
            Grid.SetRow(_downloadSizeText, 0);
            grid.Children.Add(_downloadSizeText);

            _downloadSpeedText = new TextBlock
            {
                Text = "",
                Foreground = new SolidColorBrush(Color.FromRgb(200, 200, 200)),
                HorizontalAlignment = HorizontalAlignment.Center,
                FontSize = 10
            };
            Grid.SetColumn(_downloadSpeedText, 1);
            Grid.SetRow(_downloadSpeedText, 0);
            grid.Children.Add(_downloadSpeedText);

            _downloadTimeText = new TextBlock
            {
                Text = "",
                Foreground = new SolidColorBrush(Color.FromRgb(200, 200, 200)),
                HorizontalAlignment = HorizontalAlignment.Right,
                FontSize = 10
            };
            Grid.SetColumn(_downloadTimeText, 2);
            Grid.SetRow(_downloadTimeText, 0);
            grid.Children.Add(_downloadTimeText);

            _connectionQualityText = new TextBlock
            {
                Text = "",
                Foreground = new SolidColorBrush(Color.FromRgb(180, 180, 180)),
                HorizontalAlignment = HorizontalAlignment.Center,
                FontSize = 9,
                FontStyle = FontStyle.Italic,
                IsVisible = false
            };
            Grid.SetColumn(_connectionQualityText, 0);
            Grid.SetRow(_connectionQualityText, 1);
            Grid.SetColumnSpan(_connectionQualityText, 3);
            grid.Children.Add(_connectionQualityText);

            return grid;
        }

        /// <summary>
        /// Clamps the value into 0–100, so 105 shows as 100 and -3 as 0, and leaves the bar in
        /// determinate mode.
        /// </summary>
        private void UpdateProgressBar(double percentage)
        {
            try
            {
                if (_progressBar != null)
                {
                    _progressBar.Value = Math.Min(100, Math.Max(0, percentage));
                    _progressBar.IsIndeterminate = false;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The label is chosen once per visibility: it is written only while hidden, so the first
        /// positive speed sample decides it and later samples leave it alone. Bytes per second
        /// become megabits with a 1024×1024 divisor; for example, 2,000,000 B/s × 8 = 16,000,000 ÷
        /// 1,048,576 ≈ 15.3, which gives "Very good connection quality".
        /// </summary>
        private void UpdateConnectionQuality(double bytesPerSecond)
        {
            try
            {
                bool shouldShowQuality = false;
                lock (_completionLock)
                {
                    shouldShowQuality = !_connectionQualityText.IsVisible && bytesPerSecond > 0 && 
                                      _operationInProgress && !_showingFinalMessage && !_operationCancelled;
                }
                
                if (shouldShowQuality)
                {
                    var mbps = (bytesPerSecond * 8.0) / (1024.0 * 1024.0);
                    
                    // The bands are checked from the top down: 50 and up, 25, 10, 5, 1, and
                    // anything below 1, including fractional rates such as 0.5.
                    if (mbps >= 50)
                    {
                        _connectionQualityText.Text = "Blazing fast connection!";
                        _connectionQualityText.Foreground = new SolidColorBrush(Color.FromRgb(76, 175, 80));
                    }
                    else if (mbps >= 25)
                    {
                        _connectionQualityText.Text = "Excellent connection quality";
                        _connectionQualityText.Foreground = new SolidColorBrush(Color.FromRgb(76, 175, 80));
                    }
                    else if (mbps >= 10)
                    {
                        _connectionQualityText.Text = "Very good connection quality";
                        _connectionQualityText.Foreground = new SolidColorBrush(Color.FromRgb(153, 102, 204));
                    }
                    else if (mbps >= 5)
                    {
                        _connectionQualityText.Text = "Good connection quality";
                        _connectionQualityText.Foreground = new SolidColorBrush(Color.FromRgb(153, 102, 204));
                    }
                    else if (mbps >= 1)
                    {
                        _connectionQualityText.Text = "Moderate connection quality";
                        _connectionQualityText.Foreground = new SolidColorBrush(Color.FromRgb(255, 193, 7));
                    }
                    else
                    {
                        _connectionQualityText.Text = "Slow connection - resume enabled";
                        _connectionQualityText.Foreground = new SolidColorBrush(Color.FromRgb(255, 152, 0));
                    }
                    
                    _connectionQualityText.IsVisible = true;
                }
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// A watchdog tick on a thread-pool thread. Under the lock it picks one outcome: stop after
        /// a cancel or dispose, drop the timer past the time limit, recheck completion while the
        /// operation is live, or stop once it has ended. The recheck moves to the UI thread because
        /// it reads the bar value and may call CheckForTotalCompletion, and it completes only with
        /// the bar at 99 or more and both flags latched.
        /// </summary>
        private async Task CheckForStuckCompletion()
        {
            try
            {
                bool shouldStopMonitoring = false;
                bool shouldCheckCompletion = false;
                
                lock (_completionLock)
                {
                    if (_operationCancelled || _disposed)
                    {
                        shouldStopMonitoring = true;
                    }
                    else if ((DateTime.UtcNow - _operationStartTime).TotalMinutes > MAX_OPERATION_TIMEOUT_MINUTES)
                    {
                        // Only the watchdog stops; the operation goes on and its own events still
                        // show its progress and completion.
                        _completionDetectionTimer?.Dispose();
                        _completionDetectionTimer = null;
                        return;
                    }
                    else if (!_showingFinalMessage && _operationInProgress && !_operationCancelled)
                    {
                        shouldCheckCompletion = true;
                    }
                    else if (!_operationInProgress || _showingFinalMessage || _operationCancelled)
                    {
                        shouldStopMonitoring = true;
                    }
                }
                
                if (shouldStopMonitoring)
                {
                    StopOperation();
                    return;
                }
                
                if (shouldCheckCompletion)
                {
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        bool shouldExecuteCompletion = false;
                        
                        lock (_completionLock)
                        {
                            if (_progressBar != null && 
                                _progressBar.Value >= 99 && 
                                _downloadPhaseCompleted && 
                                _extractionPhaseCompleted && 
                                !_showingFinalMessage)
                            {
                                shouldExecuteCompletion = true;
                            }
                        }
                        
                        if (shouldExecuteCompletion)
                        {
                            CheckForTotalCompletion();
                        }
                    });
                }
            }
            catch (Exception)
            {
                // Any failure during a tick ends monitoring rather than leaving the timer firing.
                StopOperation();
            }
        }

        /// <summary>
        /// The _disposed check makes repeated calls return early. Marking the manager disposed
        /// makes queued handler work and watchdog ticks bail out. It also stops the timer and drops
        /// all event subscribers, so they are no longer called or referenced from this object. The
        /// controls stay wherever the caller placed them.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            
            try
            {
                lock (_completionLock)
                {
                    _disposed = true;
                    _operationInProgress = false;
                    _showingFinalMessage = false;
                    _operationCancelled = false;
                    
                    if (_completionDetectionTimer != null)
                    {
                        _completionDetectionTimer.Dispose();
                        _completionDetectionTimer = null;
                    }
                }
                
                StatusUpdateRequested = null;
                CompletionDetected = null;
            }
            catch (Exception)
            {
            }
            GC.SuppressFinalize(this);
        }
    }
}
