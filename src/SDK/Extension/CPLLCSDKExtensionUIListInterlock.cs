using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Extension
{
	//	___________________________________________________________________________________________________________
	/// <summary>
	/// A button list whose pressed link becomes the current one: the current link shows level
	/// ("Cover2_level"), the others 0; coverType and the mode are shown with the list.
	/// </summary>
	public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
	{
		private readonly int level;
		private int current = 0;

		//	___________________________________________________________________________________________________________
		public CPLLCSDKExtensionUIListInterlock (ICPLLCOwner owner, string coverType, int level, string item, int number) :
			base (owner, item, number)
		{
			this.level = level;
			owner.Entity.Properties [item + "_coverType"] = coverType;
		}

		/// <summary>The pressed link's name, empty before any press.</summary>
		public string Current => current > 0 ? names [current - 1] : string.Empty;

		public void setMode (string mode)
		{
			owner.Entity.Properties [item + "_mode"] = mode;
		}

		protected override void pressed (int link)
		{
			current = link;
			update ();
			base.pressed (link);
		}

		public override void update ()
		{
			base.update ();
			for (int i = 1; i <= number; i++)
				owner.Entity.Properties [item + i + "_level"] = i == current ? level : 0;
		}
	}
}
