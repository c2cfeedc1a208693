using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlreVik.Desktop.Models;

namespace AlreVik.Desktop.Services;

/// <summary>
/// Consolidated extraction service that extracts archives according to an ExtractionStrategy
/// </summary>
public class ExtractionService
{
    /// <summary>
    /// Keyed by the entry's directory path, case-insensitively, and shared across every extraction
    /// on this instance. It is cleared only at the end of a run, and only once it holds more than
    /// 1000 entries.
    /// </summary>
    private readonly Dictionary<string, string> _pathProcessingCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by "destination|target". Results survive between runs on the same instance until the
    /// cache holds more than 500 entries.
    /// </summary>
    private readonly Dictionary<string, bool> _nestingCheckCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _progressLock = new();
    
    // PRE-COMPILED constants for maximum performance
    private const int SMALL_FILE_BUFFER = 131072;   // 128KB - faster for small files
    /// <summary>
    /// Used for entries from 1MB up to, but not including, 10MB. See CalculateOptimalBufferSize.
    /// </summary>
    private const int MEDIUM_FILE_BUFFER = 2097152; // 2MB - increased for better I/O throughput
    private const int LARGE_FILE_BUFFER = 8388608;  // 8MB - increased for large files
    
    // OPTIMIZED: Pre-compute all prefixes for faster lookup
    private static readonly string[] COMPILED_PREFIXES = {
        "XSO Client" + Path.DirectorySeparatorChar, "XSO Client/", "XSO Client\\", "XSO Client", 
        "FreeSO" + Path.DirectorySeparatorChar, "FreeSO/", "FreeSO\\", "FreeSO", 
        "BradeTec" + Path.DirectorySeparatorChar, "BradeTec/", "BradeTec\\", "BradeTec",
        "The Sims Online" + Path.DirectorySeparatorChar, "The Sims Online/", "The Sims Online\\", "The Sims Online"
    };
    
    // COMPILED system metadata detection
    private static readonly HashSet<string> SYSTEM_METADATA_FILES = new(StringComparer.OrdinalIgnoreCase)
    {
        "desktop.ini", "thumbs.db", ".ds_store", "icon\r", ".localized"
    };

    // ENHANCED: Better progress control to prevent racing and 100% issues
    private volatile bool _stopProgressReporting = false;
    /// <summary>
    /// Both flags are only changed under _progressLock. Once set, this flag stops the entry loop and
    /// no further progress is posted for the run; reports already posted are still delivered.
    /// </summary>
    private volatile bool _extractionCompleted = false;

    /// <summary>
    /// Raised from inside the Progress&lt;T&gt; callback. That callback runs on the synchronization
    /// context captured when ExtractFileAsync built it, so handlers may run after the extraction
    /// itself has returned.
    /// </summary>
    public event EventHandler<ExtractionProgressEventArgs>? ExtractionProgress;

    /// <summary>
    /// OPTIMIZED: Stop progress reporting immediately to maximize extraction speed
    /// </summary>
    public void StopProgressReporting()
    {
        // Only the reports stop; the entry loop goes on until every entry is written.
        lock (_progressLock)
        {
            _stopProgressReporting = true;
        }
    }

