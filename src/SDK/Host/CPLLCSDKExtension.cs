/*
 * Base host for these drivers. The constructor wires settings, the debug switch, the license and
 * the UI properties. Configuration calls then pass through ApplyConfigurationItems, which applies
 * the license key and trims relink errors before the result is built. A relink loop lets
 * subclasses retry a link: linkAgain starts or reuses one SOLNOTECPolling whose timeout runs the
 * supplied action, and linkDone or Dispose retire it through endRelink. A generation counter,
 * linkSeq, guarded by linkThreadLock, makes callbacks of a retired generation do nothing, and
 * license and debugging callbacks push their state into isTesting, Settings and the subclass
 * hooks.
 */
using System;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.Definition;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.Support;
using SOLNOTEC.License;
using System.Reflection;

namespace SOLNOTEC.SDK.Host
{
	public class CPLLCSDKExtension : CPLLCSDKExtensionBase
	{
		private LicenseKey				eLicenseKey						= null;
		private SOLNOTECDebugSwitch		eDebugging						= null;

		//	___________________________________________________________________________________________________________
		protected CPLLCSDKExtension (DriverControllerCreationArgs args, DriverImplementationResources resources, BaseClass.SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, string module) :
			base (args, resources, "CPLLCSDKExtension")
		{
			// Registered with SOLNOTECPolling before anything can throw, so Dispose can release it
			// even if construction fails partway.
			SOLNOTECPolling.ambient = this;

			// Any failure below goes to onException instead of being thrown, so the later steps
			// are skipped but the object can still be disposed.
			try
			{
				this.Entity = this;

				Base = this;
				Device = device;
				Settings = settings;
				_module = module;

				// nativePools always returns false as shown, so useNativePools stays false.
				useNativePools = nativePools (args);

				// The debug switch must exist before onConsole is wired, since toConsole logs
				// through it, and isTesting is then read from its current state.
				eDebugging = new SOLNOTECDebugSwitch (Assembly.GetExecutingAssembly (), module, CPLLCIO.isTesting ());

				onConsole = toConsole;
				isTesting = eDebugging.isOn;
				Settings.isTesting = isTesting;

				if (!Settings.hasUi)
					removePropertiesUI ();
				onConsole?.Invoke ($"...debugging is {isTesting}");

				// The license comes first, then establishDebugging hooks onDebuggingChanged and
				// starts the switch.
				establishLicense ();
				establishDebugging ();
			}
			catch (Exception ex)
			{
				onException ("CPLLCSDKExtension", ex);
			}
		}

		//	___________________________________________________________________________________________________________
		internal LicenseKey GetLicense () { return eLicenseKey; }
		internal void SetLicense (LicenseKey value) { eLicenseKey = value; }
		internal SOLNOTECDebugSwitch GetDebugSwitch () { return eDebugging; }
		internal void SetDebugSwitch (SOLNOTECDebugSwitch value) { eDebugging = value; }
		internal SOLNOTECLogger GetLogger () { return GetDebugSwitch ().Logger; }

		public bool isLicenseManager { get; private set; } = false;
		public bool useNativePools { get; private set; } = false;

		//	___________________________________________________________________________________________________________
		public override void Dispose ()
		{
			onConsole?.Invoke ("...disposing CPLLCSDKExtension");

			// endRelink(true) sets disposing, so any linkAgain arriving later returns at once; the
			// polling registration is released last before the base class.
			GetLicense ()?.Dispose ();
			GetDebugSwitch ()?.Dispose ();

			endRelink (true);
			SOLNOTECPolling.release (this);

			base.Dispose ();
		}

		//	___________________________________________________________________________________________________________
		private readonly object linkThreadLock		= new object ();
		private SOLNOTECPolling linkPoll				= null;
		/// <summary>
		/// Generation counter raised by every endRelink; a timeout callback captured with an older
		/// value returns without running its action.
		/// </summary>
		private int linkSeq							= 0;
		private Thread linkThread					= null;
		/// <summary>
		/// Generation that the currently running link action belongs to. endRelink updates it when
		/// called from inside that action.
		/// </summary>
		private int linkThreadSeq					= 0;
		private volatile bool disposing				= false;
		/// <summary>
		/// Schedules link from a single reused poll. The first call creates and starts the poll,
		/// and every call swaps in a callback for the current generation and reports Failed.
		/// Nothing happens once disposing is set.
		/// </summary>
		protected void linkAgain (Action link)
		{
			onConsole?.Invoke ("...relink again");

			lock (linkThreadLock)
			{
				if (disposing)
					return;

				// True when this thread is running a link action whose generation was retired by
				// endRelink on another thread. An endRelink on this thread would have brought
				// linkThreadSeq up to date, so the request belongs to an old link and is dropped.
				if ((linkThread == Thread.CurrentThread) && (linkThreadSeq != linkSeq))
				{
					onConsole?.Invoke ("...recursion detected");
					return;
				}

				// Captured by the callback; after any endRelink, linkSeq no longer matches and the
				// callback returns without running link.
				int generation = linkSeq;

				bool isCreated = linkPoll == null;
				if (isCreated)
				{
					linkPoll = new SOLNOTECPolling ();
					linkPoll.scope = this;
					linkPoll.onException = onException;
					linkPoll.backoffMaximum = 900;
				}
				// Replaced on every call, so the poll only ever runs the most recent link action.
				linkPoll.onTimedout = () =>
				{
					onConsole?.Invoke ($"...relink-timedout, seq={generation}");

					lock (linkThreadLock)
					{
						if (disposing || generation != linkSeq)
							return;
						// Recorded so linkAgain and endRelink can tell a call made from
						// inside the running link action.
						linkThread = Thread.CurrentThread;
						linkThreadSeq = generation;
					}

					// The action runs outside the lock, so it may itself call linkAgain or
					// linkDone, which take the lock.
					try { link?.Invoke (); }
					finally
					{
						lock (linkThreadLock)
						{
							linkThread = null;
						}
					}
				};

				if (isCreated)
					linkPoll.Start (60);

				linkPoll.Failed ();
			}
		}

