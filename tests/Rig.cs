/*
 * Stands in the host's place for the tests. Driver derives from Extension, fills and applies setup
 * fields, presses commands, reaches protected members, and captures everything written to Console
 * into one shared buffer. Broker runs an MQTTnet server on loopback and records each connect
 * attempt, publish and disconnect in concurrent queues for the tests to check.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using MQTTnet.Protocol;
using MQTTnet.Server;
using SOLNOTEC.SDK.Wildcard.MQTTPublish;

// The console is captured for all tests, so they run one after the other.
[assembly: Xunit.CollectionBehavior (DisableTestParallelization = true)]

/// <summary>The host's part, as stubs/Host does it, and the console the driver writes to.</summary>
public class Driver : Extension
{
	static readonly StringWriter console = new StringWriter ();
	/// <summary>
	/// The static constructor redirects Console once for the whole process; it is wrapped as
	/// synchronized because driver threads write concurrently.
	/// </summary>
	static Driver () => Console.SetOut (TextWriter.Synchronized (console));

	public readonly DriverControllerCreationArgs Args;

	public Driver () : this (new DriverControllerCreationArgs ()) { }
	Driver (DriverControllerCreationArgs args) : base (args, new DriverImplementationResources ()) => Args = args;

	public ConfigurationItemErrors Apply (params (string key, object value) [] values)
	{
		foreach (var (key, value) in values)
			Args.Definition.Items.Single (i => i.Key == key).Value = new DriverEntityValue (value);
		// Every item is passed, not only the changed ones, as the host does.
		return ConfigurationController.ApplyConfigurationItemValues (DataDrivenConfigurationController.ApplyConfigurationAction.Apply, "", Args.Definition.Items.ToDictionary (i => i.Key, i => i.Value));
	}

	/// <summary>
	/// Press(1) runs "Publish1" and throws if that link has no command.
	/// </summary>
	public void Press (int link) => Commands ["Publish" + link] ();

	public ConfigurationItemErrors Report (string what)
	{
		// Anything other than "token" or "url" reports a username or password error.
		if (what == "token") invalidToken (); else if (what == "url") invalidURL (); else invalidUsernamePassword ();
		return handleApplyConfigurationItemsReturn ();
	}

	public void Relink (Action link) => linkAgain (link);
	public void Done () => linkDone ();

	/// <summary>The debug switch file of the driver, beside its assembly.</summary>
	public static void Debugging (bool on)
	{
		var path = Path.Combine (AppContext.BaseDirectory, "wildcardmqttpublish");
		if (on) File.WriteAllText (path, ""); else File.Delete (path);
	}

	public static string Seen () { lock (console) { var text = console.ToString (); console.GetStringBuilder ().Clear (); return text; } }

	public static bool WaitFor (Func<bool> what, int seconds)
	{
		// Polls every 100 ms, so ten seconds is about 100 tries, and checks once more after the
		// deadline so a late success still counts.
		for (var end = DateTime.UtcNow.AddSeconds (seconds); DateTime.UtcNow < end; Thread.Sleep (100))
			if (what ()) return true;
		return what ();
	}
}

/// <summary>MQTTnet's server as a real broker on 127.0.0.1.</summary>
public sealed class Broker : IDisposable
{
	public readonly int Port;
	public readonly ConcurrentQueue<(string client, string user, string password)> Connects = new ();
	public readonly ConcurrentQueue<(string topic, string message, MqttQualityOfServiceLevel qos, bool retain)> Messages = new ();
	public readonly ConcurrentQueue<MqttClientDisconnectType> Disconnects = new ();
	readonly string password;
	MqttServer server;

	public Broker (string password = null, int port = 0)
	{
		// Port 0 lets the system pick a free port, which is read back and released for MQTTnet to
		// bind; a given port lets a restarted broker reuse the old one.
		var listener = new TcpListener (IPAddress.Loopback, port);
		listener.Start ();
		Port = ((IPEndPoint) listener.LocalEndpoint).Port;
		listener.Stop ();
		this.password = password;
		server = new MqttServerFactory ().CreateMqttServer (new MqttServerOptionsBuilder ().WithDefaultEndpoint ().WithDefaultEndpointBoundIPAddress (IPAddress.Loopback).WithDefaultEndpointPort (Port).Build ());
		server.ValidatingConnectionAsync += e =>
		{
			Connects.Enqueue ((e.ClientId, e.UserName, e.Password));
			// The attempt is recorded even when it is refused.
			if (password != null && e.Password != password)
				e.ReasonCode = MqttConnectReasonCode.BadUserNameOrPassword;
			return Task.CompletedTask;
		};
		server.InterceptingPublishAsync += e =>
		{
			Messages.Enqueue ((e.ApplicationMessage.Topic, System.Text.Encoding.UTF8.GetString (System.Buffers.BuffersExtensions.ToArray (e.ApplicationMessage.Payload)), e.ApplicationMessage.QualityOfServiceLevel, e.ApplicationMessage.Retain));
			return Task.CompletedTask;
		};
		server.ClientDisconnectedAsync += e =>
		{
			Disconnects.Enqueue (e.DisconnectType);
			return Task.CompletedTask;
		};
		server.StartAsync ().Wait ();
	}

	/// <summary>
	/// Stopping the server ends its client connections.
	/// </summary>
	public void Dispose () => server.StopAsync ().Wait ();
}
