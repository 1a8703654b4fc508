/*
 * Speaks the client side of MQTT over a byte transport that it does not own. transportOpened sends
 * CONNECT, transportReceived splits incoming bytes into packets, and a CONNACK with code 0 sets
 * ready, which Publish requires. Incoming bytes build up in buffer until a whole packet is there,
 * so packets may arrive split or joined. sync guards buffer, send, closed, disposed and packetId;
 * callbacks run after it is released, each wrapped so that an exception goes to onException.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SOLNOTEC.Support
{
	//	___________________________________________________________________________________________________________
	/// <summary>
	/// MQTT 3.1.1 publishing client over a transport handed in by LinkTransport: clean session,
	/// keep-alive 0, QoS 0 or 1.
	/// </summary>
	public class SOLNOTECMqtt : IDisposable
	{
		public Action<string>				onConsole			= null;
		public Action<string, Exception>	onException			= null;
		public Action						onReady				= null;
		public Action<string>				onRefused			= null;
		public Action<string>				onClosed			= null;
		public string						clientId			= string.Empty;
		public string						username			= string.Empty;
		public string						password			= string.Empty;

		private readonly object				sync				= new object ();
		private readonly List<byte>			buffer				= new List<byte> ();
		private Func<byte [], bool>			send				= null;
		private Action						closed				= null;
		private volatile bool				ready				= false;
		private bool						disposed			= false;
		private int							packetId			= 0;

		public bool isReady { get { return ready; } }

		//	___________________________________________________________________________________________________________
		public void LinkTransport (Func<byte [], bool> send, Action closed)
		{
			lock (sync)
			{
				this.send = send;
				this.closed = closed;
				// A new transport starts unready with an empty buffer; only an accepted CONNACK
				// sets ready again.
				ready = false;
				buffer.Clear ();
			}
		}

		public void transportOpened ()
		{
			try
			{
				Func<byte [], bool> s;
				List<byte> body = new List<byte> { 0x00, 0x04, (byte) 'M', (byte) 'Q', (byte) 'T', (byte) 'T', 0x04, 0x02, 0x00, 0x00 };
				lock (sync)
				{
					if (disposed)
						return;
					ready = false;
					buffer.Clear ();
					s = send;
				}

				// A password is only sent with a user name, as 3.1.1 requires.
				bool hasUser = !string.IsNullOrEmpty (username);
				bool hasPassword = hasUser && !string.IsNullOrEmpty (password);
				// Index 7 of body is the connect flags byte: a user name adds 0x80 and a password
				// adds 0x40 to the clean session bit 0x02, so both together give 0xC2.
				body [7] |= (byte) ((hasUser ? 0x80 : 0) | (hasPassword ? 0x40 : 0));
				// The payload order is fixed by the protocol: client id, then user name, then
				// password.
				putString (body, clientId);
				if (hasUser)
					putString (body, username);
				if (hasPassword)
					putString (body, password);

				onConsole?.Invoke ($"...mqtt:connect, c={clientId}, u={username}");
				// A null transport, or a send that returns false, leaves ready false, so Publish
				// keeps refusing.
				if ((s == null) || !s (packet (0x10, body)))
					onConsole?.Invoke ("...mqtt:connect not sent");
			}
			catch (Exception ex)
			{
				onException?.Invoke ("SOLNOTECMqtt:transportOpened", ex);
			}
		}

		public void transportReceived (byte [] octets)
		{
			try
			{
				lock (sync)
				{
					if (disposed || (octets == null))
						return;
					buffer.AddRange (octets);
				}

				int type;
				byte [] body;
				// Handles every complete packet in the buffer; a partial one waits for the next
				// call.
				while (next (out type, out body))
					handle (type, body);
			}
			catch (Exception ex)
			{
				onException?.Invoke ("SOLNOTECMqtt:transportReceived", ex);
			}
		}

		public void transportClosed (string reason)
		{
			Action c;
			lock (sync)
			{
				if (disposed)
					return;
				ready = false;
				buffer.Clear ();
				c = closed;
			}
			onConsole?.Invoke ($"...mqtt:closed, r={reason}");
			// onClosed runs before the closed action handed in by LinkTransport.
			call ("onClosed", () => onClosed?.Invoke (reason));
			call ("closed", c);
		}

		//	___________________________________________________________________________________________________________
		public bool Publish (string topic, string message, int qos, bool retain)
		{
			try
			{
				Func<byte [], bool> s;
				int id = 0;
				lock (sync)
				{
					// Nothing is published before the broker accepts CONNECT, or after
					// transportClosed or Dispose.
					if (!ready || (send == null))
						return false;
					s = send;
					if (qos > 0)
					{
						// Ids run from 1 to 65535 and then wrap: 65535 % 65535 + 1 gives 1, so 0
						// is never used.
						packetId = (packetId % 65535) + 1;
						id = packetId;
					}
				}

				List<byte> body = new List<byte> ();
				putString (body, topic);
				if (qos > 0)
				{
					body.Add ((byte) (id >> 8));
					body.Add ((byte) id);
				}
				body.AddRange (Encoding.UTF8.GetBytes (message ?? string.Empty));

				// 0x30 is PUBLISH. Any qos above 0 sets only the QoS 1 bit 0x02, so qos 2 is sent
				// as 1, and retain adds 0x01.
				byte header = (byte) (0x30 | (qos > 0 ? 0x02 : 0x00) | (retain ? 0x01 : 0x00));
				onConsole?.Invoke ($"...mqtt:publish, t={topic}, q={(qos > 0 ? 1 : 0)}, r={retain}, id={id}");
				return s (packet (header, body));
			}
			catch (Exception ex)
			{
				onException?.Invoke ("SOLNOTECMqtt:Publish", ex);
				return false;
			}
		}

		public void Dispose ()
		{
			Func<byte [], bool> s;
			bool wasReady;
			lock (sync)
			{
				if (disposed)
					return;
				disposed = true;
				// DISCONNECT is sent only when a session was up, and it is sent outside the lock.
				wasReady = ready;
				ready = false;
				s = send;
				send = null;
				closed = null;
				buffer.Clear ();
			}
			if (wasReady && (s != null))
				call ("disconnect", () => s (new byte [] { 0xE0, 0x00 }));
		}

		//	___________________________________________________________________________________________________________
		private bool next (out int type, out byte [] body)
		{
			type = 0;
			body = null;
			lock (sync)
			{
				if (disposed)
					return false;

				// The remaining length takes 1 to 4 bytes, 7 bits each, least significant first.
				int length = 0, shift = 0, i = 1;
				while (true)
				{
					if (i >= buffer.Count)
						return false;
					byte b = buffer [i++];
					// For example, bytes 0xC1 0x02 give 0x41 + (2 << 7) = 65 + 256 = 321, and i
					// ends at 3.
					length |= (b & 0x7F) << shift;
					if ((b & 0x80) == 0)
						break;
					shift += 7;
					// A fifth length byte is malformed; the buffer is dropped because no later
					// packet boundary can be found.
					if (shift > 21)
					{
						buffer.Clear ();
						throw new FormatException ("malformed remaining length");
					}
				}
				// An incomplete packet stays in buffer untouched.
				if (buffer.Count < i + length)
					return false;

				type = buffer [0] >> 4;
				body = buffer.GetRange (i, length).ToArray ();
				buffer.RemoveRange (0, i + length);
				return true;
			}
		}

		private void handle (int type, byte [] body)
		{
			// Type 2 is CONNACK, whose second byte is the return code, and type 4 is PUBACK, which
			// carries the packet id; other types are ignored.
			if ((type == 2) && (body.Length >= 2))
			{
				int code = body [1];
				lock (sync)
				{
					if (disposed)
						return;
					ready = code == 0;
				}
				if (code == 0)
				{
					onConsole?.Invoke ("...mqtt:ready");
					call ("onReady", onReady);
				}
				else
				{
					string reason = $"{refusal (code)}, rc={code}";
					onConsole?.Invoke ($"...mqtt:refused, r={reason}");
					call ("onRefused", () => onRefused?.Invoke (reason));
				}
			}
			else if ((type == 4) && (body.Length >= 2))
			{
				onConsole?.Invoke ($"...mqtt:puback, id={(body [0] << 8) | body [1]}");
			}
		}

		private static string refusal (int code)
		{
			switch (code)
			{
				case 1:		return "unacceptable protocol version";
				case 2:		return "identifier rejected";
				case 3:		return "server unavailable";
				case 4:		return "bad user name or password";
				case 5:		return "not authorized";
				default:	return "refused";
			}
		}

		//	___________________________________________________________________________________________________________
		private static void putString (List<byte> body, string s)
		{
			byte [] octets = Encoding.UTF8.GetBytes (s ?? string.Empty);
			body.Add ((byte) (octets.Length >> 8));
			body.Add ((byte) octets.Length);
			body.AddRange (octets);
		}

		private static byte [] packet (byte header, List<byte> body)
		{
			// The capacity covers the header byte and up to four length bytes.
			List<byte> outp = new List<byte> (body.Count + 5) { header };
			int length = body.Count;
			do
			{
				byte b = (byte) (length & 0x7F);
				length >>= 7;
				// The low 7 bits go first, with the high bit set while more bytes follow: a length
				// of 200 encodes as 0xC8 0x01.
				outp.Add ((byte) (length > 0 ? b | 0x80 : b));
			}
			while (length > 0);
			outp.AddRange (body);
			return outp.ToArray ();
		}

		private void call (string where, Action a)
		{
			try
			{
				a?.Invoke ();
			}
			catch (Exception ex)
			{
				onException?.Invoke ("SOLNOTECMqtt:" + where, ex);
			}
		}
	}
}
