// Stand-in for the pcsc-sharp library and the PC/SC service (see README): a monitor polls the
// device folder for a card put into or taken out of one reader.
using System;
using System.IO;
using System.Threading;

namespace PCSC
{
    public class MonitorFactory
    {
        public static MonitorFactory Instance { get; } = new MonitorFactory();

        public ISCardMonitor Create(SCardScope scope) => new SCardMonitor();
    }

    public interface ISCardMonitor : IDisposable
    {
        event EventHandler CardInserted;
        event EventHandler CardRemoved;
        event EventHandler<PCSCException> MonitorException;

        void Start(string readerName);
        void Cancel();
    }

    internal class SCardMonitor : ISCardMonitor
    {
        private const int PollInterval = 100;
        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();

        public event EventHandler CardInserted;
        public event EventHandler CardRemoved;
        public event EventHandler<PCSCException> MonitorException;

        /// <summary>
        /// The state at the start counts as known; only changes are raised, from the poll thread.
        /// </summary>
        public void Start(string readerName)
        {
            bool? present = null;
            try { present = IsCardPresent(readerName); }
            catch (PCSCException) { }

            new Thread(() =>
            {
                while (!_cancel.Token.WaitHandle.WaitOne(PollInterval))
                {
                    bool now;
                    try { now = IsCardPresent(readerName); }
                    catch (PCSCException ex)
                    {
                        MonitorException?.Invoke(this, ex);
                        return;
                    }

                    if (present.HasValue && now != present.Value)
                        (now ? CardInserted : CardRemoved)?.Invoke(this, EventArgs.Empty);
                    present = now;
                }
            }) { IsBackground = true }.Start();
        }

        public void Cancel() => _cancel.Cancel();
        public void Dispose() => _cancel.Cancel();

        private static bool IsCardPresent(string readerName)
        {
            var dev = DeviceFolder.FindReader(readerName);
            return dev != null && File.Exists(Path.Combine(dev, "card"));
        }
    }
}
