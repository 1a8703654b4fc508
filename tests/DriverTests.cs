/*
 * Drives the MQTT publish driver through the Driver rig the way the host would: setup values are
 * written and applied, and commands are pressed. Results are checked against a real MQTTnet broker
 * on loopback and against the captured console. The tests cover setup defaults and validation,
 * connecting and publishing, reconnecting, disposal, broker refusal, the debug switch file,
 * licensing, the interlocked button list, error reporting and the relink poller.
 */
using System.Linq;
using System.Threading;
using MQTTnet.Protocol;
using MQTTnet.Server;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using Xunit;

public class DriverTests
{
	static (string, object) [] Broker (Broker broker, params (string, object) [] more) =>
		new (string, object) [] { ("BrokerHostName", "127.0.0.1"), ("enablelog", (long) broker.Port) }.Concat (more).ToArray ();

	[Fact]
	public void SetupFieldsHaveTheirDefaults ()
	{
		using var driver = new Driver ();
		var items = driver.Args.Definition.Items.ToDictionary (i => i.Key);

		// Eight general fields plus six per link for ten links: 68.
		Assert.Equal (8 + 10 * 6, items.Count);
		Assert.True (items ["BrokerHostName"].Required && items ["enablelog"].Required && !items ["Username"].Required);
		Assert.Equal ((1883L, 1L, 65535L), ((long) items ["enablelog"].Value?.Value, items ["enablelog"].Minimum, items ["enablelog"].Maximum));
		Assert.Equal (false, items ["UseTls"].Value?.Value);
		Assert.Equal ("Publish 10", items ["Publish10_name"].Value?.Value);
		Assert.Equal ("wildcardmqttpublish/{mac}/status", items ["Publish1_Topic"].Help);
		Assert.All (new [] { "Retain", "Password", "client_id", "licensekey", "Publish3_icon", "Publish3_Message", "Publish3_Payload", "Publish3_Topic_Window" }, key => Assert.True (items.ContainsKey (key)));
	}

	/// <summary>
	/// An empty host, a host with a character not allowed in names, and ports just outside 1-65535.
	/// </summary>
	[Theory]
	[InlineData ("", 1883)]
	[InlineData ("broker$", 1883)]
	[InlineData ("127.0.0.1", 0)]
	[InlineData ("127.0.0.1", 65536)]
	public void BadBrokerAddressIsReportedOnBothFields (string host, long port)
	{
		using var driver = new Driver ();

		var errors = driver.Apply (("BrokerHostName", host), ("enablelog", port));

		Assert.Equal (new [] { ("BrokerHostName", "w_r_h_n"), ("enablelog", "w_r_h_n") }, errors.OrderBy (e => e.Key).Select (e => (e.Key, e.Value)));
		// A rejected setup leaves no commands behind.
		Assert.Empty (driver.Commands);
	}

	[Fact]
	public void PressPublishesTheLinksTopicAndMessage ()
	{
		using var broker = new Broker ();
		using var driver = new Driver ();
		var setup = Broker (broker, ("Username", "user"), ("Password", "secret"), ("client_id", "panel-1"), ("Retain", true), ("Publish1_Topic", "home/light"), ("Publish1_Message", "on"));

		// Apply returns null when the setup is accepted; the pause after the broker sees the
		// connect lets the link finish coming up before pressing.
		Assert.Null (driver.Apply (setup));
		Assert.True (Driver.WaitFor (() => !broker.Connects.IsEmpty, 10));
		Thread.Sleep (500);
		// Link 2 has no topic, and Messages.Single below shows it published nothing.
		driver.Press (2);
		driver.Press (1);

		Assert.True (Driver.WaitFor (() => !broker.Messages.IsEmpty, 10));
		Assert.Equal (("panel-1", "user", "secret"), broker.Connects.Single ());
		Thread.Sleep (500);
		// QoS is at-least-once, and retain comes from the "Retain" field.
		Assert.Equal (("home/light", "on", MqttQualityOfServiceLevel.AtLeastOnce, true), broker.Messages.Single ());

		// Applying an unchanged setup does not reconnect: after a second, Connects still holds one
		// entry.
		Assert.Null (driver.Apply (setup));
		Thread.Sleep (1000);
		Assert.Single (broker.Connects);
	}

	[Fact]
	public void DisposeDisconnectsAndRemovesTheLinks ()
	{
		using var broker = new Broker ();
		var driver = new Driver ();
		driver.Apply (Broker (broker));
		Assert.True (Driver.WaitFor (() => !broker.Connects.IsEmpty, 10));
		Thread.Sleep (500);

		driver.Dispose ();

		Assert.True (Driver.WaitFor (() => !broker.Disconnects.IsEmpty, 10));
		// Clean means the client sent a DISCONNECT instead of just dropping the socket.
		Assert.Equal (MqttClientDisconnectType.Clean, broker.Disconnects.Single ());
		Assert.Empty (driver.Commands);
	}

