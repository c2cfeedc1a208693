namespace AlreVik.Desktop.Models
{
    /// <summary>
    /// Represents the launcher settings configuration.
    /// </summary>
    public class LauncherSettings
    {
        /// <summary>
        /// Gets or sets the game installation path.
        /// </summary>
        public string GamePath { get; set; } = "";

        /// <summary>
        /// Gets or sets a value indicating whether to use the 3D graphics mode.
        /// </summary>
        public bool Use3DMode { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to use DirectX 11 rendering.
        /// </summary>
        public bool UseDirectX11 { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to enable VSync at 60 FPS.
        /// </summary>
        public bool UseVSync60FPS { get; set; }

        /// <summary>
        /// Gets or sets the URL for checking game updates.
        /// </summary>
        public string UpdateUrl { get; set; } = "";
    }
}
