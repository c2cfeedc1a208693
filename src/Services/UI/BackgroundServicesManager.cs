/*
 * Runs the launcher's periodic UI work: an in-game clock, a server status and player count check
 * at start, random twinkling of star ellipses, and a conditional garbage collection. Call
 * InitializeUIReferences before StartAllServices, because each handler skips its work when its
 * control is null. The clock and starfield use System.Timers.Timer, whose Elapsed events arrive on
 * thread-pool threads, so control updates are posted to Dispatcher.UIThread at Background
 * priority. The memory timer is a DispatcherTimer and ticks on the UI thread. _servicesRunning and
 * _disposed make repeated start and stop calls harmless, and a disposed instance never starts
 * again.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Threading;
using System.Timers;
using AlreVik.Desktop.Services.UI;
using AlreVik.Desktop.Services;

namespace AlreVik.Desktop.Services.UI
{
    /// <summary>
    /// Handles background services (clock, status updates, animations)
    /// </summary>
    public sealed class BackgroundServicesManager : IDisposable
    {
        /// <summary>
        /// Provides both the status and the player count; the constructor rejects null.
        /// </summary>
        private readonly ServerStatusService _serverStatusService;
        private System.Timers.Timer _clockTimer;
        private System.Timers.Timer _starfieldTimer;
        private DispatcherTimer _memoryCleanupTimer;
        
        // UI element references
        private TextBlock _serverStatusText;
        private TextBlock _simsOnlineText;
        private TextBlock _xenoviaTimeText;
        private Ellipse _statusDot;
        /// <summary>
        /// Optional; when it is null at start, no starfield timer is created.
        /// </summary>
        private Canvas _starfieldCanvas;
        
        /// <summary>
        /// Set only after every start step succeeds; StopAllServices checks it before doing
        /// anything.
        /// </summary>
        private bool _servicesRunning = false;
        private bool _disposed = false;

        public BackgroundServicesManager(ServerStatusService serverStatusService)
        {
            _serverStatusService = serverStatusService ?? throw new ArgumentNullException(nameof(serverStatusService));
        }

        /// <summary>
        /// Initialize UI element references
        /// </summary>
        public void InitializeUIReferences(
            TextBlock serverStatusText,
            TextBlock simsOnlineText,
            TextBlock xenoviaTimeText,
            Ellipse statusDot,
            Canvas starfieldCanvas = null)
        {
            // Stored as given. Any control may be null, and the handler that needs it then does
            // nothing.
            _serverStatusText = serverStatusText;
            _simsOnlineText = simsOnlineText;
            _xenoviaTimeText = xenoviaTimeText;
            _statusDot = statusDot;
            _starfieldCanvas = starfieldCanvas;
        }

        /// <summary>
        /// Start all background services
        /// </summary>
        public void StartAllServices()
        {
            // A second call while running, or any call after Dispose, does nothing.
            if (_servicesRunning || _disposed) return;
            
            try
            {
                // Start memory cleanup timer first
                StartMemoryCleanupTimer();
                
                // Start Xenovia clock
                StartXenoviaClock();
                
                // Start server status updates
                StartServerStatusUpdates();
                
                // Start starfield animation if canvas is available
                if (_starfieldCanvas != null)
                {
                    // Only this call starts the starfield timer, so a canvas supplied later
                    // through UpdateStarfieldCanvas is animated only after a stop and a fresh
                    // start.
                    StartStarfieldAnimation();
                }
                
                _servicesRunning = true;
            }
            catch (Exception ex)
            {
                StopAllServices();
                throw;
            }
        }

        /// <summary>
        /// Stops the three timers. The status checks are one-shot tasks and are not cancelled here.
        /// </summary>
        public void StopAllServices()
        {
            if (!_servicesRunning) return;
            
            try
            {
                // Stop memory cleanup timer first
                StopMemoryCleanupTimer();
                
                // Stop Xenovia clock
                StopXenoviaClock();
                
                // Stop starfield animation
                StopStarfieldAnimation();
                
                // Cleared only when every stop call returns; an exception is swallowed below and
                // leaves the manager marked as running.
                _servicesRunning = false;
            }
            catch (Exception ex)
            {
            }
        }

        private void StartMemoryCleanupTimer()
        {
            // A restart replaces any existing timer instead of attaching a second handler.
            if (_memoryCleanupTimer != null)
            {
                StopMemoryCleanupTimer();
            }
            
            _memoryCleanupTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(30) // Cleanup every 30 seconds
            };
            _memoryCleanupTimer.Tick += OnMemoryCleanupTimer;
            _memoryCleanupTimer.Start();
            
        }

        private void StopMemoryCleanupTimer()
        {
            if (_memoryCleanupTimer != null)
            {
                _memoryCleanupTimer.Stop();
                _memoryCleanupTimer.Tick -= OnMemoryCleanupTimer;
                _memoryCleanupTimer = null;
            }
        }

        private void OnMemoryCleanupTimer(object sender, EventArgs e)
        {
            try
            {
                // Only perform cleanup if memory usage is high (>100MB)
                var memory = GC.GetTotalMemory(false);
                // 100 * 1024 * 1024 = 104,857,600 bytes of managed heap for the whole process,
                // read without forcing a collection.
                if (memory > 100 * 1024 * 1024) // 100MB threshold
                {
                    // Optimized mode lets the runtime skip the collection if it judges it
                    // unproductive, so this is a request, not a guarantee.
                    GC.Collect(0, GCCollectionMode.Optimized); // Gen 0 only
                }
            }
            catch
            {
                // Ignore cleanup errors
            }
        }

        #region Xenovia Clock

        private void StartXenoviaClock()
        {
            if (_clockTimer != null)
            {
                StopXenoviaClock();
            }
            
            // One real second moves the display forward by a fifth of an in-game minute, so the
            // text changes on every fifth tick.
            _clockTimer = new System.Timers.Timer(1000);
            _clockTimer.Elapsed += OnClockTimer;
            _clockTimer.Start();
            
        }

        private void StopXenoviaClock()
        {
            if (_clockTimer != null)
            {
                _clockTimer.Stop();
                _clockTimer.Elapsed -= OnClockTimer;
                _clockTimer.Dispose();
                _clockTimer = null;
            }
        }

        /// <summary>
        /// The update is posted, not awaited, so the timer thread never waits for the UI.
        /// </summary>
        private void OnClockTimer(object sender, ElapsedEventArgs e)
        {
            // Checked on the pool thread before posting. The lambda reads the field again on the
            // UI thread, and a null set there by Dispose lands in its catch.
            if (_xenoviaTimeText == null) return;
            
            // Update on UI thread
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                try
                {
                    // UTC makes every machine show the same in-game time, whatever its time zone.
                    var realTime = DateTime.UtcNow; // Use UTC time

                    int hour = realTime.Hour;
                    int minute = realTime.Minute;
                    int second = realTime.Second;

                    var amPm = "AM";

                    var seconds = 0;

                    // Two real hours make one in-game day. An even UTC hour is the AM half (0-3599
                    // s), an odd hour the PM half (3600-7199 s).
                    if (hour % 2 == 1)
                    {
                        seconds = 3600;
                        amPm = "PM";
                    }

                    seconds = seconds + (minute * 60) + second;

                    // One in-game hour is 300 real seconds. For 14:37:20 UTC: 37*60+20 = 2240 s,
                    // 2240/300 = 7 and (2240%300)/5 = 28, giving 7:28 AM. For 15:10:00: 3600+600 =
                    // 4200 s and 4200/300 = 14, shown as 2:00 PM.
                    var xenoHours = seconds / 300;

                    // Only PM values go above 12, so 13-23 become 1-11. A value of 12, from
                    // 3600-3899 s, stays as 12 PM.
                    if (xenoHours > 12)
                        xenoHours = xenoHours - 12;

                    // Only the AM half reaches 0 (0-299 s), which is shown as 12 AM.
                    if (xenoHours == 0)
                        xenoHours = 12;

                    // Each in-game minute is 5 real seconds, so 0-299 leftover seconds map to
                    // 0-59, padded to two digits below.
                    var xenoMinutes = (seconds % 300) / 5;

                    _xenoviaTimeText.Text = $"Time in Xenovia: {xenoHours}:{xenoMinutes:00} {amPm}";
                }
                catch
                {
                    // Ignore update errors silently
                }
            }, DispatcherPriority.Background);
        }

        #endregion

        #region Server Status Updates

        /// <summary>
        /// Both checks start without being awaited. Each catches its own errors and shows an error
        /// text, and they run once rather than on a timer.
        /// </summary>
        private void StartServerStatusUpdates()
        {
            _ = UpdateServerStatus();
            _ = UpdateSimsOnlineCount();
        }

        public async Task UpdateServerStatus()
        {
            // Does nothing until both controls are set.
            if (_serverStatusText == null || _statusDot == null) return;

            try
            {
                var status = await _serverStatusService.CheckServerStatusAsync();

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Text and dot get the same colour for each state. A status outside these
                    // three cases leaves both unchanged.
                    switch (status)
                    {
                        case ServerStatus.Online:
                            _serverStatusText.Text = "Online";
                            _serverStatusText.Foreground = new SolidColorBrush(Color.FromRgb(76, 175, 80));
                            _statusDot.Fill = new SolidColorBrush(Color.FromRgb(76, 175, 80));
                            break;
                        case ServerStatus.Issues:
                            _serverStatusText.Text = "Issues";
                            _serverStatusText.Foreground = new SolidColorBrush(Color.FromRgb(255, 152, 0));
                            _statusDot.Fill = new SolidColorBrush(Color.FromRgb(255, 152, 0));
                            break;
                        case ServerStatus.Offline:
                            _serverStatusText.Text = "Offline";
                            _serverStatusText.Foreground = new SolidColorBrush(Color.FromRgb(244, 67, 54));
                            _statusDot.Fill = new SolidColorBrush(Color.FromRgb(244, 67, 54));
                            break;
                    }
                }, DispatcherPriority.Background);
            }
            catch
            {
                // A failure from the service or from the first dispatch shows Error in the Offline
                // colour.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    _serverStatusText.Text = "Error";
                    _serverStatusText.Foreground = new SolidColorBrush(Color.FromRgb(244, 67, 54));
                    _statusDot.Fill = new SolidColorBrush(Color.FromRgb(244, 67, 54));
                }, DispatcherPriority.Background);
            }
        }

        public async Task UpdateSimsOnlineCount()
        {
            if (_simsOnlineText == null) return;

            try
            {
                var count = await _serverStatusService.GetOnlinePlayerCountAsync();
                
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Any negative count shows the error text, e.g. -1 gives Sims Online: Error; 0
                    // is shown as a normal count.
                    _simsOnlineText.Text = count >= 0 ? $"Sims Online: {count}" : "Sims Online: Error";
                }, DispatcherPriority.Background);
            }
            catch
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    _simsOnlineText.Text = "Sims Online: Error";
                }, DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Manually refresh server status (for UI refresh buttons if any)
        /// </summary>
        public async Task RefreshServerStatusAsync()
        {
            // Runs the two checks in sequence, status first, while the start path runs them
            // concurrently.
            await UpdateServerStatus();
            await UpdateSimsOnlineCount();
        }

        #endregion

        #region Starfield Animation

        private void StartStarfieldAnimation()
        {
            if (_starfieldCanvas == null) return;
            
            if (_starfieldTimer != null)
            {
                StopStarfieldAnimation();
            }
            
            // Use a timer for random star twinkling (runs less frequently for better performance)
            _starfieldTimer = new System.Timers.Timer(500); // 500ms = 2 times per second
            _starfieldTimer.Elapsed += OnStarfieldTimer;
            _starfieldTimer.Start();
        }

        private void StopStarfieldAnimation()
        {
            if (_starfieldTimer != null)
            {
                _starfieldTimer.Stop();
                _starfieldTimer.Elapsed -= OnStarfieldTimer;
                _starfieldTimer.Dispose();
                _starfieldTimer = null;
            }
        }

        /// <summary>
        /// Update starfield animation interval based on UI scaling
        /// </summary>
        public void UpdateStarfieldAnimationInterval(UIScaling scaling)
        {
            // Changes only the running timer. A restart creates a new timer at 500 ms, so this
            // must be called again after each start.
            if (_starfieldTimer != null)
            {
                // Adjust update frequency based on screen size (larger screens can handle more frequent updates)
                _starfieldTimer.Interval = scaling.IsLargeScreen ? 400 : 500;
            }
        }

        /// <summary>
        /// Update starfield canvas reference (useful when starfield is recreated)
        /// </summary>
        public void UpdateStarfieldCanvas(Canvas newStarfieldCanvas)
        {
            // The running timer reads this field on every tick, so the next tick uses the new
            // canvas; null pauses the twinkling without stopping the timer.
            _starfieldCanvas = newStarfieldCanvas;
        }

        private void OnStarfieldTimer(object sender, ElapsedEventArgs e)
        {
            if (_starfieldCanvas == null) return;
            
            var random = new Random();
            
            // Update on UI thread
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                try
                {
                    // Update a random number of stars each tick, at most 5% of them
                    var maxStarsToUpdate = Math.Max(1, _starfieldCanvas.Children.Count / 20);
                    var starsToUpdate = random.Next(1, maxStarsToUpdate + 1);
                    
                    // The count check ends the loop at once for an empty canvas, where indexing a
                    // child would fail.
                    for (int i = 0; i < starsToUpdate && i < _starfieldCanvas.Children.Count; i++)
                    {
                        // Indexes are drawn with replacement, so one star can change twice in a
                        // tick, and non-ellipse children use up iterations without changing.
                        var randomIndex = random.Next(_starfieldCanvas.Children.Count);
                        if (_starfieldCanvas.Children[randomIndex] is Ellipse star)
                        {
                            // Randomly adjust opacity for twinkling effect
                            var newOpacity = random.NextDouble() * 0.6 + 0.2;
                            // Opacity falls in [0.2, 0.8), so a star never fully vanishes or
                            // reaches full brightness.
                            star.Opacity = newOpacity;
                        }
                    }
                }
                catch
                {
                    // Ignore animation errors silently
                }
            }, DispatcherPriority.Background);
        }

        #endregion

        /// <summary>
        /// Check if services are running
        /// </summary>
        public bool AreServicesRunning => _servicesRunning;

        /// <summary>
        /// Get current memory usage of background services
        /// </summary>
        public long CurrentMemoryUsageMB => GC.GetTotalMemory(false) / 1024 / 1024;

        public void Dispose()
        {
            // Calls after the first do nothing.
            if (_disposed) return;
            
            try
            {

                // Stop all services
                StopAllServices();

                // Clear UI references
                _serverStatusText = null;
                // Clock and starfield callbacks already posted read these fields on the UI thread;
                // once the fields are null, those callbacks fall into their catch blocks.
                _simsOnlineText = null;
                _xenoviaTimeText = null;
                _statusDot = null;
                _starfieldCanvas = null;


            }
            catch (Exception ex)
            {
            }
            finally
            {
                // Set in finally, so even a failed stop marks the instance disposed and blocks any
                // later StartAllServices.
                _disposed = true;
            }
        }
    }
}