	[Fact]
	public void BrokerRefusalAndUnknownHostReachTheDriver ()
	{
		// The switch file turns on the driver's console output that Seen captures; finally removes
		// it so later tests run quiet.
		Driver.Debugging (true);
		try
		{
			// This broker refuses any password other than "right".
			using var broker = new Broker ("right");
			using var driver = new Driver ();
			driver.Apply (Broker (broker, ("Username", "user"), ("Password", "wrong")));
			Assert.True (Driver.WaitFor (() => Driver.Seen ().Contains ("wildcardmqttpublish:onRefused"), 10));

			// A label over 63 characters fails in the resolver itself: no query leaves the machine.
			driver.Apply (("BrokerHostName", new string ('x', 64) + ".invalid"));
			Assert.True (Driver.WaitFor (() => Driver.Seen ().Contains ("wildcardmqttpublish:onInvalidAddress"), 20));
		}
		finally
		{
			Driver.Debugging (false);
		}
	}

	[Fact]
	public void PressPublishesAgainOnceTheBrokerIsBack ()
	{
		var broker = new Broker ();
		using var driver = new Driver ();
		driver.Apply (Broker (broker, ("Publish1_Topic", "t"), ("Publish1_Message", "m")));
		Assert.True (Driver.WaitFor (() => !broker.Connects.IsEmpty, 10));

		// The restarted broker reuses the old port, and each round of WaitFor presses again until
		// a message gets through.
		broker.Dispose ();
		using var again = new Broker (port: broker.Port);

		Assert.True (Driver.WaitFor (() => { driver.Press (1); return !again.Messages.IsEmpty; }, 75));
	}

	[Fact]
	public void DebugSwitchTurnsTheConsoleOnAndOff ()
	{
		using var driver = new Driver ();
		driver.Apply (("BrokerHostName", "localhost"));
		// Seen clears the capture, so each check sees only what the press wrote.
		Driver.Seen ();
		driver.Press (2);
		Assert.DoesNotContain ("publish, which=2", Driver.Seen ());

		Driver.Debugging (true);
		// The driver notices the switch file on its own, so the test waits for its message.
		Assert.True (Driver.WaitFor (() => Driver.Seen ().Contains ("debugging has changed, isOn=True"), 10));
		driver.Press (2);
		Assert.Contains ("publish, which=2", Driver.Seen ());

		Driver.Debugging (false);
		Assert.True (Driver.WaitFor (() => !driver.isTesting, 10));
		Driver.Seen ();
		driver.Press (2);
		Assert.DoesNotContain ("publish, which=2", Driver.Seen ());
	}

	[Fact]
	public void UnlicensedDriverReportsExpiryAndATypedKeyIsRefused ()
	{
		Driver.Debugging (true);
		try
		{
			using var driver = new Driver ();
			Driver.Seen ();
			driver.Apply (("BrokerHostName", "localhost"));
			Assert.Contains ("license expired", Driver.Seen ());

			// SOLNOTECLicenseManager.isValid returns false for every key, so the typed key is
			// refused.
			driver.Apply (("licensekey", "ABCD-1234"));
			Assert.Contains ("...onLicensed, lic=False", Driver.Seen ());
			Assert.False (driver.isLicensed);
		}
		finally
		{
			Driver.Debugging (false);
		}
	}

	[Fact]
	public void InterlockedListMakesThePressedLinkCurrent ()
	{
		using var driver = new Driver ();
		var list = new CPLLCSDKDeviceListInterlock (driver, new SOLNOTECListButtonsDevice { Name = "covers" }, "Cover", 3);
		// The callback returns null, so no setup errors are reported.
		list.establishAttributes ((action, step, values) => null);
		list.Link ();
		list.RetrieveAttributes ();
		list.establishActions ();
		list.establishEvents ();
		list.handleInitialization ();

		driver.Commands ["Cover2"] ();
		list.setMode ("auto");

		// The pressed button becomes current at level 100, the others drop to 0, and setMode sets
		// the shared mode property.
		Assert.Equal ("Cover 2", list.Current);
		Assert.Equal ((100, 0, "auto"), ((int) driver.Properties ["Cover2_level"], (int) driver.Properties ["Cover1_level"], (string) driver.Properties ["Cover_mode"]));
	}

	[Theory]
	[InlineData ("user", "w_i_u_p")]
	[InlineData ("token", "w_i_t")]
	[InlineData ("url", "w_i_u")]
	public void SetupErrorsReachTheHostOnTheNamedFields (string what, string error)
	{
		using var driver = new Driver ();

		Assert.Equal (new [] { ("BrokerHostName", error), ("enablelog", error) }, driver.Report (what).OrderBy (e => e.Key).Select (e => (e.Key, e.Value)));
	}

	[Fact]
	public void RelinkRunsOnceThePollerFiresUntilLinkDone ()
	{
		using var driver = new Driver ();
		using var done = new Driver ();
		int linked = 0, stopped = 0;

		// Only the second driver calls Done, so only the first should ever run its action.
		driver.Relink (() => Interlocked.Increment (ref linked));
		done.Relink (() => Interlocked.Increment (ref stopped));
		done.Done ();

		Assert.True (Driver.WaitFor (() => linked > 0, 75));
		Assert.Equal (0, stopped);
	}
}
