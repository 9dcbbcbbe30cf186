/*
 * Appends support events as JSON lines to one file, or to an in-memory list when no folder is
 * given, and returns them sorted for the support bundle. Steps time an action from their creation
 * and write at most one event, on whichever of Ok, Fail, Refused or Dispose comes first.
 */
#nullable enable
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using CalneRel.Core.Support;

namespace CalneRel.Services.Support;

/// <summary>
/// Support events as JSON lines (<see cref="SupportEvent"/>) in <c>support-events.jsonl</c> under the
/// given folder; with no folder they are kept in memory for this run only.
/// </summary>
public sealed class SupportEventLog : ISupportEventLog
{
    private const string FileName = "support-events.jsonl";
    private readonly object _gate = new();
    private readonly string? _path;
    private readonly List<string> _memory = new();

    public SupportEventLog(string? dir)
    {
        // A null, empty or whitespace folder selects memory mode for the life of this instance.
        _path = string.IsNullOrWhiteSpace(dir) ? null : Path.Combine(dir, FileName);
    }

    public void Record(string component, string phase, string outcome, string? code = null,
        long? durationMs = null, string? correlationId = null, string? fingerprint = null)
    {
        // Serialization happens outside the lock; only the append holds _gate.
        var line = JsonSerializer.Serialize(new SupportEvent
        {
            AtUtc = SupportEvidenceRedactor.Utc(DateTime.UtcNow),
            Component = component,
            Phase = phase,
            Outcome = outcome,
            DurationMs = durationMs,
            Code = code,
            CorrelationId = correlationId,
            Fingerprint = fingerprint,
        });
        try
        {
            lock (_gate)
            {
                if (_path is null)
                {
                    _memory.Add(line);
                    return;
                }
                // The folder is recreated on each write, so a deleted folder does not stop
                // logging.
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.AppendAllText(_path, line + "\n", new UTF8Encoding(false));
            }
        }
        catch
        {
            // The support log never breaks the action it describes.
        }
    }

    public ISupportStep Step(string component, string phase, string? correlationId = null) =>
        new SupportStep(this, component, phase, correlationId);

    public byte[] ReadForBundle()
    {
        List<string> lines;
        lock (_gate)
        {
            // Memory lines are copied under the lock so later records cannot change the list being
            // sorted; blank lines are dropped from the file.
            lines = _path is null
                ? new List<string>(_memory)
                : File.Exists(_path) ? File.ReadAllLines(_path).Where(l => l.Length > 0).ToList() : new List<string>();
        }
        // Sorted by the timestamp each line begins with, so the bundle reads in time order.
        lines.Sort(StringComparer.Ordinal);
        // An empty log yields zero bytes; otherwise every line, the last one included, ends with a
        // newline.
        return new UTF8Encoding(false).GetBytes(lines.Count == 0 ? "" : string.Join("\n", lines) + "\n");
    }

    private sealed class SupportStep : ISupportStep
    {
        private readonly SupportEventLog _log;
        private readonly string _component;
        private readonly string _phase;
        private readonly string? _correlationId;
        /// <summary>
        /// The stopwatch starts when the step is created, so DurationMs covers the time from Step
        /// to the first ending call.
        /// </summary>
        private readonly Stopwatch _watch = Stopwatch.StartNew();
        private bool _done;

        public SupportStep(SupportEventLog log, string component, string phase, string? correlationId)
        {
            _log = log;
            _component = component;
            _phase = phase;
            _correlationId = correlationId;
        }

        public void Ok(string? code = null) => End("Ok", code, null);

        public void Fail(string? code = null, string? fingerprint = null) => End("Fail", code, fingerprint);

        public void Refused(string? code = null) => End("Refused", code, null);

        /// <summary>
        /// Disposing a step that already ended adds nothing; one left unfinished is recorded as
        /// DidNotComplete.
        /// </summary>
        public void Dispose() => End("DidNotComplete", null, null);

        private void End(string outcome, string? code, string? fingerprint)
        {
            if (_done) return;
            _done = true;
            _log.Record(_component, _phase, outcome, code, _watch.ElapsedMilliseconds, _correlationId, fingerprint);
        }
    }
}
