/*
 * Runs a parameterless delegate on thread-pool threads: once after a delay, then again at the same
 * period when repeating, and also once at construction if asked. Exceptions from the delegate are
 * swallowed, and Dispose makes later ticks return without calling it.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support
{
	//	___________________________________________________________________________________________________________
	public class SOLNOTECTimer : IDisposable
	{
		public delegate void onElapsed ();

		private readonly onElapsed elapsed;
		private readonly Timer timer;
		private volatile bool disposed;

		//	___________________________________________________________________________________________________________
		/// <summary>
		/// Fires after seconds, then again every seconds when repeat. now: also fire once right away.
		/// </summary>
		public SOLNOTECTimer (onElapsed elapsed, int seconds, bool repeat, bool now)
		{
			this.elapsed = elapsed;
			// A negative delay becomes 0. For example, 5 seconds gives 5000 ms. With 0 and repeat,
			// the timer fires once, because a period of 0 turns off repetition.
			long ms = Math.Max (0, seconds) * 1000L;
			timer = new Timer (tick, null, ms, repeat ? ms : Timeout.Infinite);
			if (now)
				ThreadPool.QueueUserWorkItem (tick);
		}

		//	___________________________________________________________________________________________________________
		public void Dispose ()
		{
			// The flag is set first so a tick already queued returns. A tick past the check can
			// still run.
			disposed = true;
			timer.Dispose ();
		}

		//	___________________________________________________________________________________________________________
		private void tick (object state)
		{
			if (disposed)
				return;
			try
			{
				elapsed?.Invoke ();
			}
			catch
			{
			}
		}
	}
}
