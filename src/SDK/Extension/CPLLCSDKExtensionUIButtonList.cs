using System;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Extension
{
	//	___________________________________________________________________________________________________________
	/// <summary>
	/// The links shown to the host: one command per link, named item and number ("Publish1"), and a
	/// property of the same name that shows the link's name.
	/// </summary>
	public class CPLLCSDKExtensionUIButtonList
	{
		protected readonly ICPLLCOwner owner;
		protected readonly string item;
		protected readonly int number;

		public string [] names;
		public Action<int> onPressed;

		//	___________________________________________________________________________________________________________
		public CPLLCSDKExtensionUIButtonList (ICPLLCOwner owner, string item, int number)
		{
			this.owner = owner;
			this.item = item;
			this.number = number;
			names = new string [number];
		}

		public void establishActions ()
		{
			for (int i = 1; i <= number; i++)
			{
				int link = i;
				owner.Entity.Commands [item + link] = () => pressed (link);
			}
		}

		protected virtual void pressed (int link)
		{
			onPressed?.Invoke (link);
		}

		public virtual void update ()
		{
			for (int i = 1; i <= number; i++)
				owner.Entity.Properties [item + i] = names [i - 1];
		}

		public void Dispose ()
		{
			for (int i = 1; i <= number; i++)
				owner.Entity.Commands.Remove (item + i);
		}
	}
}