    /// <summary>
    /// Extract with consolidated strategy
    /// </summary>
    public async Task<UpdateResult> ExtractFileAsync(string zipFilePath, string targetPath, ExtractionStrategy strategy, CancellationToken cancellationToken = default)
    {
        // A missing archive is reported as corruption rather than as a path error.
        if (!File.Exists(zipFilePath))
            return UpdateResult.CreateCorruptionError("ZIP file does not exist");

        if (string.IsNullOrEmpty(targetPath))
            return UpdateResult.CreatePathError(targetPath, "No target path provided");

        if (strategy == null)
            return UpdateResult.CreateGenericError("No extraction strategy provided", null);

        try
        {
            // Reset state for fresh extraction
            lock (_progressLock)
            {
                // Both flags must be cleared before the Progress<T> below is created and before
                // the loop runs. A stop or completion left over from an earlier run would
                // otherwise end this run at its first entry.
                _stopProgressReporting = false;
                _extractionCompleted = false;
            }

            // Progress<T> posts each report asynchronously. The stop flag is checked again here, at
            // delivery time, so reports queued before a stop are dropped rather than shown late.
            // Completion is set before the final report is posted, so it must not drop that report.
            var progress = new Progress<ExtractionProgressEventArgs>(p => 
            {
                lock (_progressLock)
                {
                    if (!_stopProgressReporting)
                    {
                        ExtractionProgress?.Invoke(this, p);
                    }
                }
            });

            // The archive is opened read-only with FileShare.Read and a 1MB buffer. Other readers
            // may keep it open while it is extracted.
            using var zipStream = new FileStream(zipFilePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024);
            await ExtractWithConsolidatedStrategyAsync(zipStream, targetPath, strategy, progress, cancellationToken);

            return UpdateResult.CreateSuccess();
        }
        catch (InvalidDataException ex)
        {
            // Only malformed archive data lands here. Write failures for single entries surface as
            // their own exception from the retry path instead.
            return UpdateResult.CreateCorruptionError($"Archive is corrupted: {ex.Message}");
        }
        catch (UnauthorizedAccessException ex)
        {
            // The message says whether the process is elevated, so an elevated process is reported
            // differently from an ordinary one.
            return UpdateResult.CreatePermissionError(targetPath, FilePermissionManager.IsRunningAsAdministrator(), ex.Message);
        }
        catch (IOException ex) when (ex.Message.Contains("not enough space", StringComparison.OrdinalIgnoreCase))
        {
            var zipInfo = new FileInfo(zipFilePath);
            var drive = new DriveInfo(Path.GetPathRoot(targetPath)!);
            // The space needed is estimated as twice the archive's size on disk. For example, a
            // 300MB archive is reported as needing 600MB.
            return UpdateResult.CreateDiskSpaceError(targetPath, zipInfo.Length * 2, drive.AvailableFreeSpace);
        }
        catch (OperationCanceledException)
        {
            return UpdateResult.CreateCancellation("Extraction was cancelled");
        }
        catch (Exception ex)
        {
            return UpdateResult.CreateGenericError($"Extraction failed: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Consolidated extraction with all strategies
    /// </summary>
    private async Task ExtractWithConsolidatedStrategyAsync(Stream zipStream, string targetPath, ExtractionStrategy strategy, IProgress<ExtractionProgressEventArgs>? progress, CancellationToken cancellationToken)
    {
        // ZipArchive reads the central directory here, so a truncated or non-zip file throws
        // InvalidDataException at this point.
        using var archive = new ZipArchive(zipStream, ZipArchiveMode.Read);
        
        // The total counts every entry, including directory and metadata entries. The loop counts
        // those as processed too, so the total can still be reached.
        var totalEntries = archive.Entries.Count;
        var processedEntries = 0;
        
        // PRE-CALCULATE total bytes to avoid repeated calculations
        var totalBytes = archive.Entries.Sum(e => e.Length);
        var processedBytes = 0L;
        
        // MinValue makes the elapsed-time test true for the first finished file, so that file is
        // always reported.
        var lastProgressReport = DateTime.MinValue;
        
        // Initial progress report
        ReportProgressSafely(progress, new ExtractionProgressEventArgs
        {
            TotalEntries = totalEntries,
            ProcessedEntries = 0,
            CurrentFileName = "Preparing extraction...",
            TotalBytes = totalBytes,
            ProcessedBytes = 0
        });
        
        foreach (var entry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Only this run's own completion ends the loop; StopProgressReporting silences reports
            // but leaves the remaining entries to be written.
            lock (_progressLock)
            {
                if (_extractionCompleted)
                    break; // Exit extraction loop if we're done
            }

            // Skip directories and system metadata
            if (string.IsNullOrEmpty(entry.Name) || SYSTEM_METADATA_FILES.Contains(entry.Name.ToLowerInvariant()) || entry.Name.ToLowerInvariant().StartsWith("._"))
            {
                // Skipped entries still count toward processedEntries so completion can reach
                // totalEntries. They add nothing to processedBytes, so the final byte count can
                // stay below totalBytes.
                processedEntries++;
                continue;
            }

            // Convert path separators
            var entryPath = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
            
            // UNIFIED PATH DETERMINATION WITH FILE PROTECTION
            var destinationPath = DetermineConsolidatedDestinationPathWithFileProtection(entryPath, targetPath, strategy);
            
            if (string.IsNullOrEmpty(destinationPath))
            {
                processedEntries++;
                continue;
            }

            // Security check - ensure path is within target
            if (!IsWithinTargetPath(destinationPath, targetPath))
            {
                processedEntries++;
                continue;
            }

            // Prevent nesting (for update operations)
            if (!strategy.OverwriteExisting && IsNestingPath(destinationPath, targetPath))
            {
                processedEntries++;
                continue;
            }

            // Create directory structure
            var directoryPath = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrEmpty(directoryPath) && !Directory.Exists(directoryPath))
            {
                // Fresh directories are prepared for writing right after creation, before the
                // first file goes into them. Existing directories are left as they are.
                Directory.CreateDirectory(directoryPath);
                await FilePermissionManager.PrepareDirectoryForWriteAsync(directoryPath, false);
            }

            // Handle existing files
            if (File.Exists(destinationPath))
            {
                if (strategy.OverwriteExisting)
                {
                    // Read-only attributes are cleared first because FileMode.Create on a
                    // read-only file throws UnauthorizedAccessException.
                    await FilePermissionManager.RemoveReadOnlyAttributesAsync(destinationPath);
                }
                else
                {
                    // When existing files are kept, an existing file is left untouched but still
                    // counts as processed.
                    processedEntries++;
                    continue;
                }
            }

            // ENHANCED: Adaptive buffer size for optimal I/O performance
            var bufferSize = CalculateOptimalBufferSize(entry.Length);
            
            // SIMPLIFIED: Extract with basic retry logic
            var extractSuccess = await ExtractSingleFileWithRetryAsync(entry, destinationPath, bufferSize, cancellationToken);
            
            if (!extractSuccess)
            {
                // This IOException goes to the generic handler unless its message contains "not
                // enough space".
                throw new IOException($"Failed to extract '{entry.FullName}' to '{destinationPath}' after multiple attempts.");
            }
            
            // TRACK PROGRESS - AFTER successful extraction
            processedEntries++;
            processedBytes += entry.Length;
            
            // SIMPLIFIED: Reduced progress reporting frequency to minimize UI blocking
            var now = DateTime.UtcNow;
            bool shouldReportProgress = false;
            bool isJustFinished = false;
            
            lock (_progressLock)
            {
                if (!_stopProgressReporting && !_extractionCompleted)
                {
                    // Report every 40 entries or every 4 seconds (100 entries / 8 seconds for large archives)
                    int progressInterval = totalEntries > 1000 ? 100 : 40;
                    TimeSpan timeInterval = totalEntries > 1000 ? TimeSpan.FromSeconds(8) : TimeSpan.FromSeconds(4);
                    
                    // For 1500 entries, a report goes out every 100th entry or when more than 8
                    // seconds have passed. For 200 entries, it is every 40th entry or after 4
                    // seconds. Reaching the total always reports.
                    shouldReportProgress = 
                        processedEntries % progressInterval == 0 || 
                        (now - lastProgressReport) > timeInterval ||
                        processedEntries == totalEntries;
                        
                    // CRITICAL: Mark as completed when we reach 100%
                    if (processedEntries >= totalEntries && totalEntries > 0 && !_extractionCompleted)
                    {
                        _extractionCompleted = true;
                        isJustFinished = true;
                    }
                }
            }
            
            if (shouldReportProgress)
            {
                // The call takes the lock again. A StopProgressReporting made between the check
                // above and this point still cancels the report.
                ReportProgressSafely(progress, new ExtractionProgressEventArgs
                {
                    TotalEntries = totalEntries,
                    ProcessedEntries = processedEntries,
                    CurrentFileName = entry.Name,
                    TotalBytes = totalBytes,
                    ProcessedBytes = processedBytes
                });
                
                lastProgressReport = now;
            }
            
            // FAST COMPLETION EXIT: If we just completed, break immediately for maximum speed
            if (isJustFinished)
            {
                break;
            }

            // Minimal yield every 50 entries
            if (processedEntries % 50 == 0)
            {
                // Task.Delay yields the thread every 50 counted entries and also observes
                // cancellation.
                await Task.Delay(1, cancellationToken); // Minimal yield
            }
            
            // Periodic generation 0 collection
            if (processedEntries % 300 == 0)
            {
                GC.Collect(0, GCCollectionMode.Optimized);
            }
        }

        // ENHANCED: Final completion check - only report if not already completed
        bool extractionReallyCompleted = false;
        
        lock (_progressLock)
        {
            // The final report is sent only if the loop ended without marking completion. Examples
            // are an empty archive, where totalEntries is 0, or a last entry that was skipped.
            if (!_stopProgressReporting && !cancellationToken.IsCancellationRequested && !_extractionCompleted)
            {
                _extractionCompleted = true;
                extractionReallyCompleted = true;
            }
        }
        
        if (extractionReallyCompleted)
        {
            // Force final 100% report regardless of sampling
            ReportProgressSafely(progress, new ExtractionProgressEventArgs
            {
                TotalEntries = totalEntries,
                ProcessedEntries = processedEntries,
                CurrentFileName = totalEntries > 0 ? (archive.Entries.LastOrDefault()?.Name ?? "Complete") : "Complete",
                TotalBytes = totalBytes,
                ProcessedBytes = processedBytes
            });
        }
        
        // Final cleanup
        ClearCachesIfNeeded();
    }

    /// <summary>
    /// UNIFIED destination path determination with file protection - handles all strategies
    /// </summary>
    private string? DetermineConsolidatedDestinationPathWithFileProtection(string entryPath, string targetPath, ExtractionStrategy strategy)
    {
        try
        {
            // Process filename and directory separately
            var fileName = Path.GetFileName(entryPath);
            // Entry paths use the platform separator here, so the directory part is split the same
            // way as the file name.
            var entryDirectoryPath = Path.GetDirectoryName(entryPath) ?? "";
            
            // Handle edge cases with directory entries and root files
            if (string.IsNullOrEmpty(fileName))
            {
                // This is a directory entry - extract directory name from path
                var pathParts = entryPath.TrimEnd('/', '\\').Split('/', '\\');
                if (pathParts.Length > 0 && !string.IsNullOrEmpty(pathParts[^1]))
                {
                    fileName = pathParts[^1];
                    entryDirectoryPath = string.Join(Path.DirectorySeparatorChar, pathParts[..^1]);
                }
                else
                {
                    return null; // Invalid path
                }
            }
            
            // Apply transformations to DIRECTORY PATH ONLY
            var processedDirectoryPath = entryDirectoryPath;
            
            if (strategy.RemoveRootPrefix)
            {
                // Only the directory part is stripped. A file that is itself named like a prefix,
                // such as "FreeSO", keeps its name.
                processedDirectoryPath = RemoveAllXSOClientPrefixesFromDirectoryOnly(processedDirectoryPath);
            }

            // Combine processed directory + original filename
            string relativePath;
            if (string.IsNullOrEmpty(processedDirectoryPath))
            {
                relativePath = fileName;
            }
            else
            {
                relativePath = Path.Combine(processedDirectoryPath, fileName);
            }

            // STRATEGY-SPECIFIC PATH HANDLING
            string destinationPath;
            
            // Both this branch and the next use the prefix-processed relative path. Only the final
            // branch uses the raw entry path, which keeps any root folder.
            if (strategy.TargetIsXSOClientFolder)
            {
                // Direct XSO Client update: always resolve to XSO Client folder
                destinationPath = Path.Combine(targetPath, relativePath);
            }
            else if (strategy.UpdateInPlace)
            {
                // Install to FreeSO Client: resolve paths directly within the target folder
                destinationPath = Path.Combine(targetPath, relativePath);
            }
            else
            {
                // Portable build: resolve paths relative to the target folder
                destinationPath = Path.Combine(targetPath, entryPath);
            }

            // Validate and fix any nesting - RELAXED for direct XSO Client extraction
            destinationPath = ValidateAndFixNesting(destinationPath, targetPath, strategy);

            // Simple file protection: ensure we have a valid file name
            if (string.IsNullOrEmpty(Path.GetFileName(destinationPath)) && !string.IsNullOrEmpty(fileName))
            {
                destinationPath = Path.Combine(Path.GetDirectoryName(destinationPath) ?? targetPath, fileName);
            }

            return destinationPath;
        }
        catch (Exception)
        {
            // Simple fallback - just return the filename in target directory
            var fileName = Path.GetFileName(entryPath);
            // On any exception the entry is flattened into the target root, and its directory
            // structure is dropped.
            return !string.IsNullOrEmpty(fileName) ? Path.Combine(targetPath, fileName) : null;
        }
    }

    /// <summary>
    /// Ensure the resolved destination stays inside the target folder after normalization
    /// </summary>
    private static bool IsWithinTargetPath(string destinationPath, string targetPath)
    {
        if (string.IsNullOrEmpty(targetPath))
            return true;

        var fullTargetPath = Path.GetFullPath(targetPath);
        // The trailing separator stops a sibling folder from matching by prefix. For example,
        // C:\Game\ does not match C:\GameOld\x.
        if (!Path.EndsInDirectorySeparator(fullTargetPath))
            fullTargetPath += Path.DirectorySeparatorChar;

        // Both sides are made full paths first, so ".." segments in entry names are resolved
        // before the comparison.
        return Path.GetFullPath(destinationPath).StartsWith(fullTargetPath, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// OPTIMIZED: Remove XSO Client prefixes from DIRECTORY PATH ONLY with caching (receives pre-normalized paths)
    /// </summary>
    private string RemoveAllXSOClientPrefixesFromDirectoryOnly(string directoryPath)
    {
        if (string.IsNullOrEmpty(directoryPath))
            return directoryPath;

        // ADVANCED CACHING: Check cache first for repeated path patterns
        if (_pathProcessingCache.TryGetValue(directoryPath, out var cachedResult))
            return cachedResult;

        var currentPath = directoryPath;
        var originalPath = directoryPath;
        var hasChanges = true;
        const int maxIterations = 5;
        var iterations = 0;

        // Prefixes are stripped repeatedly, up to 5 times. For example, "XSO Client/FreeSO/data"
        // becomes "FreeSO/data" and then "data".
        while (hasChanges && iterations < maxIterations && !string.IsNullOrEmpty(currentPath))
        {
            hasChanges = false;
            iterations++;
            
            // OPTIMIZED: Use pre-compiled prefixes array (no runtime construction)
            foreach (var prefix in COMPILED_PREFIXES)
            {
                // The first matching prefix wins. The separator-suffixed forms come before the
                // bare names in the array, so a trailing separator is removed together with the
                // name.
                if (currentPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    currentPath = currentPath[prefix.Length..].TrimStart('/', '\\');
                    hasChanges = true;
                    break; // Exit the foreach loop to restart with updated path
                }
            }
        }

        // Cache the result for future use
        _pathProcessingCache[originalPath] = currentPath;

        return currentPath;
    }

    /// <summary>
    /// MEMORY OPTIMIZED: Adaptive buffer sizing based on file size for optimal performance
    /// </summary>
    private int CalculateOptimalBufferSize(long fileSize)
    {
        return fileSize switch
        {
            < 1048576 => SMALL_FILE_BUFFER,    // < 1MB
            < 10485760 => MEDIUM_FILE_BUFFER,   // < 10MB  
            _ => LARGE_FILE_BUFFER              // >= 10MB
        };
    }

    private bool IsNestingPath(string destinationPath, string targetPath)
    {
        // CACHED nesting check for better performance
        var cacheKey = $"{destinationPath}|{targetPath}";
        if (_nestingCheckCache.TryGetValue(cacheKey, out var cachedResult))
            return cachedResult;

        try 
        {
            // Simplified: Only check for excessive "XSO Client\" patterns in the destination path
            // Avoid complex relative path calculations that can throw on cross-drive scenarios
            var lowerDest = destinationPath.ToLowerInvariant();
            
            // Count occurrences of "xso client" in the path - nesting creates duplicates
            var xsoClientCount = 0;
            var index = 0;
            // Any occurrence counts, including one in the target path itself. With target
            // C:\Games\XSO Client, a destination containing "XSO Client\XSO Client" counts 3 and
            // is treated as nesting, while a single occurrence passes.
            while ((index = lowerDest.IndexOf("xso client", index, StringComparison.Ordinal)) != -1)
            {
                xsoClientCount++;
                index += 10; // length of "xso client"
                if (xsoClientCount > 1) // If we find more than one occurrence, it's nesting
                {
                    _nestingCheckCache[cacheKey] = true;
                    return true;
                }
            }

            _nestingCheckCache[cacheKey] = false;
            return false;
        }
        catch (Exception)
        {
            // If we can't determine nesting simply, assume it's safe to extract
            _nestingCheckCache[cacheKey] = false;
            return false;
        }
    }

    private async Task<bool> ExtractSingleFileWithRetryAsync(ZipArchiveEntry entry, string destinationPath, int bufferSize, CancellationToken cancellationToken)
    {
        int retryCount = 0;
        
        // There are at most three attempts. The when filters let the first two access or IO
        // failures retry after 100ms or 500ms. A third failure of any kind reaches the general
        // catch, which rethrows it so ExtractFileAsync's disk-space and corruption handlers see it.
        while (retryCount < 3)
        {
            try
            {
                using var entryStream = entry.Open();
                // FileMode.Create truncates the file, so each retry rewrites it from the start
                // instead of appending to a partial file.
                using var outputStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize, FileOptions.SequentialScan);
                
                // A fresh buffer is allocated on every attempt, sized to the band of this entry.
                // For a large entry that is 8MB each time.
                var buffer = new byte[bufferSize];
                int bytesRead;
                
                while ((bytesRead = await entryStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                {
                    await outputStream.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                }
                
                await outputStream.FlushAsync(cancellationToken);
                return true;
            }
            catch (UnauthorizedAccessException) when (retryCount < 2)
            {
                // SIMPLIFIED: Basic permission handling
                retryCount++;
                await FilePermissionManager.RemoveReadOnlyAttributesAsync(destinationPath);
                
                var directoryPath = Path.GetDirectoryName(destinationPath);
                if (!string.IsNullOrEmpty(directoryPath))
                {
                    await FilePermissionManager.PrepareDirectoryForWriteAsync(directoryPath, false);
                }
                
                // Short delay before retry
                await Task.Delay(100, cancellationToken);
            }
            catch (IOException) when (retryCount < 2)
            {
                // SIMPLIFIED: Basic IO retry
                retryCount++;
                await Task.Delay(500, cancellationToken);
            }
            catch (Exception)
            {
                // SIMPLIFIED: Retry for non-critical errors
                if (retryCount >= 2)
                {
                    throw; // Final failure
                }
                
                retryCount++;
                // Exceptions other than access and IO errors wait a full second before the next
                // attempt.
                await Task.Delay(1000, cancellationToken);
            }
        }
        
        return false; // All retries exhausted
    }

    private void ClearCachesIfNeeded()
    {
        // PERFORMANCE: Periodic cache cleanup to prevent unlimited memory growth
        if (_pathProcessingCache.Count > 1000)
        {
            _pathProcessingCache.Clear();
        }
        
        if (_nestingCheckCache.Count > 500)
        {
            _nestingCheckCache.Clear();
        }
    }

    private void ReportProgressSafely(IProgress<ExtractionProgressEventArgs>? progress, ExtractionProgressEventArgs args)
    {
        // ULTRA CRITICAL: Prevent progress reporting during completion
        lock (_progressLock)
        {
            // The lock is held only while Report posts the update. Delivery happens later, on the
            // captured context, where the flags are checked again.
            if (!_stopProgressReporting && progress != null)
            {
                progress.Report(args);
            }
        }
    }

    private string ValidateAndFixNesting(string proposedPath, string targetPath, ExtractionStrategy strategy)
    {
        try
        {
            // RELAXED NESTING CHECK: Direct XSO Client extraction with prefix removal
            // When we remove the root prefix and extract to XSO Client folder, we should allow nested extraction
            if (strategy.TargetIsXSOClientFolder && strategy.RemoveRootPrefix)
            {
                // This is a direct XSO Client extraction where we removed the XSO Client/ prefix
                // In this case, the proposedPath should now match what we want - no nesting correction needed
                return proposedPath;
            }
            
            // For other strategies, perform nesting validation
            if (targetPath.EndsWith("XSO Client", StringComparison.OrdinalIgnoreCase))
            {
                // Example: target ...\XSO Client with proposed ...\XSO Client\XSO Client\a.dll
                // gives the relative path "XSO Client\a.dll". That is rewritten to ...\XSO
                // Client\a.dll.
                var relative = Path.GetRelativePath(targetPath, proposedPath);
                if (relative.StartsWith("XSO Client", StringComparison.OrdinalIgnoreCase))
                {
                    // Strip the nested XSO Client and use target directly
                    var corrected = relative.Substring("XSO Client".Length).TrimStart('/', '\\');
                    return Path.Combine(targetPath, corrected);
                }
            }
            
            return proposedPath;
        }
        catch (Exception)
        {
            // If validation fails, return original path
            return proposedPath;
        }
    }

    /// <summary>
    /// ENHANCED: Extract directly to XSO Client - ALL ZIPs contain XSO Client/ prefix (WITH PROTECTION FIXES)
    /// </summary>
    public async Task ExtractDirectlyToXSOClientAsync(Stream zipStream, string xsoClientPath, IProgress<ExtractionProgressEventArgs>? progress, CancellationToken cancellationToken)
    {
        // A stop or completion left over from an earlier run would otherwise end this one at its
        // first entry.
        lock (_progressLock)
        {
            _stopProgressReporting = false;
            _extractionCompleted = false;
        }

        // UpdateInPlace and ExtractBothFolders are set here, but the path logic reaches the
        // TargetIsXSOClientFolder branch first. OverwriteExisting turns off the duplicate-folder
        // skip and replaces existing files.
        var strategy = new ExtractionStrategy
        {
            RemoveRootPrefix = true,        // Remove XSO Client/ prefix from extracted files - THIS IS KEY
            TargetIsXSOClientFolder = true, // Target is XSO Client folder itself
            UpdateInPlace = true,           // Skip FreeSO validation for direct XSO Client updates
            OverwriteExisting = true,       // Safe to overwrite in XSO Client folder
            ExtractBothFolders = false      // Not needed for direct XSO Client update
        };

        // Use the SAME extraction logic that already works for FreeSO Client
        await ExtractWithConsolidatedStrategyAsync(zipStream, xsoClientPath, strategy, progress, cancellationToken);
    }
}
