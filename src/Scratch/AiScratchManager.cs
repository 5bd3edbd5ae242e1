/*
 * Stores per-engine scratch files under the user's application-data folder and keeps a JSON index
 * of them, index.json, in the same folder. A save writes the file under the engine's lock, reads
 * its size back from disk, and then rewrites the index through a load, replace and save cycle.
 * Each engine name maps to one lock object, matched ignoring case, so calls for one engine run one
 * at a time while calls for different engines do not block each other. These locks are in-process
 * monitors; the index streams open with read-write sharing, so other processes are not locked out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Galvaza.Shared.Json;

namespace Galvaza.Shared.AI.Scratch;

public static class AiScratchManager
{
    /// <summary>
    /// Guards only the EngineLocks dictionary, and is held just long enough to find or add an
    /// entry, never during file work.
    /// </summary>
    private static readonly object GlobalScratchLock = new object();
    /// <summary>
    /// Lock objects are created on first use and never removed, so every name ever used keeps one
    /// entry. The ignore-case comparer makes "Gemini" and "gemini" share a single lock.
    /// </summary>
    private static readonly Dictionary<string, object> EngineLocks = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

    [SuppressMessage("Minor Code Smell", "S1226:Introduce a new variable instead of reusing an existing one", Justification = "Standard lock retrieval pattern")]
    private static object GetEngineLock(string engineName)
    {
        lock (GlobalScratchLock)
        {
            // The lookup and the insert sit under one lock, so two threads asking for a new name
            // both get the same object.
            if (!EngineLocks.TryGetValue(engineName, out object? lockObj))
            {
                lockObj = new object();
                EngineLocks[engineName] = lockObj;
            }
            return lockObj;
        }
    }

    public static string GetScratchDirectory(string engineName)
    {
        // A null, empty or whitespace name falls back to the "General" folder, e.g. "  " gives
        // ...\Galvaza\AI\General\Scratch.
        string safeName = string.IsNullOrWhiteSpace(engineName) ? "General" : engineName;
        string dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Galvaza", "AI", safeName, "Scratch");

        // The folder is created on every call when it is missing, so every caller, including
        // GetIndexPath, receives a path whose directory exists.
        if (!Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }
        return dir;
    }

    public static string GetIndexPath(string engineName)
    {
        return Path.Combine(GetScratchDirectory(engineName), "index.json");
    }

    private static string GetScratchFilePath(string dir, string fileName)
    {
        string filePath = Path.Combine(dir, fileName);
        // Both paths are made absolute so that ".." segments are resolved before the prefix test.
        string baseDir = Path.GetFullPath(dir);
        // A trailing separator is required so that a sibling such as "Scratch2" cannot pass as a
        // prefix of "Scratch".
        string basePrefix = Path.EndsInDirectorySeparator(baseDir) ? baseDir : baseDir + Path.DirectorySeparatorChar;
        // The comparison ignores case on Windows and macOS and is exact elsewhere.
        StringComparison comparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        // Rejects any name that leaves the folder. For example, "../x.txt" resolves to the parent
        // of Scratch, and a rooted name such as "C:\x.txt" replaces dir entirely in Path.Combine;
        // both fail here.
        if (!Path.GetFullPath(filePath).StartsWith(basePrefix, comparison))
        {
            throw new ArgumentException("The file name must refer to a file inside the scratch directory.", nameof(fileName));
        }
        return filePath;
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "StreamReader wraps existing FileStream and disposes it properly at end of scope.")]
    public static ScratchIndex LoadIndex(string engineName)
    {
        lock (GetEngineLock(engineName))
        {
            string path = GetIndexPath(engineName);
            // A missing index is treated as an empty one, carrying the requested engine name.
            if (!File.Exists(path))
            {
                return new ScratchIndex { EngineName = engineName };
            }

            try
            {
                // Read-write sharing lets this read proceed while another handle has the file open
                // for writing.
                FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using StreamReader sr = new StreamReader(fs);
                string json = sr.ReadToEnd();
                // Falls back to an empty index when the JSON deserialises to null. A loaded index
                // keeps whatever engine name it stored.
                return JSonHelper.LoadFromJson<ScratchIndex>(json) ?? new ScratchIndex { EngineName = engineName };
            }
            catch
            {
                // Any read or parse failure also yields an empty index, so the next save replaces
                // the unreadable file.
                return new ScratchIndex { EngineName = engineName };
            }
        }
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "StreamWriter wraps existing FileStream and disposes it properly at end of scope.")]
    public static void SaveIndex(ScratchIndex index)
    {
        lock (GetEngineLock(index.EngineName))
        {
            // The timestamp is stamped on the caller's object before serialising, so the caller
            // sees the new value too.
            index.LastUpdatedUtc = DateTime.UtcNow;
            string path = GetIndexPath(index.EngineName);

            string? directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            string json = JSonHelper.SaveAsJson(index);
            // FileMode.Create truncates an existing index, so the file holds only this JSON.
            FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
            using StreamWriter sw = new StreamWriter(fs);
            sw.Write(json);
            sw.Flush();
        }
    }

    public static async Task<string> SaveScratchFileAsync(string engineName, string fileName, string content, string purpose, Dictionary<string, string>? metadata = null, CancellationToken cancellationToken = default)
    {
        string dir = GetScratchDirectory(engineName);
        // The name is validated before the lock is taken and before anything is written.
        string filePath = GetScratchFilePath(dir, fileName);

        lock (GetEngineLock(engineName))
        {
            Directory.CreateDirectory(dir);
            // An existing file with the same name is overwritten. WriteAllText encodes as UTF-8
            // without a byte-order mark.
            File.WriteAllText(filePath, content);
        }

        // The size comes from disk after the write, so it counts encoded bytes, not characters:
        // content "é" records 2 bytes.
        FileInfo info = new FileInfo(filePath);
        // The index update runs after the write lock is released, so two saves can interleave
        // between writing and indexing; UpdateIndex takes the lock again for its whole
        // load-change-save.
        UpdateIndex(engineName, fileName, purpose, info.Length, metadata);

        return filePath;
    }

    public static async Task<string> SaveScratchFileAsync(string engineName, string fileName, byte[] bytes, string purpose, Dictionary<string, string>? metadata = null, CancellationToken cancellationToken = default)
    {
        string dir = GetScratchDirectory(engineName);
        string filePath = GetScratchFilePath(dir, fileName);

        lock (GetEngineLock(engineName))
        {
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(filePath, bytes);
        }

        FileInfo info = new FileInfo(filePath);
        UpdateIndex(engineName, fileName, purpose, info.Length, metadata);

        return filePath;
    }

    private static void UpdateIndex(string engineName, string fileName, string purpose, long sizeBytes, Dictionary<string, string>? metadata)
    {
        // One lock around load, change and save, so a concurrent update cannot save an index that
        // lacks this entry; the lock is reentrant, so LoadIndex and SaveIndex take it again.
        lock (GetEngineLock(engineName))
        {
            ScratchIndex index = LoadIndex(engineName);

            // Removing by name, ignoring case, keeps one entry per file; re-saving "Notes.txt" as
            // "notes.txt" replaces the old entry and resets CreatedUtc.
            index.Files.RemoveAll(f => string.Equals(f.FileName, fileName, StringComparison.OrdinalIgnoreCase));
            index.Files.Add(new ScratchIndexItem
            {
                FileName = fileName,
                Purpose = purpose,
                CreatedUtc = DateTime.UtcNow,
                FileSizeBytes = sizeBytes,
                Metadata = metadata ?? new Dictionary<string, string>()
            });

            SaveIndex(index);
        }
    }

    public static void ClearScratchDirectory(string engineName)
    {
        string dir = GetScratchDirectory(engineName);
        if (Directory.Exists(dir))
        {
            // Only files directly in the folder are listed, including index.json; subfolders and
            // their contents stay.
            string[] files = Directory.GetFiles(dir);
            foreach (string file in files)
            {
                // A file that cannot be deleted is skipped silently, and the loop continues with
                // the rest. The loop runs without the engine lock.
                try { File.Delete(file); } catch { }
            }
        }

        // An empty index is written afterwards, so the index lists nothing even if some deletes
        // failed.
        SaveIndex(new ScratchIndex { EngineName = engineName });
    }
}
