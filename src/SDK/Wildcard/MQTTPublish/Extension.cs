using System;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.Support;
using SOLNOTEC.SDK.Host;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Wildcard.MQTTPublish
{
	// -------------------------------------------------------------------
	/// <summary>
	/// Provides the Extension to a complete Crestron SDKPlus Driver
	/// <para>
	/// SDKPlus Drivers leverage the Software Development Toolkit Extensions to run embedded
	/// inside the host Crestron special purpose appliance and the Toolkit NEXT Giant Brains.
	/// Consult the online document
	/// <see href="https://docs.crestron.com/en-US/3.1009/sdk/md_drivers_sdk_c__drivers__c___s_d_k_next._development_with_csharp.html"/>
	/// "C# SDK+ Drivers Development with C#" for instructions on how to implement and build
	/// SDK+ Drivers.
	/// </para>
	/// </summary>
	//	___________________________________________________________________________________________________________
	public class Extension : CPLLCSDKExtension
	{
		private CPLLCSDKDeviceButtonList	Buttons				= null;
		private SOLNOTECTcp					tcp					= null;
		private SOLNOTECMqtt					mqtt				= null;
		private SOLNOTECTimer					pingTimer			= null;
		private readonly object				pingLock			= new object ();
		private PCQueue<string[]>			pub					= null;
		private string						connStr				= string.Empty;
		private string						connAddr			= string.Empty;
		private int							connPort			= 0;
		private bool						PubRetain			= false;

		//	___________________________________________________________________________________________________________
		/// <summary>
		/// Required instantiation of the SDK Driver
		/// </summary>
		/// <param name="args">
		/// OCE and OS artifacts required by Drivers.
		/// Use the object to get to the Driver configuration examined in Driver Configuration.
		/// </param>
		/// <param name="resources">OCE and OS artifacts required by Drivers</param>
		//	___________________________________________________________________________________________________________
		public Extension (DriverControllerCreationArgs args, DriverImplementationResources resources) :
			base (args, resources, device (), settings (), "wildcardmqttpublish")
		{
			try
			{
				onConsole?.Invoke ($"...Extension wildcardmqttpublish, isTesting={isTesting}");

				mqtt = new SOLNOTECMqtt ();
				mqtt.onConsole = isTesting ? toConsole : null;
				mqtt.onException = onException;
				mqtt.onReady = mqttReady;
				mqtt.onRefused = mqttRefused;
				mqtt.onClosed = mqttClosed;

				tcp = new SOLNOTECTcp ();
				tcp.autoReconnect = true;
				// tcp reconnects by itself after 30; tcpDisconnected also schedules a relink after
				// 45 through pingTimer.
				tcp.reconnectDelay = 30;
				tcp.traceRx = false;
				tcp.onConsole = isTesting ? toConsole : null;
				tcp.onException = onException;
				tcp.onConnected = mqtt.transportOpened;
				tcp.onRx = mqtt.transportReceived;
				tcp.onDisconnected = tcpClosed;
				tcp.onInvalidAddress = addressInvalid;

				// At most 100 messages wait; publish(int) drops presses once the queue is full.
				pub = new PCQueue<string[]> ("wildcardmqttpublish", System.Threading.ThreadPriority.Normal, 100);
				pub.onDequeued = publish;
				pub.onException = onException;

				// Passes ApplyConfigurationItems in, so button attribute changes go through this
				// class's override.
				Buttons = new CPLLCSDKDeviceButtonList (this, (SOLNOTECListButtonsDevice) Device, "Publish", 10);
				Buttons.onConsole = toConsole;
				Buttons.onException = onException;
				Buttons.Parameters = new string [] { "Topic", "Message", "Payload", "Topic_Window" };
				Buttons.Example = "wildcardmqttpublish/{mac}/status";
				Buttons.addAttributes = addAttributes;
				Buttons.onButtonPressed = publish;
				Buttons.establishAttributes (ApplyConfigurationItems);
				Buttons.establishProperties ();
				Buttons.Link ();
			}
			catch (Exception ex)
			{
				onException ("Extension()", ex);
			}
		}

		//	___________________________________________________________________________________________________________
		//	D I S P O S A L
		//	___________________________________________________________________________________________________________
		public override void Dispose ()
		{
			onConsole?.Invoke ("...disposing");

			// The timer is disposed under pingLock so a concurrent tcpDisconnected cannot leave a
			// new timer running after disposal.
			lock (pingLock)
			{
				pingTimer?.Dispose ();
				pingTimer = null;
			}

			// The queue is stopped before mqtt and tcp, so a dequeued publish does not run against
			// a disposed client.
			pub?.Dispose ();
			mqtt?.Dispose ();
			tcp?.Dispose ();
			Buttons?.Dispose ();

			base.Dispose ();
		}

		//	___________________________________________________________________________________________________________
		//	D E B U G G I N G	_c h a n g e d
		//	___________________________________________________________________________________________________________
		public override void debuggingChanged (bool on)
		{
			onConsole?.Invoke ($"...wildcardmqttpublish:onDebuggingChanged, on='{on}'");

			if (mqtt != null)
				mqtt.onConsole = on ? toConsole : null;
			if (tcp != null)
				tcp.onConsole = on ? toConsole : null;
		}

		//	___________________________________________________________________________________________________________
		private static BaseClass.SOLNOTECListButtonsDevice device ()
		{
			return new SOLNOTEC.BaseClass.SOLNOTECListButtonsDevice() { Name = "wildcardmqttpublish", URL = "https://manuals.example/Manuals/3-Series/Driver-Support/wildcardmqttpublish-sdkplus" };
		}

		private static CPLLCSDKDeviceSettings settings ()
		{
			return new CPLLCSDKDeviceSettings
			{
				isExtension					= true,
				licenseKey					= "LICENSE_KEY_PLACEHOLDER",
				licenseBundle				= "SOLNOTEC.SDK.Wildcard.MQTTPublish",
				isDevice					= false,
				useSaveState				= false,
				coverType					= "",
				uiTitle						= "",
				iconClose					= "",
				promptScreen				= true,
				promptClick					= false,
				promptFields				= false,
				promptPin					= true,
				promptAuto					= false,
				promptFeedback				= false,
				promptTileOnly				= false,
				promptPolling				= false,
				promptIcons					= true,
				defClick					= false,
				defFeedback					= false,
				defHome						= false,
				defRoom						= true,
				defTileOnly					= false
			};
		}

		//	___________________________________________________________________________________________________________
		//	C O N F I G U R A T I O N
		//	___________________________________________________________________________________________________________
		private void addAttributes ()
		{
			onConsole?.Invoke ("...addAttributes");

			nd.addString ("BrokerHostName", "p_b_h_n", "w_h_d_b_h_m", "", true, false);
			nd.errorsOn ("w_r_h_n", new string[] { "BrokerHostName", "enablelog" });
			// The port is stored under the key "enablelog"; linkTransport reads it under that same
			// key. Default 1883, range 1 to 65535.
			nd.addNumber ("enablelog", "p_e_l", "w_h_d_d_l", 1883, 1, 65535, true, false);
			nd.addBoolean ("UseTls", "p_u_t_s", "p_u_t_l", false, false, false);

			nd.addString ("Username", "p_u_n", "w_h_d_u", "", false, false);
			nd.addString ("Password", "p_p", "w_h_d_p", "", false, false);
			nd.addString ("client_id", "p_c_i", "w_h_d_c_i", "", false, false);
			nd.addBoolean ("Retain", "p_r", "w_h_d_r", false, false, false);
		}




		//	___________________________________________________________________________________________________________
		//	P U B L I S H
		//	___________________________________________________________________________________________________________
		private void publish (int which)
		{
			onConsole?.Invoke ($"...wildcardmqttpublish:publish, which={which}");

			// Button values are read from index 2 on: index 2 is the topic and index 3 the
			// message. A missing entry becomes empty, and an empty topic skips the publish.
			var values = Buttons.getValues (which);
			string publish_topic = values.Length > 2 ? values [2] : string.Empty;
			string publish_message = values.Length > 3 ? values [3] : string.Empty;
			if (string.IsNullOrEmpty (publish_topic))
			{
				onConsole?.Invoke ($"...wildcardmqttpublish:publish - no send_topic, i={which}");
				return;
			}

			if (!pub.TryEnqueue (new string [] { publish_topic, publish_message }))
			{
				onConsole?.Invoke ($"...wildcardmqttpublish:publish - send queue full, discarding message, i={which}");
			}
		}
		private void publish (string [] values)
		{
			onConsole?.Invoke ($"...wildcardmqttpublish:publish:Dequeued, t='{values [0]}', m='{values [1]}', r={PubRetain}");

			// Published at QoS 1 with the retain flag read at the last configuration.
			if (!mqtt.Publish (values [0], values [1], 1, PubRetain))
			{
				onConsole?.Invoke ($"...wildcardmqttpublish:publish - Publish failed, a={connAddr}, p={connPort}");
			}
		}

		//	___________________________________________________________________________________________________________
		//	A P P L I C A T I O N
		//	___________________________________________________________________________________________________________
		private bool linkTransport ()
		{
			onConsole?.Invoke ("...linkTransport");

			//	B R O K E R	N A M E
			var broker_name = (nd.getString ("BrokerHostName") ?? string.Empty).Trim ();

			//	B R O K E R	P O R T
			var broker_port = nd.getLong ("enablelog");

			//	U S E	T L S
			var use_tls = nd.getBool ("UseTls");

			//	U S E R N A M E
			var username = (nd.getString ("Username") ?? string.Empty).Trim ();

			//	P A S S W O R D
			var password = nd.getString ("Password") ?? string.Empty;

			//	C L I E N T	I D
			var client_id = (nd.getString ("client_id") ?? string.Empty).Trim ();

			// Every connection setting, password included, is joined into one string. Equal to the
			// last one, the link is left alone; for example "broker_1883_False___" twice means no
			// reconnect.
			var newStr = broker_name + "_" + broker_port + "_" + use_tls + "_" + username + "_" + password + "_" + client_id;

			//	Perhaps retain
			PubRetain = nd.getBool ("Retain");

			// A host containing "$" is rejected, the same as an empty host or a port outside 1 to
			// 65535.
			if (string.IsNullOrEmpty (broker_name) || (broker_name.Contains ("$")) || (broker_port < 1) || (broker_port > 65535))
				return false;

			if (newStr == connStr)
				return true;

			lock (pingLock)
			{
				pingTimer?.Dispose ();
				pingTimer = null;
			}

			connStr = newStr;
			connAddr = broker_name;
			connPort = (int) broker_port;

			// The old transport is unlinked before mqtt is relinked and the credentials are set,
			// so the new connection uses the new settings.
			tcp.UnLink ();
			mqtt.LinkTransport (mqttSend, tcpDisconnected);

			// With no client id set, one is made from the first 20 characters of a new GUID, which
			// changes on every relink.
			mqtt.clientId = string.IsNullOrEmpty (client_id) ? Guid.NewGuid ().ToString ().Substring (0, 20) : client_id;
			mqtt.username = username;
			mqtt.password = password;
			tcp.useTls = use_tls;
			tcp.tlsHost = broker_name;
			tcp.Link (broker_name, (int) broker_port, false);
			return true;
		}

		private void tcpDisconnected ()
		{
			// The delay is fixed at 45; each disconnect replaces any pending timer.
			onConsole?.Invoke ("...wildcardmqttpublish:tcpDisconnected, try in 45 s");

			lock (pingLock)
			{
				pingTimer?.Dispose ();
				pingTimer = new SOLNOTECTimer (pingTCP, 45, false, false);
			}
		}
		private void pingTCP ()
		{
			onConsole?.Invoke ($"...wildcardmqttpublish:pingTCP, isR={mqtt.isReady}");

			// The attempt is skipped when the session is already up or no address has been
			// accepted yet.
			if (mqtt.isReady || string.IsNullOrEmpty (connAddr))
				return;

			tcp.Link (connAddr, connPort, false);
		}

		//	___________________________________________________________________________________________________________
		//	____		E X T E N S I O N	----	 D E V I C E		P R O T O C O L
		//	___________________________________________________________________________________________________________
		protected override ConfigurationItemErrors ApplyConfigurationItems (DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, System.Collections.Generic.IDictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue?> values)
		{
			try
			{
				onConsole?.Invoke ($"...wildcardmqttpublish:ApplyConfigurationItems, action{action}, stepId={stepId}");

				if (stepId == "KEY_STEP")
					return null;

				base.ApplyConfigurationItems (action, stepId, values);

				//	A P P L I C A T I O N
				if (eDict.Count == 0)
				{
					// linkTransport runs only when no errors are pending; invalid host or port
					// sets the address error, which also blocks the UI step below.
					if (!linkTransport ())
						invalidIPAddress ();
				}

				//	U S E R	I N T E R F A C E
				if (eDict.Count == 0)
				{
					Buttons.RetrieveAttributes ();
					Buttons.establishActions ();
					Buttons.establishEvents ();
					Buttons.handleInitialization ();

					RaiseDefinitionChangedEvent ();
					// RaiseDefinitionChangedEvent runs before onEnd, so the buttons' actions and
					// events are set up before the license check ends configuration.
					onEnd ();
					onConsole?.Invoke ("...exiting CPLLCDEV:ApplyConfigurationItems");
				}
			}
			catch (Exception ex)
			{
				onException ("CPLLCSDKDevice:ApplyConfigurationItems", ex);
			}

			return handleApplyConfigurationItemsReturn ();
		}

		//	___________________________________________________________________________________________________________
		//	U S E R	I N T E R F A C E
		//	___________________________________________________________________________________________________________
		public override void onInitialize ()
		{
			onConsole?.Invoke ("...onInitialize");

			Buttons.updateUIInitialize ();
		}

		//	___________________________________________________________________________________________________________
		public override void onUpdate ()
		{
			onConsole?.Invoke ("...onUpdate");

			Buttons.updateUI ();
		}

		//	___________________________________________________________________________________________________________
		//	M Q T T
		//	___________________________________________________________________________________________________________
		private void mqttReady ()
		{
			onConsole?.Invoke ($"...wildcardmqttpublish:onReady, a={connAddr}, p={connPort}");
		}

		private void mqttRefused (string msg)
		{
			onConsole?.Invoke ($"...wildcardmqttpublish:onRefused, a={connAddr}, p={connPort}, r={msg}");
		}

		private void mqttClosed (string reason)
		{
			onConsole?.Invoke ($"...wildcardmqttpublish:onClosed, a={connAddr}, p={connPort}, r={reason}");
		}

		private void tcpClosed ()
		{
			// A TCP drop is forwarded as an MQTT session close, which then reaches mqttClosed.
			mqtt.transportClosed ("transport disconnected");
		}

		//	___________________________________________________________________________________________________________
		private void addressInvalid (System.Exception ex)
		{
			onConsole?.Invoke ($"...wildcardmqttpublish:onInvalidAddress, a={connAddr}, p={connPort}, m={ex.Message}");
		}

		private bool mqttSend (byte [] octets)
		{
			return tcp.TxSend (octets);
		}
	}
}
