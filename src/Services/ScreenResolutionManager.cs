using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Threading;
using System;
using System.Linq;

namespace AlreVik.Desktop.Services;

/// <summary>
/// Adjusts window size based on the current screen resolution
/// Provides scaling and positioning helpers for the launcher window
/// </summary>
public static class ScreenResolutionManager
{
    /// <summary>
    /// Gets the default window size used when no screen information is available
    /// </summary>
    /// <returns>The optimal window size</returns>
    public static Size GetOptimalWindowSize()
    {
        // Fallback size, also used when no screen can be found; it lies within the minimum and
        // maximum sizes.
        return new Size(1200, 800);
    }
    
    /// <summary>
    /// Gets the optimal window size based on the specific window's current screen
    /// </summary>
    /// <param name="window">The window to get screen information for</param>
    /// <returns>The optimal window size for the window's current screen</returns>
    public static Size GetOptimalWindowSize(Window window)
    {
        // A null window or an undetectable screen yields the 1200x800 default.
        if (window == null)
            return GetOptimalWindowSize();
            
        try
        {
            var currentScreen = window.Screens.ScreenFromWindow(window);
            if (currentScreen != null)
            {
                // Working area excludes the taskbar, so the 75% margin is measured against usable
                // space. It is in physical pixels, so it is divided by the scaling to give the
                // device-independent units of the window's size.
                var workingArea = currentScreen.WorkingArea;
                
                // Calculate optimal size with margin (75% of screen working area)
                var maxWidth = workingArea.Width / currentScreen.Scaling * 0.75;
                var maxHeight = workingArea.Height / currentScreen.Scaling * 0.75;
                
                // Ensure we don't exceed reasonable limits
                var optimalWidth = Math.Max(1000, Math.Min(1600, maxWidth));
                // Floor beats ceiling: on a 1280x720 working area, 75% gives 960x540, raised to
                // 1000x700, larger than 75% of the area. A 2560x1440 area gives 1920x1080, capped
                // to 1600x1080.
                var optimalHeight = Math.Max(700, Math.Min(1200, maxHeight));
                
                return new Size(optimalWidth, optimalHeight);
            }
        }
        catch
        {
            // Fallback if screen detection fails
        }
        
        return GetOptimalWindowSize();
    }
    
    /// <summary>
    /// Gets the optimal sidebar width based on window size
    /// </summary>
    /// <param name="windowSize">The window size</param>
    /// <returns>The optimal sidebar width</returns>
    public static double GetOptimalSidebarWidth(Size windowSize)
    {
        // Default sidebar width
        double baseWidth = 200;
        
        // Larger screens can accommodate wider sidebar
        double maxWidth = 280;
        // The minimum equals the base width, so the interpolation starts exactly at 200.
        double minWidth = 200;
        
        // Calculate based on window width
        // Larger windows get wider sidebars
        if (windowSize.Width <= 800)
            return baseWidth;
        
        // At 1600 and above the width is fixed at 280, matching the maximum window width.
        if (windowSize.Width >= 1600)
            return maxWidth;
            
        // Linear interpolation between min and max
        double widthRange = windowSize.Width - 800;
        double sidebarRange = maxWidth - minWidth;
        // Example: width 1200 gives ratio 400/800 = 0.5, so 200 + 80 * 0.5 = 240.
        double ratio = widthRange / (1600 - 800);
        
        return baseWidth + (sidebarRange * ratio);
    }
    
    /// <summary>
    /// Gets the UI scaling factor based on window size
    /// </summary>
    /// <param name="windowSize">The window size</param>
    /// <returns>The UI scaling factor</returns>
    public static UIScaling GetUIScaling(Size windowSize)
    {
        // Base dimensions for scaling calculation
        const double baseWidth = 1000;
        // Factors are relative to 1000x700, the floor used by GetOptimalWindowSize, so the default
        // layout there scales to 1.0.
        const double baseHeight = 700;
        
        // A zero window size gives scale 0, which the clamp lifts to 0.8.
        double widthScale = windowSize.Width / baseWidth;
        // Example: 1200x800 gives 1.2 and about 1.14; the smaller, 1.14, is used.
        double heightScale = windowSize.Height / baseHeight;
        
        // Use the smaller scale to ensure everything fits
        double scale = Math.Min(widthScale, heightScale);
        
        // Clamp to reasonable bounds
        scale = Math.Max(0.8, Math.Min(1.5, scale));
        
        // Font scale is clamped more tightly, between 0.9 and 1.3, than the overall scale, between
        // 0.8 and 1.5. Large and small thresholds overlap, so for example 1500x700 is both large
        // and small.
        return new UIScaling
        {
            Scale = scale,
            FontScale = Math.Max(0.9, Math.Min(1.3, scale)),
            ButtonScale = scale,
            SpacingScale = scale,
            IsLargeScreen = windowSize.Width > 1400 || windowSize.Height > 900,
            IsSmallScreen = windowSize.Width < 1200 || windowSize.Height < 800
        };
    }
    
