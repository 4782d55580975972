/*
 * Streams the paths of files under the given folders whose extension matches one of the given
 * ones, ignoring case. ScanAsync normalizes the extensions, skips blank or missing folders, and
 * pulls paths from a depth-first walk that uses an explicit stack. The walk treats unreadable
 * directories as empty instead of failing. After each path it awaits Task.Yield, so the caller's
 * context regains control. Cancellation is checked per folder, per file and per directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace JallaRel.Services;

/// <summary>
/// Scans folders recursively for files with specific extensions.
/// Uses Task.Yield() to keep UI responsive during long scans.
/// </summary>
public class RecursiveFileScanner : IFileScanner
{
    public async IAsyncEnumerable<string> ScanAsync(
        IReadOnlyList<string> folders,
        IReadOnlyList<string> extensions,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        // "txt" and ".txt" both become ".txt", since Path.GetExtension returns the leading dot.
        var extSet = new HashSet<string>(
            extensions.Select(e => e.StartsWith('.') ? e : "." + e),
            StringComparer.OrdinalIgnoreCase);

        foreach (var folder in folders)
        {
            ct.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                continue;

            // Overlapping folders are each walked in full, so a file can be yielded once for every
            // listed folder that contains it.
            foreach (var file in EnumerateSafe(folder, extSet, ct))
            {
                ct.ThrowIfCancellationRequested();
                yield return file;

                // Yield after each file to keep UI responsive
                await Task.Yield();
            }
        }
    }

    private static IEnumerable<string> EnumerateSafe(string root, HashSet<string> extensions, CancellationToken ct)
    {
        // Popping from a stack visits subdirectories in reverse listing order.
        var stack = new Stack<string>();
        stack.Push(root);

        while (stack.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var current = stack.Pop();

            // normal files
            string[] files;
            try { files = Directory.GetFiles(current); }
            catch (UnauthorizedAccessException) { files = Array.Empty<string>(); }
            catch (DirectoryNotFoundException) { files = Array.Empty<string>(); }
            catch (IOException) { files = Array.Empty<string>(); }

            foreach (var f in files)
            {
                var ext = Path.GetExtension(f);
                if (extensions.Contains(ext))
                    yield return f;
            }

            // subdirectories
            string[] dirs;
            // Subdirectories are still listed even when listing this directory's files failed.
            try { dirs = Directory.GetDirectories(current); }
            catch (UnauthorizedAccessException) { dirs = Array.Empty<string>(); }
            catch (DirectoryNotFoundException) { dirs = Array.Empty<string>(); }
            catch (IOException) { dirs = Array.Empty<string>(); }

            foreach (var d in dirs)
                stack.Push(d);
        }
    }
}
