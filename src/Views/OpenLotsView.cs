/*
 * Builds an Avalonia panel that lists open lots from ServerStatusService, with one card per lot
 * showing a thumbnail, the lot name and a player count. CreateContent must run first. It creates
 * the root panel with the header as its first child, adds a placeholder text and starts an
 * unawaited load that later swaps the placeholder for a grid of cards or a message.
 * RefreshFromServer keeps the header, disposes the thumbnails, removes everything after the header
 * and loads again. The _isLoading flag stops loads from overlapping. Each decoded thumbnail goes
 * into a shared list so that refresh and Dispose can release it, and after Dispose the view drops
 * its panel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AlreVik.Desktop.Services;

namespace AlreVik.Desktop.Views
{
    /// <summary>
    /// Owns the controls it builds and the bitmaps decoded for them. Dispose sets _disposed, which
    /// the loaders check before they start and before they touch the UI.
    /// </summary>
    public class OpenLotsView : IDisposable
    {
        /// <summary>
        /// Supplies both the lot list and the per-lot image bytes. When the caller passes none, the
        /// constructor creates its own.
        /// </summary>
        private readonly ServerStatusService _serverStatusService;
        /// <summary>
        /// Index 0 is always the header. Later children are a placeholder, the card container or a
        /// message. The field is null before CreateContent and after Dispose.
        /// </summary>
        private StackPanel? _lotsPanel;
        /// <summary>
        /// True while a load started by CreateContent or RefreshFromServer is running. While it is
        /// set, RefreshFromServer returns at once.
        /// </summary>
        private bool _isLoading = false;
        private bool _disposed = false;
        /// <summary>
        /// Holds the bitmaps that LoadLotImageAsync adds on the UI thread. It is locked because
        /// refresh and Dispose clear it.
        /// </summary>
        private readonly List<Bitmap> _loadedBitmaps = new();

        public OpenLotsView(ServerStatusService? serverStatusService = null)
        {
            _serverStatusService = serverStatusService ?? new ServerStatusService();
        }

        /// <summary>
        /// Returns the border, which wraps a scroll viewer around _lotsPanel. Calling it again
        /// replaces _lotsPanel with a new panel, so later refreshes act only on the newest content.
        /// </summary>
        public Control CreateContent()
        {
            var contentBorder = new Border
            {
                Background = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                    GradientStops = new GradientStops
                    {
                        new GradientStop(Color.FromRgb(55, 55, 55), 0),
                        new GradientStop(Color.FromRgb(50, 50, 50), 0.5),
                        new GradientStop(Color.FromRgb(45, 45, 45), 1)
                    }
                },
                BorderBrush = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                    GradientStops = new GradientStops
                    {
                        new GradientStop(Color.FromRgb(102, 51, 153), 0),   // #663399
                        new GradientStop(Color.FromRgb(80, 80, 80), 1)      // #505050
                    }
                },
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(12),
                Margin = new Thickness(20),
                Padding = new Thickness(30)
            };

            // The header is added here as the first child because refresh removes every child from
            // index 1 onward.
            _lotsPanel = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Vertical,
                Spacing = 10
            };

            // Header
            var headerPanel = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Vertical,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 4)
            };
            headerPanel.Children.Add(new TextBlock
            {
                Text = "OPEN LOTS",
                FontSize = 32,
                FontWeight = FontWeight.Bold,
                Foreground = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
                    GradientStops = new GradientStops
                    {
                        new GradientStop(Color.FromRgb(153, 102, 204), 0),
                        new GradientStop(Color.FromRgb(102, 51, 153), 1)
                    }
                }
            });
            _lotsPanel.Children.Add(headerPanel);

            var loadingText = new TextBlock
            {
                Text = "Loading open lots...",
                FontSize = 16,
                Foreground = new SolidColorBrush(Color.FromRgb(180, 180, 180)),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
            };
            // The same TextBlock instance is handed to LoadLotsAsync, so the loader removes
            // exactly this placeholder and nothing else.
            _lotsPanel.Children.Add(loadingText);

            // The task is not awaited, so the view is returned at once with the loading text and
            // the lots are filled in later on the UI thread. It counts as loading, so a refresh
            // made meanwhile does not add a second list.
            _isLoading = true;
            // ContinueWith runs whether the load completed or faulted, so the flag is cleared in
            // both cases.
            LoadLotsAsync(loadingText).ContinueWith(_ => _isLoading = false);

            var scrollViewer = new ScrollViewer
            {
                Content = _lotsPanel,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
            };

            contentBorder.Child = scrollViewer;

            return contentBorder;
        }

        /// <summary>
        /// Refreshes the open lots list from the server with proper disposal
        /// </summary>
        public async Task RefreshFromServer()
        {
            // A null panel means CreateContent has not been called yet or Dispose has already run.
            if (_isLoading || _lotsPanel == null || _disposed)
                return; // Prevent multiple simultaneous refreshes

            try
            {
                _isLoading = true;

                // Dispose old bitmaps first
                await DisposeOldBitmaps();

                // Update UI
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Remove all children except the header
                    while (_lotsPanel.Children.Count > 1)
                    {
                        // Each removal shifts the next child down to index 1. For example, header,
                        // grid becomes just the header after a single pass.
                        _lotsPanel.Children.RemoveAt(1);
                    }

                    var loadingText = new TextBlock
                    {
                        Text = "Refreshing open lots...",
                        FontSize = 16,
                        Foreground = new SolidColorBrush(Color.FromRgb(180, 180, 180)),
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
                    };
                    _lotsPanel.Children.Add(loadingText);
                });

                // Wait a bit to ensure UI is updated
                await Task.Delay(100);

                // After the dispatch above, index 1 holds the refresh placeholder that was just
                // added, so the loader can find and remove it.
                var lastText = _lotsPanel.Children[1] as TextBlock;
                await LoadLotsAsync(lastText);
            }
            catch (Exception)
            {
                // Silent error handling
            }
            finally
            {
                // Runs after both success and failure, so a failed refresh does not block later
                // ones.
                _isLoading = false;
            }
        }

        /// <summary>
        /// Runs on the UI thread. It first detaches every Image source so no control keeps showing
        /// a bitmap that is about to be disposed, then disposes the tracked bitmaps and empties the
        /// list. Any error is swallowed so the refresh can go on.
        /// </summary>
        private async Task DisposeOldBitmaps()
        {
            try
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (_lotsPanel != null)
                    {
                        // Clearing sources comes before disposal for the reason given above.
                        ClearImageSources(_lotsPanel);
                    }

                    lock (_loadedBitmaps)
                    {
                        foreach (var bitmap in _loadedBitmaps)
                        {
                            try
                            {
                                bitmap?.Dispose();
                            }
                            catch (Exception)
                            {
                                // Ignore disposal errors
                            }
                        }
                        _loadedBitmaps.Clear();
                    }
                });
            }
            catch (Exception)
            {
                // Ignore errors, just try to continue
            }
        }

        /// <summary>
        /// Walks the control tree depth first. An Image has its Source cleared; a Panel, a
        /// ContentControl with control content, or a Border with a child is descended into;
        /// anything else ends the branch. For a card the path is WrapPanel, card StackPanel,
        /// Border, Image.
        /// </summary>
        private void ClearImageSources(Control control)
        {
            try
            {
                if (control is Image image)
                {
                    image.Source = null;
                }
                else if (control is Panel panel)
                {
                    foreach (var child in panel.Children)
                    {
                        ClearImageSources(child);
                    }
                }
                else if (control is ContentControl contentControl && 
                         contentControl.Content is Control childControl)
                {
                    ClearImageSources(childControl);
                }
                else if (control is Border border && border.Child != null)
                {
                    ClearImageSources(border.Child);
                }
            }
            catch (Exception)
            {
                // Ignore clearing errors
            }
        }

        /// <summary>
        /// Fetches the list off the UI thread, then on the UI thread removes the placeholder and
        /// adds either a no-lots message or the card container. Any failure replaces the
        /// placeholder with red error text instead. A null loadingText means no placeholder is
        /// removed.
        /// </summary>
        private async Task LoadLotsAsync(TextBlock? loadingText)
        {
            if (_disposed) return;

            try
            {
                var lots = await _serverStatusService.GetOpenLotsAsync();

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // The Contains check skips removal when the placeholder is no longer in the
                    // panel.
                    if (loadingText != null && _lotsPanel.Children.Contains(loadingText))
                        _lotsPanel.Children.Remove(loadingText);

                    // An empty list gets a message instead of an empty grid.
                    if (lots.Count == 0)
                    {
                        var noLotsText = new TextBlock
                        {
                            Text = "No active lots at the moment.",
                            FontSize = 16,
                            Foreground = new SolidColorBrush(Color.FromRgb(180, 180, 180)),
                            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
                        };
                        _lotsPanel.Children.Add(noLotsText);
                        return;
                    }

                    var lotGrid = CreateLotGrid(lots);

                    // At a width of 700, two cards fit per row. Each card takes 260 plus 10 margin
                    // on each side, which is 280. Two cards plus the 20 item spacing come to 580,
                    // while three would need 880.
                    var lotsContainer = new StackPanel
                    {
                        Orientation = Avalonia.Layout.Orientation.Vertical,
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                        Margin = new Thickness(0, 20, 0, 0),
                        Width = 700,

                    };

                    lotsContainer.Children.Add(lotGrid);
                    
                    _lotsPanel.Children.Add(lotsContainer);

                });
            }
            catch (Exception ex)
            {
                // Silent error handling
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // After Dispose there is no panel to show the error in.
                    if (_disposed) return;

                    // Same placeholder removal as on success, so the error text takes its place.
                    if (loadingText != null && _lotsPanel.Children.Contains(loadingText))
                        _lotsPanel.Children.Remove(loadingText);

                    var errorText = new TextBlock
                    {
                        Text = "Failed to load lots. Please try again.",
                        FontSize = 16,
                        Foreground = new SolidColorBrush(Color.FromRgb(244, 67, 54)),
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
                    };
                    _lotsPanel.Children.Add(errorText);
                });
            }
        }

        /// <summary>
        /// Cards are added in the order the service returns the lots.
        /// </summary>
        private WrapPanel CreateLotGrid(List<Models.LotData> lots)
        {
            var wrapPanel = new WrapPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                ItemSpacing = 20,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
            };

            foreach (var lot in lots)
            {
                var lotCard = CreateLotCard(lot);
                wrapPanel.Children.Add(lotCard);
            }

            return wrapPanel;
        }

        /// <summary>
        /// The card is built at once with an empty image, so it appears before its thumbnail
        /// arrives.
        /// </summary>
        private StackPanel CreateLotCard(Models.LotData lot)
        {
            var card = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Vertical,
                Margin = new Thickness(10),
                Spacing = 6,
                Width = 260
            };

            // Lot image
            var imageBorder = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(240, 240, 240)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(153, 102, 204)),
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(10),
                Width = 260,
                Height = 156
            };

            // UniformToFill scales the picture to cover the full 260 by 156 area and crops any
            // overflow.
            var image = new Image
            {
                Width = 260,
                Height = 156,
                Stretch = Avalonia.Media.Stretch.UniformToFill
            };
            imageBorder.Child = image;

            card.Children.Add(imageBorder);

            // Load image asynchronously
            LoadLotImageAsync(image, lot.Id);

            // Lot name
            var nameText = new TextBlock
            {
                Text = lot.Name,
                FontSize = 18,
                FontWeight = FontWeight.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(240, 240, 240)),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
            };
            card.Children.Add(nameText);

            // Player count
            var playerCountText = new TextBlock
            {
                Text = $"Sims inside: {lot.PlayerCount}",
                FontSize = 14,
                Foreground = new SolidColorBrush(Color.FromRgb(200, 200, 200)),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
            };
            card.Children.Add(playerCountText);

            return card;
        }


        /// <summary>
        /// Called without await from CreateLotCard, so each thumbnail loads on its own. Null data
        /// or any error leaves the image empty, and the light border background shows through.
        /// </summary>
        private async Task LoadLotImageAsync(Image imageControl, string lotId)
        {
            if (_disposed) return;

            try
            {
                var imageData = await _serverStatusService.GetLotImageDataAsync(lotId);
                // _disposed is checked both here and inside the dispatch, because Dispose may run
                // between the download finishing and the UI callback.
                if (imageData != null && !_disposed)
                {
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        if (_disposed) return;

                        using (var stream = new MemoryStream(imageData))
                        {
                            // The bitmap is decoded from the downloaded bytes and recorded so that
                            // the next refresh or Dispose releases it.
                            var bitmap = new Bitmap(stream);
                            
                            // Track the bitmap for disposal
                            lock (_loadedBitmaps)
                            {
                                _loadedBitmaps.Add(bitmap);
                            }
                            
                            imageControl.Source = bitmap;
                        }
                    });
                }
            }
            catch (Exception)
            {
                // Silent error handling - image loading is not critical
            }
        }

        /// <summary>
        /// Can be called more than once; every call after the first returns at once. The flag is
        /// set first so that loads still waiting on the network stop. Image sources are cleared
        /// before the bitmaps are disposed, as in DisposeOldBitmaps, but this runs directly on the
        /// calling thread.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;

            try
            {
                _disposed = true;

                if (_lotsPanel != null)
                {
                    ClearImageSources(_lotsPanel);
                }

                lock (_loadedBitmaps)
                {
                    foreach (var bitmap in _loadedBitmaps)
                    {
                        try
                        {
                            bitmap?.Dispose();
                        }
                        catch (Exception)
                        {
                            // Ignore disposal errors
                        }
                    }
                    _loadedBitmaps.Clear();
                }

                // With the panel gone, RefreshFromServer returns early from then on.
                _lotsPanel = null;
            }
            catch (Exception)
            {
                // Ignore errors during disposal
            }
        }
    }
}
