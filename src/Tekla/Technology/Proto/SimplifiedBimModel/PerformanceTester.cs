using System;
using System.Diagnostics;

namespace Tekla.Technology.Proto.SimplifiedBimModel
{
    /// <summary>
    /// Times the block it is created for and reports the time when disposed.
    /// </summary>
    public sealed class PerformanceTester : IDisposable
    {
        readonly Action<TimeSpan> _report;
        readonly Stopwatch _watch = Stopwatch.StartNew();

        public PerformanceTester(Action<TimeSpan> report)
        {
            _report = report;
        }

        public void Dispose()
        {
            _watch.Stop();
            if (_report != null)
                _report(_watch.Elapsed);
        }
    }
}