    /// <summary>
    /// Gets the default window position used when no screen information is available
    /// </summary>
    /// <param name="windowSize">The window size</param>
    /// <returns>The optimal window position</returns>
    public static PixelPoint GetOptimalWindowPosition(Size windowSize)
    {
        // Fixed fallback; it ignores windowSize and the screen's position.
        return new PixelPoint(100, 100);
    }
    
    /// <summary>
    /// Gets the optimal window position for a specific window (center of window's current screen)
    /// </summary>
    /// <param name="window">The window</param>
    /// <param name="windowSize">The window size</param>
    /// <returns>The optimal window position</returns>
    public static PixelPoint GetOptimalWindowPosition(Window window, Size windowSize)
    {
        // A null window or an undetectable screen gives the fixed 100,100 point.
        if (window == null)
            return GetOptimalWindowPosition(windowSize);
            
        try
        {
            var currentScreen = window.Screens.ScreenFromWindow(window);
            if (currentScreen != null)
            {
                // Working area values are in physical pixels while windowSize is in
                // device-independent units, so the size is multiplied by the screen's scaling.
                var workingArea = currentScreen.WorkingArea;
                
                // Center on the window's current screen's working area (excluding taskbar)
                var centerX = (int)(workingArea.X + (workingArea.Width - windowSize.Width * currentScreen.Scaling) / 2);
                // Example: area 0,0,1920x1040, scaling 1.0 and size 1200x800 gives 360,120.
                var centerY = (int)(workingArea.Y + (workingArea.Height - windowSize.Height * currentScreen.Scaling) / 2);
                
                // Ensure the window doesn't go off screen
                centerX = Math.Max(workingArea.X, centerX);
                // Only the top-left edge is clamped to the working area's corner, which may be
                // negative on a screen left of or above the primary; a window larger than the area
                // can still extend past the right or bottom edge.
                centerY = Math.Max(workingArea.Y, centerY);
                
                return new PixelPoint(centerX, centerY);
            }
        }
        catch
        {
            // Fallback if screen detection fails
        }
        
        return GetOptimalWindowPosition(windowSize);
    }
    
    /// <summary>
    /// Default high-DPI result when no window is available
    /// </summary>
    /// <returns>True if high-DPI screen</returns>
    public static bool IsHighDPI()
    {
        // Fallback when no screen is available: assume standard DPI.
        return false;
    }
    
    /// <summary>
    /// Determines if the specified window's current screen is high-DPI
    /// </summary>
    /// <param name="window">The window to check</param>
    /// <returns>True if high-DPI screen</returns>
    public static bool IsHighDPI(Window window)
    {
        if (window == null)
            return IsHighDPI();
            
        try
        {
            var currentScreen = window.Screens.ScreenFromWindow(window);
            // Any scaling above 1.0, for example 1.25, counts as high-DPI.
            if (currentScreen != null)
            {
                // Consider screens with scaling > 1.0 as high-DPI
                return currentScreen.Scaling > 1.0;
            }
        }
        catch
        {
            // Fallback if screen detection fails
        }
        
        return IsHighDPI();
    }
    
    /// <summary>
    /// Gets the minimum window size for usability
    /// </summary>
    /// <returns>The minimum window size</returns>
    public static Size GetMinimumWindowSize()
    {
        // The minimum allows sizes below the 1000x700 floor of GetOptimalWindowSize, so the player
        // can shrink the window further.
        return new Size(800, 600);
    }
    
