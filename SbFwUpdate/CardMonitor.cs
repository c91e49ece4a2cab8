using System;
using PCSC;

namespace SbFwUpdate
{
	/// <summary>
	/// Watches one reader: Attached when a card is inserted, Detached when it is removed, Error
	/// when the smart card service fails. The events come from the monitor's thread.
	/// </summary>
	class CardMonitor : IDisposable
	{
		private readonly ISCardMonitor _monitor = MonitorFactory.Instance.Create(SCardScope.System);

		private CardMonitor()
		{
			_monitor.CardInserted += (sender, e) => Attached?.Invoke(this, EventArgs.Empty);
			_monitor.CardRemoved += (sender, e) => Detached?.Invoke(this, EventArgs.Empty);
			_monitor.MonitorException += (sender, ex) => Error?.Invoke(this, new MonitorErrorEventArgs(ex.SCardError));
		}

		public event EventHandler Attached;
		public event EventHandler Detached;
		public event EventHandler<MonitorErrorEventArgs> Error;

		public static CardMonitor Monitor(string readerName)
		{
			var monitor = new CardMonitor();
			monitor._monitor.Start(readerName);
			return monitor;
		}

		public void Cancel() => _monitor.Cancel();

		public void Dispose() => _monitor.Dispose();
	}
}
