using System.Collections.Generic;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.Definition;

namespace SOLNOTEC.Support
{
	//	___________________________________________________________________________________________________________
	/// <summary>
	/// The setup's input and output: defaults shown filled in, and the errors a driver reports on
	/// the fields named by nd.errorsOn.
	/// </summary>
	public static class CPLLCIO
	{
		//	___________________________________________________________________________________________________________
		public static bool isTesting ()
		{
#if DEBUG
			return true;
#else
			return false;
#endif
		}

		//	___________________________________________________________________________________________________________
		public static void fillIn (List<ConfigurationItem> items)
		{
			foreach (var item in items)
				if (item.Value == null)
					item.Value = item.Default;
		}

		//	___________________________________________________________________________________________________________
		public static void invalidIPAddress (IDictionary<string, string> eDict, SOLNOTECDefinition nd)
		{
			put (eDict, nd, nd.error);
		}

		public static void invalidUsernamePassword (IDictionary<string, string> eDict, SOLNOTECDefinition nd)
		{
			put (eDict, nd, "w_i_u_p");
		}

		public static void invalidToken (IDictionary<string, string> eDict, SOLNOTECDefinition nd)
		{
			put (eDict, nd, "w_i_t");
		}

		public static void invalidURL (IDictionary<string, string> eDict, SOLNOTECDefinition nd)
		{
			put (eDict, nd, "w_i_u");
		}

		private static void put (IDictionary<string, string> eDict, SOLNOTECDefinition nd, string error)
		{
			foreach (var key in nd.errorKeys)
				eDict [key] = error;
		}
	}
}