    /// <summary>
    /// Gets the maximum window size for optimal display
    /// </summary>
    /// <returns>The maximum window size</returns>
    public static Size GetMaximumWindowSize()
    {
        // Matches the 1600x1200 ceiling of GetOptimalWindowSize.
        return new Size(1600, 1200);
    }
    
    /// <summary>
    /// Sets the window's minimum and maximum size constraints
    /// </summary>
    /// <param name="window">The window to configure</param>
    public static void SetWindowConstraints(Window window)
    {
        // Constraints are only applied when this is called; they do not depend on the screen.
        try
        {
            var minSize = GetMinimumWindowSize();
            var maxSize = GetMaximumWindowSize();
            
            window.MinWidth = minSize.Width;
            window.MinHeight = minSize.Height;
            window.MaxWidth = maxSize.Width;
            window.MaxHeight = maxSize.Height;
        }
        catch
        {
            // Leave constraints unchanged on failure
        }
    }
    
    /// <summary>
    /// Gets default screen information
    /// </summary>
    /// <returns>Screen information tuple</returns>
    public static (double width, double height, double scaling) GetPrimaryScreenInfo()
    {
        // Fixed fallback values, not read from any display.
        return (1920, 1080, 1.0);
    }
    
    /// <summary>
    /// Gets screen information for a specific window
    /// </summary>
    /// <param name="window">The window to get screen information for</param>
    /// <returns>Screen information tuple</returns>
    public static (double width, double height, double scaling) GetScreenInfo(Window window)
    {
        if (window == null)
            return GetPrimaryScreenInfo();
            
        try
        {
            // Get the screen that the window is currently on using Avalonia's built-in screen detection
            var currentScreen = window.Screens.ScreenFromWindow(window);
            
            if (currentScreen != null)
            {
                // Uses full bounds, including the taskbar, unlike the working area used for sizing
                // and positioning.
                var bounds = currentScreen.Bounds;
                
                return (bounds.Width, bounds.Height, currentScreen.Scaling);
            }
                
        }
        catch
        {
            // If Avalonia's screen detection fails, fall back to default info
        }
        
        // Fallback to default screen info
        return GetPrimaryScreenInfo();
    }
}

/// <summary>
/// UI scaling information based on window size
/// </summary>
public class UIScaling
{
    /// <summary>
    /// Overall scaling factor
    /// </summary>
    public double Scale { get; set; } = 1.0;
    
    /// <summary>
    /// Font scaling factor
    /// </summary>
    public double FontScale { get; set; } = 1.0;
    
    /// <summary>
    /// Button scaling factor
    /// </summary>
    public double ButtonScale { get; set; } = 1.0;
    
    /// <summary>
    /// Spacing scaling factor
    /// </summary>
    public double SpacingScale { get; set; } = 1.0;
    
    /// <summary>
    /// Whether the screen is considered large
    /// </summary>
    public bool IsLargeScreen { get; set; }
    
    /// <summary>
    /// Whether the screen is considered small
    /// </summary>
    public bool IsSmallScreen { get; set; }
    
    /// <summary>
    /// Scales a font size
    /// </summary>
    /// <param name="baseFontSize">The base font size</param>
    /// <returns>The scaled font size</returns>
    public double ScaleFont(double baseFontSize) => baseFontSize * FontScale;
    
    /// <summary>
    /// Scales spacing
    /// </summary>
    /// <param name="baseSpacing">The base spacing</param>
    /// <returns>The scaled spacing</returns>
    public double ScaleSpacing(double baseSpacing) => baseSpacing * SpacingScale;
    
    /// <summary>
    /// Scales dimensions (width, height, etc.)
    /// </summary>
    /// <param name="baseDimension">The base dimension</param>
    /// <returns>The scaled dimension</returns>
    public double ScaleDimension(double baseDimension) => baseDimension * Scale;
    
    /// <summary>
    /// Scales a thickness (margin, padding, etc.)
    /// </summary>
    /// <param name="baseThickness">The base thickness</param>
    /// <returns>The scaled thickness</returns>
    public Thickness ScaleThickness(Thickness baseThickness) => new Thickness(
        baseThickness.Left * Scale,
        baseThickness.Top * Scale,
        baseThickness.Right * Scale,
        baseThickness.Bottom * Scale
    );
}
