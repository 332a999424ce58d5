using System;
using System.Globalization;
using System.Threading;

namespace CYDARIO.Elutator.Utils
{
    /// <summary>
    /// Puts the current thread on the invariant culture until disposed, so that numbers written
    /// to feature files always use '.' as decimal separator.
    /// </summary>
    public sealed class SetPredictableEnvironment : IDisposable
    {
        private readonly CultureInfo previousCulture;

        public SetPredictableEnvironment()
        {
            previousCulture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        }

        public void Dispose()
        {
            Thread.CurrentThread.CurrentCulture = previousCulture;
        }
    }
}
