/*
 * Declares the actions that can be offered for handling an error, ranging from retrying the
 * operation or restarting as administrator to simply hiding the error.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using A = Avalonia;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Markup.Xaml;
using System.Runtime.CompilerServices;
using AlreVik.Desktop.Services;
using System.Net.Http;
using System.Text.Json;
using PathType = AlreVik.Desktop.Services.PathType;
using AlreVik.Desktop.Models;

namespace AlreVik.Desktop.Views.Components;

public enum ErrorActionType
{
    /// <summary>
    /// RetryOperation is listed first, so it is the value an unset ErrorActionType holds.
    /// </summary>
    RetryOperation,
    RestartAsAdmin,
    KillProcesses,
    ClearCacheAndRetry,
    ClearValidation,
    HideError
}
