/*
 * Turns PEM text into an X509Certificate2 that carries its RSA private key, runs a repeating poll
 * with retry backoff and per-scope work queues, and reads and writes the protobuf wire format. For
 * the certificate, the PEM armor is stripped to DER, the key's ASN.1 is walked with a small
 * forward-only DER reader, and the resulting RSAParameters are bound to the certificate. Each
 * poller keeps its timer state under its own lock and tags every armed timer with a version
 * number, so ticks from a replaced timer are ignored. Low-priority polls go through a queue that
 * is shared by every poller with the same scope object. The proto reader groups decoded values by
 * field number in wire order, and the writer appends encoded fields to a growing buffer.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Support
{
  public static partial class SOLNOTECPem
  {
    /// <summary>
    /// Returns null after passing any exception to onException, so a caller tests the result
    /// instead of catching.
    /// </summary>
    public static X509Certificate2 certificate(string certificatePem, string privateKeyPem, Action<string> onConsole = null, Action<string, Exception> onException = null)
    {
      if (onConsole != null) onConsole("certificate");

      try
      {
        // der throws FormatException when the boundaries are missing, and the catch below turns
        // that into a null result.
        var certificateBytes = der(certificatePem, "CERTIFICATE");
        var rsaParameters = rsaKey(privateKeyPem);

        // When the RuntimeFeature type resolves, the key is bound through the reflection path and
        // the rest of this method is skipped.
        if (Type.GetType("System.Runtime.CompilerServices.RuntimeFeature", false)!=null) return fullFramework(certificateBytes, rsaParameters, onConsole);

        var certificate = new X509Certificate2(certificateBytes);

        // The key container is named after the certificate thumbprint, so loading the same
        // certificate again reuses the same container.
        var rsa = new RSACryptoServiceProvider(new CspParameters { KeyContainerName = "Keystore-" + certificate.Thumbprint });

        rsa.PersistKeyInCsp = true;
        rsa.ImportParameters(rsaParameters);

        certificate.PrivateKey = rsa;

        return certificate;
      }
      catch (Exception e)
      {
        if (onException != null) onException("certificate", e);

        return null;
      }
    }

    private static X509Certificate2 fullFramework(byte[] certificateBytes, RSAParameters parameters, Action<string> onConsole)
    {
      // netstandard2.0 lacks CopyWithPrivateKey, so it is reached by reflection through the type
      // System.Core forwards. It returns a copy of the certificate bound to the key.
      var net = System.Reflection.Assembly.Load("System.Core");
      // throwOnError is true, so a missing type throws here, and certificate reports it and
      // returns null.
      var extensions = net.GetType("System.Security.Cryptography.X509Certificates.RSACertificateExtensions", true);
      var rsa = RSA.Create();

      rsa.ImportParameters(parameters);

      // The copy returned by CopyWithPrivateKey is the one that holds the key. The certificate
      // built from the bytes only serves as its source.
      var certificate = (X509Certificate2)extensions.GetMethod("CopyWithPrivateKey", new[] { typeof(X509Certificate2), typeof(RSA) }).Invoke(null, new object[] { new X509Certificate2(certificateBytes), rsa });

      if (onConsole != null) onConsole(string.Format("x509: Subject={0}, HasPrivateKey={1}", certificate.Subject, certificate.HasPrivateKey));

      return certificate;
    }

    /// <summary>
    /// Decodes the base64 between the first BEGIN header for the label and the next END footer. Any
    /// text before or after them is ignored.
    /// </summary>
    public static byte[] der(string pem, string label)
    {
      var header = "-----BEGIN " + label + "-----";
      var footer = "-----END " + label + "-----";
      // A null pem is searched as empty text, so it gives FormatException rather than
      // NullReferenceException.
      var start = (pem ?? string.Empty).IndexOf(header, StringComparison.Ordinal);
      // The footer search starts at the header, so an END line that appears before BEGIN never
      // matches.
      var end = start < 0 ? -1 : pem.IndexOf(footer, start, StringComparison.Ordinal);

      if (start < 0 || end < 0) throw new FormatException("malformed PEM: missing " + label + " boundaries");

      return Convert.FromBase64String(pem.Substring(start + header.Length, end - start - header.Length).Replace("\r", string.Empty).Replace("\n", string.Empty).Replace("\t", string.Empty));
    }

    public static RSAParameters rsaKey(string pem)
    {
      // PKCS#1 "RSA PRIVATE KEY" or PKCS#8 "PRIVATE KEY" -> RSAParameters;
      // PKCS#8 wraps the PKCS#1 form as an opaque OCTET STRING
      byte[] der;

      // A PKCS#1 key is decoded directly. Any other text must hold a PKCS#8 block, or der throws.
      if ((pem ?? string.Empty).Contains("RSA PRIVATE KEY")) der = SOLNOTECPem.der(pem, "RSA PRIVATE KEY");
      else
      {
        var wrapper = new DerReader(SOLNOTECPem.der(pem, "PRIVATE KEY"));

        // PKCS#8 PrivateKeyInfo: enter the outer SEQUENCE, drop the version INTEGER, skip the
        // whole AlgorithmIdentifier, then take the OCTET STRING (tag 4) that holds the PKCS#1 key.
        wrapper.seq(0x30);
        wrapper.bytes();
        wrapper.skip();
        der = wrapper.read(4);
      }

      var reader = new DerReader(der);

      // RSAPrivateKey is a SEQUENCE that starts with a version INTEGER, which is read and
      // discarded.
      reader.seq(0x30);
      reader.bytes();

      // PKCS#1 fixes this order: modulus, public exponent, private exponent, prime1, prime2,
      // exponent1, exponent2 and coefficient.
      byte[] modulus = reader.bytes(); 
      var exponent = reader.bytes();
      var d = reader.bytes();
      var p = reader.bytes();
      var q = reader.bytes();
      var dp = reader.bytes();
      var dq = reader.bytes();
      var inverseQ = reader.bytes();
      // RSAParameters wants D as long as the modulus and the CRT values half as long. DER drops
      // leading zero bytes, so short values are padded back. bytes() has dropped the sign byte, so
      // a 2048-bit key gives a 256-byte modulus and a halfLength of 128.
      var halfLength = (modulus.Length + 1) / 2;

      return new RSAParameters
      {
        Modulus = modulus,
        Exponent = exponent,
        D = SOLNOTECPem.leftPad(d, modulus.Length),
        P = SOLNOTECPem.leftPad(p, halfLength),
        Q = SOLNOTECPem.leftPad(q, halfLength),
        DP = SOLNOTECPem.leftPad(dp, halfLength),
        DQ = SOLNOTECPem.leftPad(dq, halfLength),
        InverseQ = SOLNOTECPem.leftPad(inverseQ, halfLength)
      };
    }

    /// <summary>
    /// Returns the same array when it is already long enough, without copying or truncating it.
    /// Otherwise the value is right-aligned in a zero-filled array; for example, [05 06] padded to
    /// 4 gives [00 00 05 06].
    /// </summary>
    private static byte[] leftPad(byte[] value, int length)
    {
      if (value.Length >= length) return value;

      var padded = new byte[length];

      Buffer.BlockCopy(value, 0, padded, length - value.Length, value.Length);

      return padded;
    }

    private sealed partial class DerReader
    {
      /// <summary>
      /// offset is the read cursor. It only moves forward, and each call leaves it just past what
      /// it consumed.
      /// </summary>
      private readonly byte[] data;
      private int offset;

      public DerReader(byte[] value)
      {
        data = value;
      }
    }
  }
  public static partial class SOLNOTECPem
  {
    private sealed partial class DerReader
    {
      /// <summary>
      /// Reads a header with this tag and enters it; the next read is its first content byte.
      /// </summary>
      public void seq(int tag)
      {
        // Only the header is consumed, so the reads that follow walk the children of the entered
        // element.
        header(tag);
      }

      /// <summary>
      /// Reads an INTEGER and drops its leading 0x00 sign byte, as RSAParameters expects.
      /// </summary>
      public byte[] bytes()
      {
        // Tag 2 is INTEGER.
        var value = read(2);

        // A lone 0x00 is kept so that zero stays one byte long. Only one leading zero byte is
        // removed, for example [00 80 01] becomes [80 01].
        if (value.Length < 2 || value[0] != 0) return value;

        var unsigned = new byte[value.Length - 1];

        Buffer.BlockCopy(value, 1, unsigned, 0, unsigned.Length);

        return unsigned;
      }

      public void skip()
      {
        // The length is read first: in offset += header(-1) the old offset would be used.
        var length = header(-1);

        offset += length;
      }

      public byte[] read(int tag)
      {
        // Any tag mismatch or bad length throws before anything is copied.
        var length = header(tag);
        var value = new byte[length];

        Buffer.BlockCopy(data, offset, value, 0, length);
        offset += length;

        return value;
      }

      /// <summary>
      /// Reads tag and length (short or long form) and returns the length. A tag below zero
      /// matches any tag.
      /// </summary>
      private int header(int tag)
      {
        // A header needs at least a tag byte and one length byte.
        if (offset + 2 > data.Length) throw new FormatException("DER: truncated header");
        if (tag >= 0 && data[offset] != tag) throw new FormatException(string.Format("DER: expected tag 0x{0:X2}, found 0x{1:X2}", tag, data[offset]));

        offset++;

        // Short form: a first length byte below 0x80 is the length itself.
        long length = data[offset++];

        if (length > 0x7F)
        {
          // Long form: the low seven bits give how many length bytes follow. Only 1 to 4 are
          // accepted, and 0 (indefinite length) is rejected.
          var count = (int)length & 0x7F;

          if (count == 0 || count > 4 || offset + count > data.Length) throw new FormatException("DER: bad length");

          length = 0;

          // Big-endian accumulation in a long, so four 0xFF bytes cannot overflow. For example, 82
          // 01 00 gives 256.
          for (var i = 0; i < count; i++) length = (length << 8) | data[offset++];
        }

        // After this bound check the length is at most data.Length, so the cast to int cannot lose
        // bits.
        if (length > data.Length - offset) throw new FormatException("DER: length runs past the data");

        return (int)length;
      }
    }
  }
  public partial class SOLNOTECPolling : IDisposable
  {
    /// <summary>
    /// One per scope key and shared by all pollers with that key. busy and startedTick are written
    /// by onDequeued and read by recover.
    /// </summary>
    private sealed class ScopeState
    {
      public PCQueue<Action> queue;
      public int busy;
      public int startedTick;
    }

    private sealed partial class ScopeHolder
    {
      /// <summary>
      /// Holds the state so the queue's dequeue callback, bound before the state is published, can
      /// reach it.
      /// </summary>
      public ScopeState scopeState;
    }

    private sealed partial class TimerContext
    {
      /// <summary>
      /// generation records the version at arm time. fire drops the tick if disarm has changed the
      /// version since then.
      /// </summary>
      public SOLNOTECPolling owner;
      public int generation;
    }

    /// <summary>
    /// The per-thread current scope. execute sets it around onTimedout, and a new poller takes it
    /// as its default scope.
    /// </summary>
    [ThreadStatic]
    public static object ambient;

    /// <summary>
    /// How long a queued poll may stay busy, in seconds, before recover replaces its queue.
    /// </summary>
    public static int stuckSeconds = 300;
    /// <summary>
    /// process guards pool and released. sharedKey is the one key used for null and released
    /// scopes.
    /// </summary>
    private static readonly object process = new object();
    private static readonly object sharedKey = new object();
    private static readonly Dictionary<object, ScopeState> pool = new Dictionary<object, ScopeState>();
    /// <summary>
    /// A weak table, so marking a scope released does not keep it alive. The stored value is not
    /// read.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, object> released = new System.Runtime.CompilerServices.ConditionalWeakTable<object, object>();
    /// <summary>
    /// guard protects timer, version, seconds, current and attempts. fire reads version without it,
    /// using a volatile read.
    /// </summary>
    private readonly object guard = new object();
    private SOLNOTECTimer timer;
    private int version;
    /// <summary>
    /// running is 1 while a poll is claimed. rerun records an explicit request that arrived during
    /// that time.
    /// </summary>
    private int running;
    private int rerun;
    /// <summary>
    /// seconds is the requested interval, where zero or less means no timer of its own. current is
    /// the delay last passed to arm, and attempts counts consecutive failures up to 16.
    /// </summary>
    private int seconds;
    private int current;
    private int attempts;
    private volatile bool active;
    public int backoffMaximum = 300;
    public bool lowPriority = true;
    public int minimum = 30;
    public Action onTimedout;
    public Action<string> onConsole;
    public Action<string, Exception> onException;
    /// <summary>
    /// Captured from the constructing thread's ambient value when the object is created.
    /// </summary>
    public object scope = ambient;

    public SOLNOTECPolling()
    {
    }

    public void Start(int seconds)
    {
      if (onConsole != null) onConsole(string.Format("Start({0})", seconds));

      // Positive values under minimum are raised to it (Start(10) with minimum 30 arms 30). Zero
      // or less is kept as it is.
      if (seconds > 0 && seconds < minimum) seconds = minimum;

      lock (guard)
      {
        // Start(0) on an active poller that has failures keeps its failure count and arms with
        // backoff instead of resetting it.
        var resume = active && seconds <= 0 && attempts > 0;

        this.seconds = seconds;
        active = true;

        if (!resume) attempts = 0;

        // arm with 0 leaves no timer, so Start(0) without failures only polls when PollNow is
        // called.
        arm(resume ? backoff() : seconds);
      }
    }

    public void Stop()
    {
      if (onConsole != null) onConsole("Stop()");

      lock (guard)
      {
        // Clearing active makes later attempt and execute calls do nothing. disarm changes the
        // version, so a tick already in flight is ignored.
        active = false;
        disarm();
      }

      // Drops any queued rerun request so that none runs after Stop.
      Volatile.Write(ref rerun, 0);
    }

    public void Dispose()
    {
      if (onConsole != null) onConsole("Dispose()");

      // Only stops. A later Start can make the instance active again.
      Stop();
    }

    public void PollNow()
    {
      if (onConsole != null) onConsole("PollNow()");

      lock (guard)
      {
        // An inactive poller ignores the request.
        if (!active) return;

        // Re-arming with the same delay restarts the countdown from now, so a timer tick does not
        // follow right after this poll.
        arm(current);
      }

      // attempt(true) on a pool thread, so this poll is recorded as a rerun if another is running.
      System.Threading.ThreadPool.QueueUserWorkItem(run);
    }

    private static object key(object value)
    {
      object key;

      // A null or released scope maps to sharedKey. For example, after release(s), key(s) returns
      // sharedKey.
      return (value != null && !released.TryGetValue(value, out key)) ? value : sharedKey;
    }

    /// <summary>
    /// Enqueue and recover call this while already holding process. Monitor locks are reentrant, so
    /// that does not block.
    /// </summary>
    private static ScopeState stateOf(object scope)
    {
      lock (process)
      {
        var holder = new ScopeHolder();
        var key = SOLNOTECPolling.key(scope);

        if (pool.TryGetValue(key, out holder.scopeState)) return holder.scopeState;

        holder.scopeState = new ScopeState();

        // ambient is set to the scope, or to null for the shared key, while the queue is built,
        // and the finally restores it even if the constructor throws.
        var was = ambient;

        ambient = key == sharedKey ? null : scope;

        try
        {
          holder.scopeState.queue = new PCQueue<Action>("Poll", System.Threading.ThreadPriority.BelowNormal, 1000);
        }
        finally
        {
          ambient = was;
        }

        // The callback is bound before the state enters the pool, so every task the queue hands
        // out is tracked as busy.
        holder.scopeState.queue.onDequeued = holder.onDequeued;
        pool[key] = holder.scopeState;

        return holder.scopeState;
      }
    }

    private static bool Enqueue(object scope, Action task)
    {
      lock (process)
      {
        return stateOf(scope).queue.TryEnqueue(task);
      }
    }

    public static void release(object scope)
    {
      // A null scope is already mapped to the shared key and is not recorded.
      if (scope == null) return;

      lock (process)
      {
        object one;
        // ConditionalWeakTable.Add throws on a duplicate key, so a scope is only added the first
        // time.
        if (!released.TryGetValue(scope, out one)) released.Add(scope, sharedKey);

        ScopeState state;

        // Later pollers with this scope fall back to the shared queue, because key now maps the
        // scope to sharedKey.
        if (!pool.TryGetValue(scope, out state)) return;

        pool.Remove(scope);
        state.queue.Stop(false);
      }
    }

    private static bool recover(object scope)
    {
      lock (process)
      {
        var key = SOLNOTECPolling.key(scope);
        ScopeState state;

        // Nothing is done unless this scope's queue has a task that is marked busy.
        if (!pool.TryGetValue(key, out state) || Volatile.Read(ref state.busy)==0) return false;
        // Example: with stuckSeconds 300, a startedTick of 1000 and a TickCount of 302000, the
        // elapsed time is 301 seconds, which is at least 300, so the queue is replaced.
        if ((Environment.TickCount - Volatile.Read(ref state.startedTick)) / 1000 < stuckSeconds) return false;

        // The removal must come first so that stateOf builds a new queue instead of returning the
        // stuck one.
        pool.Remove(key);
        
        var fresh = stateOf(scope);

        Action task;

        while (state.queue.TryTake(out task)) fresh.queue.TryEnqueue(task);

        // Pending tasks have been moved to the new queue. The old one is stopped without taking
        // back the task that is still running.
        state.queue.Stop(false);

        return true;
      }
    }

    public void Failed()
    {
      if (onConsole != null) onConsole("Failed()");

      lock (guard)
      {
        // The cap of 16 bounds the doubling loop in backoff.
        if (attempts < 16) attempts++;

        reschedule();
      }
    }

    public void Succeeded()
    {
      if (onConsole != null) onConsole("Succeeded()");

      lock (guard)
      {
        attempts = 0;

        reschedule();
      }
    }

    private void reschedule()
    {
      if (onConsole != null) onConsole(string.Format("reschedule() attempts={0}", attempts));

      if (!active) return;

      var delay = backoff();

      // An unchanged delay keeps the current timer, so its countdown is not restarted.
      if (delay == current) return;

      if (onConsole != null) onConsole(string.Format("reschedule() nextIn={0}s", delay));

      arm(delay);
    }

    /// <summary>
    /// The delay in seconds for the next attempt. It doubles from the floor for each failure after
    /// the first and stops at the ceiling.
    /// </summary>
    private int backoff()
    {
      if (onConsole != null) onConsole("backoff()");

      var immediate = seconds <= 0;

      // With no interval and no failures, 0 is returned and arm leaves no timer.
      if (immediate && attempts == 0) return 0;

      var floor = immediate ? minimum : seconds;
      // The ceiling is never below the floor, so an interval longer than backoffMaximum is not
      // shortened.
      var ceiling = Math.Max(floor, backoffMaximum);
      var delay = floor;

      // Example: seconds 60, backoffMaximum 300 and attempts 3 give 60, then 120, then 240. With
      // attempts at 0 or 1 the floor is returned.
      for (var i = 1; i < attempts && delay < ceiling; i++) delay = Math.Min(ceiling, delay * 2);

      return delay;
    }

    private int arm(int delay)
    {
      var context = new TimerContext { owner = this };

      if (onConsole != null) onConsole(string.Format("arm({0})", delay));

      // disarm changes version before the new context reads it, so only this timer's ticks match.
      disarm();

      // current is recorded even for 0, so reschedule and PollNow compare against and reuse the
      // last requested delay.
      current = delay;

      if (delay <= 0) return version;

      context.generation = version;
      
      timer = new SOLNOTECTimer(context.elapsed, delay, true, false);

      return context.generation;
    }

    private void disarm()
    {
      version++;

      if (timer != null) timer.Dispose();

      timer = null;
    }

    private void fire(int expected)
    {
      // A tick from a timer that has since been disarmed is dropped.
      if (expected != Volatile.Read(ref version)) return;

      attempt(false);
    }

    private void attempt(bool again)
    {
      if (!active) return;

      // A stuck scope queue is replaced before this poll is queued, and the replacement is
      // reported as a TimeoutException.
      if (lowPriority && recover(scope) && onException != null) onException("Poll", new TimeoutException(string.Format("previous poll exceeded {0}s, queue recreated", stuckSeconds)));
      
      // Only one caller at a time can set running from 0 to 1. A tick that finds it already set is
      // dropped.
      while (Interlocked.Exchange(ref running, 1) == 1)
      {
        if (again)
        {
          // An explicit request is remembered, so the running poll's execute starts it again when
          // it finishes.
          Volatile.Write(ref rerun, 1);

          // If the running poll finished between the two steps, this caller takes back its own
          // request and tries again, so the request is not lost.
          if (Volatile.Read(ref running) == 0 && Interlocked.Exchange(ref rerun, 0) == 1) continue;
        }

        if (onConsole!=null) onConsole(string.Format("attempt({0}) overlapped", again));

        return;
      }

      // Without low priority the poll runs on the calling thread: a timer thread, or a pool thread
      // for PollNow.
      if (!lowPriority)
      {
        execute();

        return;
      }

      // When the queue refuses the task, explicit requests run here at once and timer ticks give
      // up.
      if (!Enqueue(scope, execute))
      {
        if (again || Volatile.Read(ref rerun) == 1)
        {
          if (onConsole!=null) onConsole("attempt() queue full");
          
          execute();

          return;
        }

        if (onConsole!=null) onConsole("attempt() queue full");
          
        // The claim is released before rerun is checked, so a request that arrives meanwhile can
        // claim it.
        Volatile.Write(ref running, 0);

        if (Interlocked.Exchange(ref rerun, 0)== 1) attempt(true); 
      }
    }

    private void execute()
    {
      var was = ambient;

      ambient = scope;

      try
      {
        // Checked again because a queued poll may run after Stop.
        if (!active) return;

        if (onConsole != null) onConsole("onTimedout()");

        if (onTimedout != null) onTimedout();
      }
      catch (Exception exception)
      {
        // Exceptions from onTimedout are reported and not rethrown, so the queue thread and timer
        // keep running.
        if (onException != null) onException("onTimedout()", exception);
      }
      finally
      {
        ambient = was;

        // running is cleared even on failure. Otherwise every later attempt would be treated as an
        // overlap.
        Volatile.Write(ref running, 0);
      }

      // A request that arrived while this poll ran is consumed once and started as a new attempt.
      if (Interlocked.Exchange(ref rerun, 0)==1) attempt(true);
    }

    /// <summary>
    /// Matches WaitCallback for ThreadPool.QueueUserWorkItem.
    /// </summary>
    private void run(object state)
    {
      attempt(true);
    }
  }
  public partial class SOLNOTECPolling
  {
    private sealed partial class ScopeHolder
    {
      /// <summary>
      /// Marks the scope busy from now while the task runs, so recover can tell a stuck poll.
      /// </summary>
      public void onDequeued(Action task)
      {
        // The start time is written before busy, so a reader that sees busy set also sees this
        // task's start.
        Volatile.Write(ref scopeState.startedTick, Environment.TickCount);
        Volatile.Write(ref scopeState.busy, 1);

        try
        {
          task();
        }
        finally
        {
          // Cleared in finally, so a task that throws is not later taken as stuck.
          Volatile.Write(ref scopeState.busy, 0);
        }
      }
    }

    private sealed partial class TimerContext
    {
      public void elapsed()
      {
        owner.fire(generation);
      }
    }
  }
  /// <summary>
  /// Decodes a protobuf message eagerly in the constructor. Accessors look up the stored values,
  /// and for a single value the last occurrence wins.
  /// </summary>
  public class SOLNOTECProto
  {
    /// <summary>
    /// Wrappers keep fixed32 and fixed64 values apart from varints, which are stored as boxed
    /// ulong.
    /// </summary>
    private sealed class Fixed32Value
    {
      public uint bits;
    }

    private sealed class Fixed64Value
    {
      public ulong value;
    }

    /// <summary>
    /// A null array gives an empty message.
    /// </summary>
    public SOLNOTECProto(byte[] bytes)
         : this(bytes, 0, bytes != null ? bytes.Length : 0)
    {
    }

    /// <summary>
    /// Field number to decoded values in wire order. Each value is a ulong, a Fixed32Value, a
    /// Fixed64Value or a byte[].
    /// </summary>
    private readonly Dictionary<int, List<object>> map = new Dictionary<int, List<object>>();

    public SOLNOTECProto(byte[] bytes, int offset, int length)
    {
      if (bytes == null) return;

      var at = offset;
      var end = offset + length;

      if (offset < 0 || end > bytes.Length) throw new System.IO.InvalidDataException("lmproto: region outside the buffer");

      while (at < end)
      {
        var key = varint(bytes, ref at, end);

        // Keys wider than 32 bits are rejected.
        if ((key >> 32) != 0) throw new System.IO.InvalidDataException("lmproto: field number overflow");

        // The low three bits are the wire type. For example, key 0x12 is field 2 with type 2.
        var field = (int)(key >> 3);
        var type = (int)(key & 0x07);

        // Because the key is below 2^32, the field cannot be negative, so only field 0 reaches
        // this throw.
        if (field <= 0) throw new System.IO.InvalidDataException("lmproto: invalid field number");

        object value;

        switch (type)
        {
          case 0: value = varint(bytes, ref at, end); break;
          case 1:
            if (at + 8 > end) throw new System.IO.InvalidDataException("lmproto: truncated fixed64");

            // BitConverter reads in the machine's byte order.
            value = new Fixed64Value { value = BitConverter.ToUInt64(bytes, at) }; at += 8; 

            break;
          case 5:
            if (at + 4 > end) throw new System.IO.InvalidDataException("lmproto: truncated fixed32");

            value = new Fixed32Value { bits = BitConverter.ToUInt32(bytes, at) }; at += 4;

            break;
          case 2:
            // A length above long.MaxValue becomes negative and is rejected on the next line.
            var size = (long)varint(bytes, ref at, end); 

            if (size < 0 || at + size > end) throw new System.IO.InvalidDataException("lmproto: truncated length-delimited");

            var temp = new byte[size];

            Buffer.BlockCopy(bytes, at, temp, 0, (int)size); at += (int)size;
            
            value = temp;

            break;
          // Group wire types 3 and 4, and 6 and 7, fail the whole parse.
          default: throw new System.IO.InvalidDataException(string.Format("lmproto: unsupported wire type {0}", type));
        }

        List<object> list;

        // Repeated occurrences of a field are appended in order.
        if (!map.TryGetValue(field, out list)) map[field] = list = new List<object>();

        list.Add(value);
      }
    }

    /// <summary>
    /// Any decoding error gives null instead of an exception.
    /// </summary>
    public static SOLNOTECProto tryParse(byte[] bytes)
    {
      try
      {
        return new SOLNOTECProto(bytes);
      }
      catch
      {
        return null;
      }
    }

    public System.Collections.Generic.IEnumerable<int> fields
    {
      get
      {
        return map.Keys;
      }
    }

    public bool has(int field)
    {
      return map.ContainsKey(field);
    }

    public int count(int field)
    {
      List<object> list;

      if (!map.TryGetValue(field, out list)) return 0;

      return list.Count;
    }

    private object last(int field)
    {
      List<object> list;

      if (!map.TryGetValue(field, out list)) return null;

      return list[list.Count - 1];
    }

    /// <summary>
    /// An absent field, or a field whose last value is bytes, reads as 0.
    /// </summary>
    public ulong number(int field)
    {
      var value = last(field);

      if (value is ulong) return (ulong)value;
      if (value is Fixed32Value) return ((Fixed32Value)value).bits;
      if (value is Fixed64Value) return ((Fixed64Value)value).value;

      return 0;
    }

    /// <summary>
    /// Keeps the low 32 bits: a ten-byte encoding of -1 reads back as -1, and 2^32+5 reads as 5.
    /// </summary>
    public int integer(int field)
    {
      return (int)number(field);
    }

    public bool flag(int field)
    {
      return number(field) != 0;
    }

    /// <summary>
    /// A varint is converted through long, so values above long.MaxValue come out negative.
    /// </summary>
    public float? single(int field)
    {
      var value = last(field);

      if (value is Fixed32Value) return BitConverter.ToSingle(BitConverter.GetBytes(((Fixed32Value)value).bits), 0);
      if (value is ulong) return (float)(long)(ulong)value;
      
      return null;
      }

    public double? real(int field)
    {
      var value = last(field);

      // Only fixed64 is accepted. Any other value gives null.
      if (value is Fixed64Value) return BitConverter.ToDouble(BitConverter.GetBytes(((Fixed64Value)value).value), 0);

      return null;
    }

    public byte[] bytes(int field)
    {
      return last(field) as byte[];
    }

    public string text(int field)
    {
      var raw = bytes(field);

      // An absent field gives an empty string, not null.
      return raw != null ? System.Text.Encoding.UTF8.GetString(raw) : string.Empty;
    }

    public SOLNOTECProto message(int field)
    {
      // Never null: an absent or unparsable field gives an empty message.
      return tryParse(bytes(field) ?? new byte[0]) ?? new SOLNOTECProto((byte[])null);
    }

    public List<SOLNOTECProto> messages(int field)
    {
      var result = new List<SOLNOTECProto>();
      List<object> each;

      if (map.TryGetValue(field, out each))
        foreach (var value in each)
        {
          // Entries that are not bytes, or that fail to parse, are left out without an error.
          var raw = value as byte[];

          if (raw == null) continue;

          var inner = tryParse(raw);

          if (inner != null) result.Add(inner);
        }

      return result;
    }

    /// <summary>
    /// Collects plain varints and packed runs. A packed run is decoded as consecutive varints.
    /// </summary>
    public List<ulong> numbers(int field)
    {
      var result = new List<ulong>();
      List<object> each;

      if (!map.TryGetValue(field, out each)) return result;

      foreach (var value in each)
      {
        if (value is ulong)
        {
          result.Add((ulong)value);
          
          continue;
        }

        var packed = value as byte[];

        if (packed == null) continue;

        var at = 0;

        // A truncated packed run keeps the values decoded before the error.
        try
        {
          while (at < packed.Length) result.Add(varint(packed, ref at, packed.Length));
        }
        catch
        {
        }
      }

      return result;
    }

    public override string ToString()
    {
      var result = new System.Text.StringBuilder("{");

      foreach (var entry in map)
        foreach (var value in entry.Value)
        {
          if (result.Length > 1) result.Append(' ');

          result.Append(entry.Key).Append('=');

          var raw = value as byte[];

          if (raw != null)
          {
            // Non-empty bytes that parse into at least one field are shown as a nested message.
            // Anything else is shown as quoted UTF-8.
            var inner = raw.Length != 0 ? tryParse(raw) : null;

            if (inner != null && inner.map.Count > 0) result.Append(inner);
            else result.Append('"').Append(System.Text.Encoding.UTF8.GetString(raw)).Append('"');
          }
          else if (value is Fixed32Value) result.Append(BitConverter.ToSingle(BitConverter.GetBytes(((Fixed32Value)value).bits), 0)).Append('f');
          else if (value is Fixed64Value) result.Append(BitConverter.ToDouble(BitConverter.GetBytes(((Fixed64Value)value).value), 0)).Append('d');
          else result.Append(value);
        }

      return result.Append('}').ToString();
    }


    /// <summary>
    /// Seven bits per byte, low group first, with 0x80 meaning more bytes follow. For example, AC
    /// 02 gives 44 + (2 &lt;&lt; 7) = 300.
    /// </summary>
    public static ulong varint(byte[] b, ref int at, int end)
    {
      // Reading never goes past the array, even if end does.
      end = Math.Min(end, b.Length);

      ulong value = 0;
      int shift = 0;

      do
      {
        if (at >= end) throw new System.IO.InvalidDataException("lmproto: truncated varint");

        var b1 = b[at++];

        value |= (ulong)(b1 & 0x7F) << shift;

        if ((b1 & 0x80) == 0) return value;
        
        // At most ten bytes are read, with shift at 0, 7, … 63. An eleventh continuation gives the
        // overflow error.
        shift += 7;
      }
      while (shift <= 63);

      throw new System.IO.InvalidDataException("lmproto: varint overflow");
    }

    /// <summary>
    /// The inverse of varint: 300 is written as AC 02.
    /// </summary>
    public static void writeVarint(System.IO.Stream s, ulong v)
    {
      while (v >= 0x80)
      {
        s.WriteByte((byte)(v | 0x80));

        v >>= 7;
      }

      s.WriteByte((byte)v);
    }
  }
  /// <summary>
  /// A name paired with a DateTime, with no behaviour of its own.
  /// </summary>
  public class SOLNOTECScheduleEvent
  {
    public string name;
    public DateTime datetime;
  }
  public class SOLNOTECProtoWriter
  {
    /// <summary>
    /// Encoded fields in call order. Each method appends and returns this, so calls can be chained.
    /// </summary>
    private readonly System.IO.MemoryStream buffer = new System.IO.MemoryStream();

    public SOLNOTECProtoWriter()
    {
    }

    public SOLNOTECProtoWriter number(int field, ulong value)
    {
      if (field <= 0) throw new ArgumentOutOfRangeException("field");

      // Wire type 0 leaves the low three bits of the key as zero.
      SOLNOTECProto.writeVarint(buffer, (ulong)field << 3);
      SOLNOTECProto.writeVarint(buffer, value);

      return this;
    }

    public SOLNOTECProtoWriter integer(int field, int value)
    {
      // A negative value is sign-extended, so it takes ten bytes, and integer on the reader turns
      // it back into the same int.
      return this.number(field, (ulong)value);
    }

    public SOLNOTECProtoWriter flag(int field, bool value)
    {
      return this.number(field, value ? 1UL : 0UL);
    }

    public SOLNOTECProtoWriter fixed32(int field, uint value)
    {
      // Wire type 5, followed by four bytes in the machine's byte order.
      SOLNOTECProto.writeVarint(buffer, ((ulong)field << 3) | 5UL);
      buffer.Write(BitConverter.GetBytes(value), 0, 4);

      return this;
    }

    public SOLNOTECProtoWriter single(int field, float value)
    {
      return this.fixed32(field, BitConverter.ToUInt32(BitConverter.GetBytes(value), 0));
    }

    public SOLNOTECProtoWriter bytes(int field, byte[] value)
    {
      // A null value still writes the field, with length 0.
      value = (value ?? new byte[0]);

      if (field <= 0) throw new ArgumentOutOfRangeException("field");

      SOLNOTECProto.writeVarint(buffer, ((ulong)field << 3) | 2UL);
      // Key with wire type 2, then the length varint, then the raw bytes.
      SOLNOTECProto.writeVarint(buffer, (ulong)value.Length);
      buffer.Write(value, 0, value.Length);

      return this;
    }

    public SOLNOTECProtoWriter text(int field, string value)
    {
      return this.bytes(field, System.Text.Encoding.UTF8.GetBytes(value ?? string.Empty));
    }

    /// <summary>
    /// A null inner writer gives an empty nested message.
    /// </summary>
    public SOLNOTECProtoWriter message(int field, SOLNOTECProtoWriter inner)
    {
      return this.bytes(field, inner?.toArray());
    }

    /// <summary>
    /// Appends bytes that are already encoded, without any key or length.
    /// </summary>
    public SOLNOTECProtoWriter raw(byte[] fields)
    {
      if (fields != null) buffer.Write(fields, 0, fields.Length);
      
      return this;
    }

    /// <summary>
    /// Returns a copy of what is written so far. The writer can keep appending afterwards.
    /// </summary>
    public byte[] toArray()
    {
      return buffer.ToArray();
    }
  }
}
