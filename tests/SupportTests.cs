/*
 * Checks the support classes on their own. Scoped polls run on their scope's queue until release
 * moves them to the shared one, and Stop keeps a queued poll from running. A bounded PCQueue
 * refuses items when full. SOLNOTECPem reads PKCS#1 and PKCS#8 keys and pairs a certificate with
 * its key. SOLNOTECAesGcm matches the framework's AesGcm. The proto writer and reader round-trip
 * their fields.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using SOLNOTEC.Support;
using Xunit;

public class SupportTests
{
	[Fact]
	public void PollNowRunsOnTheScopesQueueThenOnTheSharedOneAfterRelease ()
	{
		var scope = new object ();
		Thread ran = null, shared = null;
		// A poll with a scope and one with a null scope must run on different threads until the
		// scope is released.
		var poll = new SOLNOTECPolling { scope = scope, onTimedout = () => ran = Thread.CurrentThread };
		var other = new SOLNOTECPolling { scope = null, onTimedout = () => shared = Thread.CurrentThread };
		poll.Start (0);
		other.Start (0);

		poll.PollNow ();
		other.PollNow ();
		Assert.True (Driver.WaitFor (() => ran != null && shared != null, 5));
		Assert.NotSame (shared, ran);

		ran = null;
		SOLNOTECPolling.release (scope);
		poll.PollNow ();
		Assert.True (Driver.WaitFor (() => ran != null, 5));
		Assert.Same (shared, ran);
	}

	[Fact]
	public void StopKeepsAQueuedPollFromRunning ()
	{
		var scope = new object ();
		var hold = new ManualResetEventSlim ();
		int busy = 0, stopped = 0;
		// The blocker holds the scope's queue for up to five seconds, so the second poll's PollNow
		// stays queued until after Stop.
		var blocker = new SOLNOTECPolling { scope = scope, onTimedout = () => { busy = 1; hold.Wait (5000); } };
		var poll = new SOLNOTECPolling { scope = scope, onTimedout = () => stopped = 1 };
		blocker.Start (0);
		poll.Start (0);

		blocker.PollNow ();
		Assert.True (Driver.WaitFor (() => busy == 1, 5));
		poll.PollNow ();
		Thread.Sleep (200);
		poll.Stop ();
		hold.Set ();

		Thread.Sleep (500);
		Assert.Equal (0, stopped);
		SOLNOTECPolling.release (scope);
	}

	[Fact]
	public void FullQueueRefusesTryEnqueue ()
	{
		var started = new ManualResetEventSlim ();
		var hold = new ManualResetEventSlim ();
		// With capacity 1, item 1 is taken and held in onDequeued, item 2 fills the queue, and
		// item 3 is refused.
		using var queue = new PCQueue<int> ("test", ThreadPriority.Normal, 1) { onDequeued = item => { started.Set (); hold.Wait (5000); } };

		Assert.True (queue.TryEnqueue (1));
		Assert.True (started.Wait (5000));
		Assert.True (queue.TryEnqueue (2));
		Assert.False (queue.TryEnqueue (3));
		hold.Set ();
	}

	[Theory]
	[InlineData (false)]
	[InlineData (true)]
	public void RsaKeyReadsPkcs1AndPkcs8 (bool pkcs8)
	{
		using var rsa = RSA.Create (2048);
		var expected = rsa.ExportParameters (true);

		// Both PEM forms must give back all eight private parameters unchanged.
		var key = SOLNOTECPem.rsaKey (pkcs8 ? rsa.ExportPkcs8PrivateKeyPem () : rsa.ExportRSAPrivateKeyPem ());

		Assert.Equal (new [] { expected.Modulus, expected.Exponent, expected.D, expected.P, expected.Q, expected.DP, expected.DQ, expected.InverseQ },
			new [] { key.Modulus, key.Exponent, key.D, key.P, key.Q, key.DP, key.DQ, key.InverseQ });
	}

	[Fact]
	public void CertificateCarriesItsPrivateKey ()
	{
		using var rsa = RSA.Create (2048);
		using var made = new CertificateRequest ("CN=broker.test", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned (DateTimeOffset.Now, DateTimeOffset.Now.AddDays (1));

		var certificate = SOLNOTECPem.certificate (made.ExportCertificatePem (), rsa.ExportRSAPrivateKeyPem ());

		Assert.True (certificate.HasPrivateKey);
		Assert.Equal ("CN=broker.test", certificate.Subject);
	}

	[Fact]
	public void MalformedPemGivesNullAndReportsIt ()
	{
		Exception seen = null;

		// The body is not valid base64, so the callback gets a FormatException and the result is
		// null.
		Assert.Null (SOLNOTECPem.certificate ("-----BEGIN CERTIFICATE-----\nnot base64!\n-----END CERTIFICATE-----", "", null, (where, ex) => seen = ex));
		Assert.IsType<FormatException> (seen);
	}

	[Fact]
	public void AesGcmMatchesTheFrameworkAndRefusesAChangedTag ()
	{
		// A 32-byte key for AES-256, a 12-byte nonce, a 37-byte plaintext that is not a whole
		// number of blocks, and a 16-byte tag.
		byte [] key = new byte [32], iv = new byte [12], plain = new byte [37], aad = new byte [20], cipher = new byte [37], tag = new byte [16];
		RandomNumberGenerator.Fill (key);
		RandomNumberGenerator.Fill (iv);
		RandomNumberGenerator.Fill (plain);
		RandomNumberGenerator.Fill (aad);
		using (var gcm = new AesGcm (key, 16))
			gcm.Encrypt (iv, plain, cipher, tag, aad);

		var box = SOLNOTECAesGcm.encrypt (key, iv, plain, aad);

		// The box is the ciphertext followed by the tag: 37 + 16 = 53 bytes.
		Assert.Equal ([.. cipher, .. tag], box);
		Assert.Equal (plain, SOLNOTECAesGcm.decrypt (key, iv, box, aad));
		// Flipping one bit of the tag must make decrypt return null.
		box [^1] ^= 1;
		Assert.Null (SOLNOTECAesGcm.decrypt (key, iv, box, aad));
	}

	[Fact]
	public void ProtoReadsBackWhatTheWriterWrote ()
	{
		var bytes = new SOLNOTECProtoWriter ().integer (1, -5).text (2, "topic").single (3, 1.5f).message (4, new SOLNOTECProtoWriter ().flag (1, true)).toArray ();

		var proto = SOLNOTECProto.tryParse (bytes);

		Assert.Equal ((-5, "topic", 1.5f, true), (proto.integer (1), proto.text (2), proto.single (3).Value, proto.message (4).flag (1)));
		// Dropping the last byte cuts a field short, so tryParse returns null.
		Assert.Null (SOLNOTECProto.tryParse (bytes [..^1]));
	}
}