		protected void linkDone ()
		{
			onConsole?.Invoke ("...relink done");

			endRelink (false);
		}

		/// <summary>
		/// Bumps the generation so pending callbacks lapse, then detaches the poll. When called
		/// from inside a running action, linkThreadSeq follows the new generation, so a linkAgain
		/// from that same action is still accepted.
		/// </summary>
		private void endRelink (bool isDisposing)
		{
			onConsole?.Invoke ($"...endRelink, disposing={isDisposing}");

			SOLNOTECPolling poll;
			lock (linkThreadLock)
			{
				if (isDisposing)
					disposing = true;
				linkSeq++;
				if (linkThread == Thread.CurrentThread)
					linkThreadSeq = linkSeq;
				poll = linkPoll;
				linkPoll = null;
			}
			// Disposed after the lock is released; the poll's own callback takes linkThreadLock.
			poll?.Dispose ();
		}

		//	___________________________________________________________________________________________________________
		protected void establishDebugging ()
		{
			onConsole?.Invoke ("...establishDebugging");

			GetDebugSwitch ().onException = onException;
			// The switch writes to the console only while testing, and onDebuggingChanged keeps
			// this in step later.
			GetDebugSwitch ().onConsole = isTesting ? toConsole : null;
			GetDebugSwitch ().onChanged = onDebuggingChanged;
			GetDebugSwitch ().Start ();
		}

		/// <summary>
		/// Pushes a new debugging state into isTesting, Settings and the console hooks of the
		/// switch and nd, then lets subclasses react through debuggingChanged.
		/// </summary>
		private void onDebuggingChanged (bool on)
		{
			isTesting = on;
			Settings.isTesting = on;
			GetDebugSwitch ().onConsole = on ? toConsole : null;
			onConsole?.Invoke ($"...debugging has changed, isOn={on}, b={nd != null}");
			if (nd != null)
				nd.onConsole = on ? toConsole : null;
			debuggingChanged (on);
		}
		//	___________________________________________________________________________________________________________
		public virtual void debuggingChanged (bool on)
		{
		}

		//	___________________________________________________________________________________________________________
		protected void establishLicense ()
		{
			// The manager assembly counts as licensed with no key. Every other assembly builds a
			// LicenseKey from Settings and adds the licensekey attribute so a key can be entered.
			var name = Assembly.GetExecutingAssembly ().GetName ().Name;
			isLicenseManager = name == "SOLNOTEC.SDK.Manager";
			onConsole?.Invoke ($"...establishLicense, n={name}, isManager={isLicenseManager}");
			if (isLicenseManager)
			{
				isLicensed = true;
				return;
			}

			SetLicense (new LicenseKey (Assembly.GetExecutingAssembly (), 7200));
			GetLicense ().setID (Settings.licenseKey);
			GetLicense ().setBundle (Settings.licenseBundle);
			isLicensed = GetLicense ().isLicensed;
			// Hooked after the initial isLicensed is read, so onLicenseInspection acts only on
			// later changes.
			GetLicense ().onLicensed = onLicenseInspection;
			nd.addString ("licensekey", "p_l_k", "w_h_d_l_k", "", false, false);
		}
		//	___________________________________________________________________________________________________________
		public override void onEnd (bool reset = false)
		{
			onConsole?.Invoke ($"...onEnd, reset={reset}, islicensed={isLicensed}");

			base.onEnd (reset);
			// Unlicensed drivers get onLicenseExpired on every onEnd, after the base handling.
			if (!isLicensed)
				onLicenseExpired ();
		}

		//	___________________________________________________________________________________________________________
		bool linkTryAgain	= false;
		bool roAction		= true;

