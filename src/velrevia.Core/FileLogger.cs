using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace velrevia.Core
{
    public class FileLogger : ILogger
    {
        private static readonly object Gate = new();
        private static readonly Encoding LogEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

        // Cap the log file so the app doesn't fill the user's disk over weeks of background runtime.
        // Once the file crosses MaxBytes, the next Write() keeps only the last KeepBytes — discards
        // everything older but preserves a recent trail for debugging.
        private const long MaxBytes = 1_048_576;   // 1 MB
        private const long KeepBytes = 262_144;    // 256 KB

        private readonly IFileManager _FileManager;
        private readonly string logFilePath;
        public string LogFilePath => logFilePath;
        private Action? interceptor;

        public FileLogger(IFileManager fileManager)
        {
            _FileManager = fileManager;
            logFilePath = _FileManager.ProvidePath("fendazaservice.log");
        }

        public void LogError(Exception ex) => Write(ex.Message + Environment.NewLine + ex.StackTrace);
        public void LogMessage(string message) => Write(message);

        private void Write(string text)
        {
            try
            {
                lock (Gate)
                {
                    // Trim runs before the append, so the file can briefly exceed MaxBytes by one
                    // entry until the next write.
                    TrimIfHuge();
                    File.AppendAllText(logFilePath, $"{DateTime.Now}: {text}{Environment.NewLine}", LogEncoding);
                }
            }
            catch (Exception) { /* logging shouldn't fail the caller */ }
            // Called outside the lock and even when the write failed, so the interceptor can
            // itself log without deadlocking on Gate.
            interceptor?.Invoke();
        }

        private void TrimIfHuge()
        {
            try
            {
                var fi = new FileInfo(logFilePath);
                if (!fi.Exists || fi.Length <= MaxBytes)
                    return;

                string tail;
                using (var fs = new FileStream(logFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // Only reached when the file exceeds MaxBytes, which is larger than KeepBytes,
                    // so seeking back KeepBytes from the end cannot land before the start.
                    fs.Seek(-KeepBytes, SeekOrigin.End);
                    using var reader = new StreamReader(fs, LogEncoding);
                    // The seek can land in the middle of a line or a multi-byte UTF-8 character;
                    // dropping up to the first newline keeps only whole lines, so the kept tail is
                    // slightly under 256 KB.
                    reader.ReadLine(); // discard partial first line after seek
                    tail = reader.ReadToEnd();
                }

                // Rewrites the file in place. Lines appended by another process between the read
                // and this write are lost.
                File.WriteAllText(logFilePath, tail, LogEncoding);
            }
            catch (Exception) { /* trim is best-effort; never block logging on failure */ }
        }

        public string LoadLogFile(int maxLines = 1000)
        {
            try
            {
                if (!File.Exists(logFilePath))
                    return "Can't find log file.";

                // Ring buffer — only hold the last maxLines in memory regardless of file size
                var tail = new Queue<string>(maxLines);

                // Takes the same lock as Write, so a trim cannot rewrite the file halfway through
                // a read by this process.
                lock (Gate)
                {
                    using var fs = new FileStream(logFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    using var sr = new StreamReader(fs, LogEncoding);
                    string? line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        // With maxLines of 0 or less, Dequeue on an empty queue throws, and the
                        // caller receives the read-error message.
                        if (tail.Count >= maxLines)
                            tail.Dequeue();
                        tail.Enqueue(line);
                    }
                }

                // Newest line first; with 3 lines a, b, c the result is "c\nb\na".
                return string.Join(Environment.NewLine, tail.Reverse());
            }
            catch (Exception ex)
            {
                return "Log file read error: " + ex.Message;
            }
        }

        public void OpenLogFile(Action<string> onError)
        {
            try
            {
                if (File.Exists(logFilePath))
                    _FileManager.OpenInEditor(logFilePath);
                else
                    onError("LogNotFound");
            }
            catch (Exception ex)
            {
                LogError(ex);
                onError("OpenFileError");
            }
        }

        public void SetInterceptor(Action? interceptor)
        {
            this.interceptor = interceptor;
        }
    }
}
