/*
 * Abstract log entry taking lines through printLine; disposing it calls close, so a using block
 * ends the entry.
 */
using System;

namespace GaltaVan.LabAssistant.Devices.Implementations
{
    public abstract class CalibrationLogEntry : IDisposable
    {
        public abstract void printLine(string line);

        public abstract void close();

        void IDisposable.Dispose()
        {
            close();
        }

        protected CalibrationLogEntry()
        {
        }
    }
}
