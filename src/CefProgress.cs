using System;
using System.Collections.Generic;
using System.Diagnostics;
#pragma warning disable CA1031
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace OfficeAIWordSetup
{
    /// <summary>
    /// One installer-emitted state record. Every field is optional and
    /// omitted from the wire when unset, so the format can only grow.
    /// </summary>
    sealed class ProgressLine
    {
        public string Phase;
        public string Step;
        /// <summary>
        /// Numeric fields use -1 as unset, and Fields leaves out any that are negative.
        /// </summary>
        public long Done = -1;
        public long Total = -1;
        public long Bps = -1;
        /// <summary>Short, stable source tag, e.g. download-accelerator.</summary>
        public string Src;
        /// <summary>Client-side wait/timeout in milliseconds.</summary>
        public long Wait = -1;
        /// <summary>"ok" / "fail", or null for a phase boundary.</summary>
        public string State;
        public string Round;
        /// <summary>Short, stable failure code, never free-form text.</summary>
        public string Why;
        /// <summary>Non-negative bytes kept across a retry or switch.</summary>
        public long Resume = -1;
        public ProgressLine Clone()
        {
            return (ProgressLine)MemberwiseClone();
        }
        public List<KeyValuePair<string, string>> Fields()
        {
            var f = new List<KeyValuePair<string, string>>();
            Add(f, "phase", Phase);
            Add(f, "step", Step);
            if (Done >= 0) Add(f, "done", Done.ToString(CultureInfo.InvariantCulture));
            if (Total >= 0) Add(f, "total", Total.ToString(CultureInfo.InvariantCulture));
            if (Bps >= 0) Add(f, "bps", Bps.ToString(CultureInfo.InvariantCulture));
            Add(f, "src", Src);
            if (Wait >= 0) Add(f, "wait", Wait.ToString(CultureInfo.InvariantCulture));
            Add(f, "state", State);
            Add(f, "round", Round);
            if (Resume >= 0) Add(f, "resume", Resume.ToString(CultureInfo.InvariantCulture));
            Add(f, "why", Why);
            return f;
        }
        /// <summary>
        /// Null or empty values are dropped, so a field is either present with content or absent.
        /// </summary>
        internal static void Add(List<KeyValuePair<string, string>> fields, string key, string value)
        {
            if (string.IsNullOrEmpty(value)) return;
            // printable ASCII, no spaces or '='. Anything else would
            // corrupt the record, so it degrades to '_' instead.
            var b = new StringBuilder(value.Length);
            foreach (char c in value) b.Append(c > 32 && c < 127 && c != '=' ? c : '_');
            fields.Add(new KeyValuePair<string, string>(key, b.ToString()));
        }
    }
    /// <summary>
    /// Emits progress state records and, as a backup to the stdout pipe,
    /// the same latest record as a key=value file named by the
    /// OFFICEAI_PROGRESS_FILE environment variable.
    ///
    /// A "switch" or a fresh "retry" is recorded as an event, and the
    /// heartbeat emits it again with the latest record until a newer
    /// event supersedes it. Any other record is state: a fast state
    /// change may replace it, and the reader sees the newest state at
    /// poll granularity.
    /// </summary>
    static class CefProgress
    {
        public const string Prefix = "@@OAPROGRESS";
        public const string FileVariable = "OFFICEAI_PROGRESS_FILE";
        internal static int HeartbeatMs = 1000;
        private static readonly object Gate = new object();
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static ProgressLine last;
        private static long lastEmitMs = -1;
        private static int heartbeats;
        private static long evtSeq;
        private static string evtName;
        private static string evtStep;
        private static string evtSrc;
        private static string evtWhy;
        private static long evtResume = -1;
        internal static Action<string> FileWritten { get; set; }
        internal const int ReplaceAttempts = 10;
        internal const int ReplaceRetryMs = 20;
        /// <summary>Milliseconds since the first progress record.</summary>
        public static long ElapsedMs { get { return Clock.ElapsedMilliseconds; } }
        /// <summary>
        /// Age of the newest record, or long.MaxValue when none was emitted.
        /// </summary>
        public static long SinceLastEmitMs
        {
            get
            {
                // lastEmitMs is shared with the heartbeat timer thread, so it is read under the
                // lock.
                lock (Gate) return lastEmitMs < 0 ? long.MaxValue
                    : Clock.ElapsedMilliseconds - lastEmitMs;
            }
        }
        public static void Report(ProgressLine line)
        {
            Emit(line, false);
        }
        /// <summary>
        /// Each record goes to the console with the prefix and is flushed at once, so a piped
        /// reader sees it immediately.
        /// </summary>
        private static void Emit(ProgressLine line, bool heartbeat)
        {
            lock (Gate)
            {
                // Heartbeat re-emissions are not new events; otherwise they would bump evt_seq.
                if (!heartbeat) RecordEvent(line);
                last = line.Clone();
                var fields = line.Fields();
                Console.WriteLine(Prefix + " " + string.Join(" ",
                    fields.Select(f => f.Key + "=" + f.Value)));
                Console.Out.Flush();
                WriteFile(fields);
                lastEmitMs = Clock.ElapsedMilliseconds;
            }
        }
        private static void RecordEvent(ProgressLine line)
        {
            string name = null;
            if (line.State == "fail")
            {
                name = "fail";
            }
            else if (line.Phase == "cef-download")
            {
                if (line.State == "switch") name = "switch";
                else if (line.State == "done") name = "filedone";
                else if (line.State == "retry" && (last == null ||
                         last.State != "retry" || last.Round != line.Round))
                    name = "retry";
                else if (line.Resume >= 0) name = "resume";
            }
            if (name == null) return;
            evtSeq++;
            evtName = name;
            evtStep = line.Step;
            evtSrc = name == "switch" || name == "resume" || name == "filedone"
                ? line.Src : null;
            evtWhy = name == "switch" || name == "retry" ? line.Why : null;
            evtResume = name == "resume" || name == "switch" ? line.Resume : -1;
        }
        /// <summary>
        /// Re-emits the latest record with a terminal state and with its transient wait, why and
        /// resume cleared. It does nothing when no record exists or the state is already set.
        /// </summary>
        public static void Finish(string state)
        {
            lock (Gate)
            {
                if (last == null || last.State == state) return;
                var final = last.Clone();
                final.State = state;
                final.Wait = -1;
                final.Why = null;
                final.Resume = -1;
                // Report takes Gate again; Monitor is re-entrant, so this does not deadlock.
                Report(final);
            }
        }
        /// <summary>
        /// Brackets a blocking step with periodic re-emission of the
        /// latest record, so a quiet step still shows as alive.
        /// </summary>
        public static IDisposable StartHeartbeat()
        {
            return new Heartbeat();
        }
        private sealed class Heartbeat : IDisposable
        {
            private readonly Timer timer;
            private bool active = true;
            public Heartbeat()
            {
                lock (Gate) heartbeats++;
                timer = new Timer(delegate
                {
                    Tick();
                }, null, Math.Max(1, HeartbeatMs / 10), Math.Max(1, HeartbeatMs / 10));
            }
            private void Tick()
            {
                lock (Gate)
                {
                    if (!active || last == null || Clock.ElapsedMilliseconds - lastEmitMs < HeartbeatMs * 3 / 2) return;
                    try { Emit(last, true); } catch (Exception) { }
                }
            }
            public void Dispose()
            {
                lock (Gate)
                {
                    if (!active) return;
                    active = false;
                    heartbeats--;
                    // Once the last nested heartbeat ends, the record is forgotten, so Finish
                    // after that emits nothing.
                    if (heartbeats == 0) last = null;
                }
                timer.Dispose();
            }
        }
        private static void WriteFile(List<KeyValuePair<string, string>> fields)
        {
            string path = Environment.GetEnvironmentVariable(FileVariable);
            if (string.IsNullOrEmpty(path)) return;
            // Written to a .tmp file and then swapped in, so a reader never sees a half-written
            // file.
            string tmp = path + ".tmp";
            try
            {
                var all = new List<KeyValuePair<string, string>>(fields);
                if (evtSeq > 0)
                {
                    ProgressLine.Add(all, "evt_seq", evtSeq.ToString(CultureInfo.InvariantCulture));
                    ProgressLine.Add(all, "evt", evtName);
                    ProgressLine.Add(all, "evt_step", evtStep);
                    ProgressLine.Add(all, "evt_src", evtSrc);
                    ProgressLine.Add(all, "evt_why", evtWhy);
                    if (evtResume >= 0)
                        ProgressLine.Add(all, "evt_resume",
                            evtResume.ToString(CultureInfo.InvariantCulture));
                }
                var text = string.Concat(all.Select(f => f.Key + "=" + f.Value + "\r\n"));
                var hook = FileWritten;
                if (hook != null) hook(text);
                File.WriteAllText(tmp, text, Encoding.ASCII);
                for (int attempt = 1; ; attempt++)
                {
                    try
                    {
                        // File.Replace fails when the target is missing, so the first write moves
                        // the file instead.
                        if (File.Exists(path)) File.Replace(tmp, path, null, true);
                        else File.Move(tmp, path);
                        break;
                    }
                    catch (Exception replaceEx)
                    {
                        // A reader holding the file open causes transient IO or access errors.
                        // These are retried 10 times, 20 ms apart; any other error gives up at
                        // once.
                        if ((!(replaceEx is IOException) &&
                             !(replaceEx is UnauthorizedAccessException)) ||
                            attempt >= ReplaceAttempts) throw;
                        Thread.Sleep(ReplaceRetryMs);
                    }
                }
            }
            catch (Exception)
            {
                // a broken progress file is diagnostics, never a reason
                // to fail the install it is reporting on.
                try { File.Delete(tmp); } catch { }
            }
        }
    }
}
