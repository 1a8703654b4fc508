/*
 * Keeps one outgoing TCP connection, optionally wrapped in TLS, and turns it into callbacks:
 * connected, each chunk received, disconnected, bad address and callback errors. Link starts a
 * dedicated background thread that resolves, connects and then stays in the read loop for as long
 * as the connection lasts. TxSend writes from the caller's thread on the stream that the connect
 * thread published. All state is guarded by sync, and a generation counter is captured by every
 * thread and timer. Link, UnLink, Dispose and a drop each bump it, so stale work quits silently.
 * With autoReconnect, a drop or a failed attempt arms a one-shot timer that starts a new attempt.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;

namespace SOLNOTEC.Support
{
	//	___________________________________________________________________________________________________________
	public class SOLNOTECTcp : IDisposable
	{
		public bool							autoReconnect		= false;
		/// <summary>
		/// In seconds; schedule raises anything below 1 to 1.
		/// </summary>
		public int							reconnectDelay		= 30;
		public bool							traceRx				= false;
		public bool							useTls				= false;
		/// <summary>
		/// Name checked in the TLS handshake; when empty, the host given to Link is used.
		/// </summary>
		public string						tlsHost				= string.Empty;
		public Action<string>				onConsole			= null;
		public Action<string, Exception>	onException			= null;
		public Action						onConnected			= null;
		/// <summary>
		/// Called once per successful Read with a fresh array of the bytes read, so TCP chunking
		/// shows through and message boundaries are not kept.
		/// </summary>
		public Action<byte []>				onRx				= null;
		public Action						onDisconnected		= null;
		public Action<Exception>			onInvalidAddress	= null;

		private readonly object				sync				= new object ();
		/// <summary>
		/// Writes are serialised on their own lock, outside sync, so a slow write never holds up
		/// Link, UnLink or the reader.
		/// </summary>
		private readonly object				txLock				= new object ();
		// Bumped by Link, UnLink, Dispose and a dropped connection; work that captured an older
		// value stops without acting.
		private int							generation			= 0;
		private bool						disposed			= false;
		private string						host				= string.Empty;
		private int							port				= 0;
		private TcpClient					client				= null;
		private Stream						stream				= null;
		private Timer						retryTimer			= null;

		//	___________________________________________________________________________________________________________
		/// <summary>
		/// Ends any current connection or attempt without raising onDisconnected, then starts one
		/// connect attempt on a background thread. With wait true, returns only once that first
		/// attempt has ended, connected (after onConnected) or failed.
		/// </summary>
		public void Link (string host, int port, bool wait)
		{
			onConsole?.Invoke ($"...tcp:link, h={host}, p={port}, tls={useTls}");

			// The wait happens after the lock is released, because the connect thread itself needs
			// sync to register its client; waiting inside the lock would deadlock.
			ManualResetEventSlim done = wait ? new ManualResetEventSlim (false) : null;
			lock (sync)
			{
				if (disposed)
					return;
				// The generation is bumped before the old socket is closed, so the old reader
				// wakes up stale and its drop does nothing; this is why onDisconnected is not
				// raised.
				int g = ++generation;
				closeLocked ();
				this.host = host;
				this.port = port;
				start (g, host, port, done);
			}

			if (done != null)
			{
				done.Wait ();
				done.Dispose ();
			}
		}

		public void UnLink ()
		{
			lock (sync)
			{
				// UnLink makes any pending retry, connect or read stale, so nothing reconnects or
				// raises onDisconnected afterwards.
				generation++;
				closeLocked ();
			}
			onConsole?.Invoke ($"...tcp:unlink, h={host}, p={port}");
		}

		public void Dispose ()
		{
			lock (sync)
			{
				if (disposed)
					return;
				disposed = true;
				generation++;
				closeLocked ();
			}
		}

		//	___________________________________________________________________________________________________________
		public bool TxSend (byte [] octets)
		{
			Stream s;
			int g;
			lock (sync)
			{
				// Stream and generation are taken together, so a failing write on a replaced
				// connection calls drop with the old generation, which is then ignored.
				s = stream;
				g = generation;
			}
			// Returns false before the link is up, after a drop and for null; an empty array
			// writes nothing and returns true.
			if ((s == null) || (octets == null))
				return false;

			try
			{
				lock (txLock)
				{
					s.Write (octets, 0, octets.Length);
					s.Flush ();
				}
				return true;
			}
			catch (Exception ex)
			{
				onConsole?.Invoke ($"...tcp:send failed, h={host}, p={port}, m={ex.Message}");
				drop (g);
				return false;
			}
		}

		//	___________________________________________________________________________________________________________
		private void start (int g, string h, int p, ManualResetEventSlim done)
		{
			// A background thread does not keep the process alive when the host exits.
			Thread t = new Thread (() => run (g, h, p, done));
			t.IsBackground = true;
			t.Name = "SOLNOTECTcp";
			t.Start ();
		}

		private void run (int g, string h, int p, ManualResetEventSlim done)
		{
			TcpClient c = null;
			Stream s = null;
			try
			{
				IPAddress [] addresses;
				try
				{
					addresses = Dns.GetHostAddresses (h);
				}
				catch (SocketException ex)
				{
					if (current (g))
					{
						onConsole?.Invoke ($"...tcp:invalid address, h={h}, p={p}, m={ex.Message}");
						call ("onInvalidAddress", () => onInvalidAddress?.Invoke (ex));
					}
					// After a resolve failure the address list stays unknown; failed only clears
					// the client and may schedule a retry with the same generation.
					failed (g);
					return;
				}

				// Each address is tried in turn; the client is registered first so that Link or
				// UnLink can close it while the connect is still pending.
				Exception last = null;
				foreach (IPAddress a in addresses)
				{
					// A closed TcpClient can't be reused, so each address gets a new one of its
					// own family, IPv4 or IPv6.
					c = new TcpClient (a.AddressFamily);
					lock (sync)
					{
						if (g != generation)
						{
							c.Close ();
							return;
						}
						client = c;
					}
					try
					{
						c.Connect (a, p);
						break;
					}
					catch (Exception ex)
					{
						last = ex;
						c.Close ();
						c = null;
					}
				}
				// An empty address list gives HostNotFound; otherwise the error of the last
				// address tried goes to the outer catch.
				if (c == null)
					throw last ?? new SocketException ((int) SocketError.HostNotFound);

				s = c.GetStream ();
				if (useTls)
				{
					// With leaveInnerStreamOpen false, disposing the SslStream also disposes the
					// network stream; the certificate gets the framework's default validation.
					SslStream ssl = new SslStream (s, false);
					s = ssl;
					ssl.AuthenticateAsClient (string.IsNullOrEmpty (tlsHost) ? h : tlsHost);
				}

				// The stream is published only after the handshake, so TxSend sees null until then
				// and never writes plain bytes on a TLS link.
				lock (sync)
				{
					if (g != generation)
					{
						s.Dispose ();
						c.Close ();
						return;
					}
					stream = s;
				}
				onConsole?.Invoke ($"...tcp:connected, h={h}, p={p}, tls={useTls}");
				// onConnected runs before done is set and before reading starts, so Link with wait
				// returns after it; incoming data waits in the socket buffer meanwhile.
				call ("onConnected", onConnected);
			}
			catch (Exception ex)
			{
				if (current (g))
					onConsole?.Invoke ($"...tcp:connect failed, h={h}, p={p}, m={ex.Message}");
				s?.Dispose ();
				c?.Close ();
				failed (g);
				return;
			}
			finally
			{
				// This runs on every path, including the stale returns and failures, so a waiting
				// Link never hangs.
				done?.Set ();
			}

			read (g, s);
		}

		private void read (int g, Stream s)
		{
			byte [] buffer = new byte [4096];
			string reason = "closed by peer";
			while (true)
			{
				int n;
				try
				{
					n = s.Read (buffer, 0, buffer.Length);
				}
				catch (Exception ex)
				{
					// A read error is handled like end of stream, and its message becomes the
					// logged reason.
					reason = ex.Message;
					n = 0;
				}
				// Checked after each read, so data that arrives after UnLink or a new Link is not
				// delivered.
				if ((n <= 0) || !current (g))
					break;

				byte [] octets = new byte [n];
				Buffer.BlockCopy (buffer, 0, octets, 0, n);
				if (traceRx)
					onConsole?.Invoke ($"...tcp:rx, n={n}, d={BitConverter.ToString (octets).Replace ('-', ' ')}");
				call ("onRx", () => onRx?.Invoke (octets));
			}

			if (current (g))
				onConsole?.Invoke ($"...tcp:read ended, h={host}, p={port}, r={reason}");
			drop (g);
		}

		//	___________________________________________________________________________________________________________
		private void drop (int g)
		{
			lock (sync)
			{
				if (disposed || (g != generation))
					return;
				// Reader and writer may both call drop for one connection; only the first gets
				// through. For example, a failed send with g=5 moves the generation to 6, and the
				// reader's later drop(5) returns.
				g = ++generation;
				closeLocked ();
			}
			onConsole?.Invoke ($"...tcp:disconnected, h={host}, p={port}");
			call ("onDisconnected", onDisconnected);
			// If onDisconnected called Link or UnLink, the generation has moved on and schedule
			// does nothing.
			if (autoReconnect)
				schedule (g);
		}

		private void failed (int g)
		{
			lock (sync)
			{
				if (disposed || (g != generation))
					return;
				client = null;
			}
			if (autoReconnect)
				schedule (g);
		}

		private void schedule (int g)
		{
			// For example, reconnectDelay 30 arms a 30000 ms one-shot timer; 0 or a negative value
			// gives 1000 ms.
			int delay = Math.Max (1, reconnectDelay);
			lock (sync)
			{
				if (disposed || (g != generation))
					return;
				// Only one retry is pending at a time.
				retryTimer?.Dispose ();
				retryTimer = new Timer (_ => retry (g), null, delay * 1000, Timeout.Infinite);
			}
			onConsole?.Invoke ($"...tcp:retry in {delay} s, h={host}, p={port}");
		}

		private void retry (int g)
		{
			lock (sync)
			{
				if (disposed || (g != generation))
					return;
				retryTimer?.Dispose ();
				retryTimer = null;
				// The retry reuses the same generation and the host and port last given to Link.
				start (g, host, port, null);
			}
		}

		//	___________________________________________________________________________________________________________
		private bool current (int g)
		{
			lock (sync)
			{
				return !disposed && (g == generation);
			}
		}

		/// <summary>
		/// Callers must hold sync.
		/// </summary>
		private void closeLocked ()
		{
			retryTimer?.Dispose ();
			retryTimer = null;

			// The socket is closed first so that a blocked read or connect returns at once.
			try { client?.Close (); } catch { }
			try { stream?.Dispose (); } catch { }
			client = null;
			stream = null;
		}

		private void call (string where, Action a)
		{
			try
			{
				// A throwing callback is reported to onException instead of ending the connect or
				// read thread.
				a?.Invoke ();
			}
			catch (Exception ex)
			{
				onException?.Invoke ("SOLNOTECTcp:" + where, ex);
			}
		}
	}
}
