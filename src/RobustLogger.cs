/*
 * Queues JSON-lines records from any caller and appends them to one file from a single background
 * writer thread. Log builds each complete line, including a snapshot of game state, and enqueues
 * it under _lock. The writer drains the queue in batches, rotates the file when it is oversized,
 * and writes each batch in one append. Initialize must run first to set the path and start the
 * writer; until then, lines only accumulate in the queue. Stop, run when the game quits, lets the
 * writer drain the queue and end.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using Verse;

namespace AudioBreakRecorder
{
    public static class RobustLogger
    {
        private static readonly Queue<string> _logQueue = new Queue<string>();
        private static readonly object _lock = new object();
        /// <summary>
        /// The writer ends once this is false and the queue is empty, and it is volatile so the
        /// background thread sees a change without taking the lock.
        /// </summary>
        private static volatile bool _running = true;
        /// <summary>
        /// 10 * 1024 * 1024 = 10,485,760 bytes. The check runs before each batch, so the live file
        /// can pass this size by up to one batch.
        /// </summary>
        private static readonly long MaxFileSize = 10 * 1024 * 1024; // 10MB
        private static readonly int MaxBackups = 3;
        
        private static string _logPath;
        private static Thread _writerThread;

        public static void Initialize(string logFilePath)
        {
            _logPath = logFilePath;
            string dir = Path.GetDirectoryName(_logPath);
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

            RotateIfNeeded();

            // As a background thread it does not keep the process alive on exit, and below-normal
            // priority keeps disk writes from competing with the game.
            _writerThread = new Thread(ProcessQueue)
            {
                IsBackground = true,
                Priority = ThreadPriority.BelowNormal,
                Name = $"RobustLogger-{Path.GetFileNameWithoutExtension(logFilePath)}"
            };
            _writerThread.Start();
            UnityEngine.Application.quitting += Stop;
        }

        public static void Stop()
        {
            _running = false;
            lock (_lock) Monitor.Pulse(_lock);
            _writerThread.Join();
        }

        public static void Log(string type, string message, Dictionary<string, string> customMetadata = null)
        {
            var sb = new StringBuilder();
            sb.Append("{");
            sb.AppendFormat("\"t\":\"{0}\",", DateTime.UtcNow.ToString("o"));
            sb.AppendFormat("\"s\":\"{0}\",", EscapeJson(type));
            sb.AppendFormat("\"m\":\"{0}\"", EscapeJson(message));

            // These defaults are written when no game is being played: tick -1, state MainMenu,
            // speed None, pawns 0.
            int currentTick = -1;
            string gameState = "MainMenu";
            string timeSpeed = "None";
            int pawnCount = 0;
            // If reading game state throws, the fields already set are kept and the line is still
            // written.
            try
            {
                if (Current.ProgramState == ProgramState.Playing)
                {
                    gameState = "Playing";
                    currentTick = Find.TickManager?.TicksGame ?? -1;
                    timeSpeed = Find.TickManager?.CurTimeSpeed.ToString() ?? "Unknown";
                    if (Find.CurrentMap != null && Find.CurrentMap.mapPawns != null)
                    {
                        pawnCount = Find.CurrentMap.mapPawns.AllPawnsCount;
                    }
                }
            }
            catch { /* Ignore */ }

            sb.AppendFormat(",\"tick\":{0}", currentTick);
            sb.AppendFormat(",\"state\":\"{0}\"", gameState);
            sb.AppendFormat(",\"speed\":\"{0}\"", timeSpeed);
            sb.AppendFormat(",\"pawns\":{0}", pawnCount);

            if (customMetadata != null && customMetadata.Count > 0)
            {
                sb.Append(",\"meta\":{");
                int i = 0;
                foreach (var kvp in customMetadata)
                {
                    if (i++ > 0) sb.Append(",");
                    sb.AppendFormat("\"{0}\":\"{1}\"", EscapeJson(kvp.Key), EscapeJson(kvp.Value));
                }
                sb.Append("}");
            }

            sb.Append("}\n");

            // The pulse wakes a waiting writer at once instead of after its one-second wait
            // timeout.
            lock (_lock)
            {
                _logQueue.Enqueue(sb.ToString());
                Monitor.Pulse(_lock);
            }
        }

        private static string EscapeJson(string val)
        {
            // Null and empty values both become an empty string.
            if (string.IsNullOrEmpty(val)) return "";
            // Backslashes are doubled first, because doing it later would also double the
            // backslashes added for quotes and newlines. Example: a"b becomes a\"b.
            return val.Replace("\\", "\\\\")
                      .Replace("\"", "\\\"")
                      .Replace("\n", "\\n")
                      .Replace("\r", "\\r")
                      .Replace("\t", "\\t");
        }

        /// <summary>
        /// With MaxBackups 3, the loop moves .2 to .3 (replacing any old .3) and then .1 to .2, and
        /// the live file becomes .1, so the next append starts a fresh file. Files that are absent
        /// or under the limit are left alone. Errors become a game warning, and logging continues
        /// into the current file.
        /// </summary>
        private static void RotateIfNeeded()
        {
            try
            {
                if (!File.Exists(_logPath)) return;
                var fi = new FileInfo(_logPath);
                if (fi.Length < MaxFileSize) return;

                for (int i = MaxBackups - 1; i >= 1; i--)
                {
                    string src = $"{_logPath}.{i}";
                    string dst = $"{_logPath}.{i + 1}";
                    if (File.Exists(src))
                    {
                        if (File.Exists(dst)) File.Delete(dst);
                        File.Move(src, dst);
                    }
                }

                string last = _logPath + ".1";
                if (File.Exists(last)) File.Delete(last);
                File.Move(_logPath, last);
            }
            catch (Exception ex)
            {
                Verse.Log.Warning("RobustLogger rotation error: " + ex.Message);
            }
        }

        private static void ProcessQueue()
        {
            List<string> batch = new List<string>();
            while (true)
            {
                lock (_lock)
                {
                    while (_logQueue.Count == 0 && _running)
                    {
                        Monitor.Wait(_lock, 1000);
                    }

                    // The loop exits only once the queue is empty, so lines queued before _running
                    // turns false are still written.
                    if (!_running && _logQueue.Count == 0) break;

                    // The whole queue is taken so that the file I/O below runs outside the lock
                    // and Log callers do not wait on disk writes.
                    while (_logQueue.Count > 0)
                    {
                        batch.Add(_logQueue.Dequeue());
                    }
                }

                if (batch.Count > 0)
                {
                    try
                    {
                        RotateIfNeeded();
                        string combined = string.Join("", batch);
                        // If rotation or the append throws, the batch is still cleared below, so
                        // those lines are lost rather than retried.
                        File.AppendAllText(_logPath, combined);
                    }
                    catch 
                    {
                        // Suppress errors to avoid recursion inside logger
                    }
                    batch.Clear();
                }
            }
        }
    }
}
