using System;

namespace Oblatix.ManicTime.Shared.Profiling
{
    /// <summary>
    /// Named timing scopes. No profiler is attached in this program, so a scope records nothing.
    /// </summary>
    public static class Profiler
    {
        public static IDisposable Task(string name)
        {
            return Disposable.Empty;
        }

        public static IDisposable NewTask(string name)
        {
            return Disposable.Empty;
        }
    }
}
