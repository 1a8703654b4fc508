using System;
using System.Collections.Generic;
using System.Threading;

namespace SOLNOTEC.Support
{
	//	___________________________________________________________________________________________________________
	public class PCQueue<T> : IDisposable
	{
		public Action<T> onDequeued;
		public Action<string, Exception> onException;

		private readonly Queue<T> items = new Queue<T> ();
		private readonly string name;
		private readonly int capacity;
		private readonly object ambient;
		private readonly Thread worker;
		private bool stopped;

		//	___________________________________________________________________________________________________________
		public PCQueue (string name, ThreadPriority priority, int capacity)
		{
			this.name = name;
			this.capacity = capacity;
			// The worker runs with the ambient scope the constructing thread has now.
			ambient = SOLNOTECPolling.ambient;
			worker = new Thread (work) { Name = name, Priority = priority, IsBackground = true };
			worker.Start ();
		}

		//	___________________________________________________________________________________________________________
		public bool TryEnqueue (T item)
		{
			lock (items)
			{
				if (stopped || (items.Count >= capacity))
					return false;
				items.Enqueue (item);
				Monitor.Pulse (items);
				return true;
			}
		}

		public bool TryTake (out T item)
		{
			lock (items)
			{
				bool any = items.Count > 0;
				item = any ? items.Dequeue () : default (T);
				return any;
			}
		}

		//	___________________________________________________________________________________________________________
		/// <summary>
		/// Ends the worker after the item in hand; items still waiting are dropped. wait: block until
		/// the worker has ended, unless called from the worker itself.
		/// </summary>
		public void Stop (bool wait)
		{
			lock (items)
			{
				stopped = true;
				items.Clear ();
				Monitor.PulseAll (items);
			}
			if (wait && (Thread.CurrentThread != worker))
				worker.Join ();
		}

		/// <summary>Stops and waits for the item in hand, so nothing runs afterwards.</summary>
		public void Dispose ()
		{
			Stop (true);
		}

		//	___________________________________________________________________________________________________________
		private void work ()
		{
			SOLNOTECPolling.ambient = ambient;
			while (true)
			{
				T item;
				lock (items)
				{
					while (!stopped && (items.Count == 0))
						Monitor.Wait (items);
					if (stopped)
						return;
					item = items.Dequeue ();
				}

				try
				{
					onDequeued?.Invoke (item);
				}
				catch (Exception ex)
				{
					// A throwing handler must not end the worker thread, which would end the process.
					try
					{
						onException?.Invoke (name, ex);
					}
					catch
					{
					}
				}
			}
		}
	}
}
