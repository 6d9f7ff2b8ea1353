/*
 * Brackets work with a started module: it starts the module only if it is not running and stops
 * only what it started, so nested runners leave an outer session running.
 */
using System;

namespace DalleVex.TEDS
{
    public class TedsRunner : IDisposable
    {
        private readonly ITedsDataModule _teds;
        private readonly bool _needsStop;

        public TedsRunner(ITedsDataModule teds)
        {
            _teds = teds;

            if (_teds.IsRunning)
                return;

            _teds.StartTeds();
            _needsStop = true;
        }

        public void Dispose()
        {
            if (_needsStop)
                _teds.StopTeds();
        }
    }
}