		protected override ConfigurationItemErrors ApplyConfigurationItems (DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, System.Collections.Generic.IDictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue?> values)
		{
			onConsole?.Invoke ($"...CPLLCSDKExtension:ApplyConfigurationItems, action={action}, stepId={stepId}");

			// Example: the first Get for a step other than KEY_STEP sees roAction still true and
			// sets linkTryAgain. The next line then clears roAction, so later Gets leave
			// linkTryAgain false. ValueChanged and KEY_STEP calls never clear roAction.
			linkTryAgain = roAction && action == DataDrivenConfigurationController.ApplyConfigurationAction.Get;
			if ((action != DataDrivenConfigurationController.ApplyConfigurationAction.ValueChanged) && (stepId != "KEY_STEP"))
				roAction = false;

			// KEY_STEP is answered with null before any base handling or license checks.
			if (stepId == "KEY_STEP")
				return null;

			base.ApplyConfigurationItems (action, stepId, values);

			//	L I C E N S E	K E Y
			if ((eDict.Count == 0) && (!isLicenseManager))
			{
				// Only reached when the base left eDict empty. _licenseKey is reread from nd only
				// when the attribute changed; otherwise the stored value is passed again with
				// changed false.
				var hasKey = Attributes.ContainsKey ("licensekey");
				var changed = hasKey && Attributes ["licensekey"].Changed;
				if (changed)
					_licenseKey = nd.getString ("licensekey");
				GetLicense ().applyKey (hasKey, changed, _licenseKey);
			}

			onConsole?.Invoke ("...exiting CPLLCSDKExtension:ApplyConfigurationItems");
			return handleApplyConfigurationItemsReturn ();
		}

		//	___________________________________________________________________________________________________________
		protected override void establishConfiguration (DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
		{
			onConsole?.Invoke ("...establishConfiguration");

			// Definition items are filled in before the controller is built from nd.Args, and the
			// same controller is handed to nd.
			CPLLCIO.fillIn (nd.Args.Definition.Items);
			ConfigurationController = new DelegateDataDrivenConfigurationController (nd.Args, func);
			nd.ConfigurationController = ConfigurationController;
		}

		//	___________________________________________________________________________________________________________
		public static bool nativePools (DriverControllerCreationArgs args)
		{
			return false;
		}

		public ConfigurationItemErrors handleApplyConfigurationItemsReturn ()
		{
			onConsole?.Invoke ($"...handleApplyConfigurationItemsReturn, linkTryAgain={linkTryAgain}");

			// On that first Get, while a relink poll is pending, m-get entries are dropped from
			// eDict before the base builds the result. Keys are collected first because a
			// dictionary cannot change while it is enumerated.
			if (linkTryAgain)
			{
				bool relinkPending;
				lock (linkThreadLock)
				{
					relinkPending = linkPoll != null;
				}
				if (relinkPending)
				{
					var removing = new System.Collections.Generic.List<string> ();
					foreach (var ent in eDict)
					{
						if (ent.Value == "m-get")
							removing.Add (ent.Key);
					}
					foreach (var item in removing)
						eDict.Remove (item);

					if (removing.Count > 0)
						onConsole?.Invoke ("...removed m-get errors from eDict");
				}
			}

			return base.handleApplyConfigurationItemsReturn ();
		}

		//	___________________________________________________________________________________________________________
		protected void invalidIPAddress ()
		{
			onConsole?.Invoke ("...invalidIPAddress");

			// This and the three helpers below pass eDict and nd to CPLLCIO; eDict is the error
			// map read by handleApplyConfigurationItemsReturn.
			CPLLCIO.invalidIPAddress (eDict, nd);
		}

		protected void invalidUsernamePassword ()
		{
			onConsole?.Invoke ("...invalidUsernamePassword");

			CPLLCIO.invalidUsernamePassword (eDict, nd);
		}

		protected void invalidToken ()
		{
			onConsole?.Invoke ("...invalidToken");

			CPLLCIO.invalidToken (eDict, nd);
		}

		protected void invalidURL ()
		{
			onConsole?.Invoke ("...invalidURL");

			CPLLCIO.invalidURL (eDict, nd);
		}

		//	___________________________________________________________________________________________________________
		protected void toConsole (string msg)
		{
			GetDebugSwitch ().Log (msg);
		}

		//	___________________________________________________________________________________________________________
		private void onLicenseInspection ()
		{
			onConsole?.Invoke ($"...onLicensed, lic={GetLicense ().isLicensed}, islicensed={isLicensed}");

			// Only a change of state acts: isLicensed is updated, onIsLicensed or onLicenseExpired
			// runs, and licenseStateChanged receives the new value.
			if (isLicensed == GetLicense ().isLicensed)
				return;

			isLicensed = GetLicense ().isLicensed;
			if (isLicensed)
				onIsLicensed ();
			else
				onLicenseExpired ();
			licenseStateChanged (isLicensed);
		}
	}
}
