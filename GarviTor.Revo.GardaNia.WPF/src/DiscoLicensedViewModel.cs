using GarviTor.Licensing.Utilities;

namespace GarviTor.Revo.GardaNia
{
	/// <summary>
	/// Generic license viewmodel (for Revo) that implements the INotifyPropertyChanged interface for use with WPF dialogues
	/// </summary>
	public abstract class DiscoLicensedViewModel : LicensedViewModel
	{
		/// <summary>
		/// Supplies the app's message button style to the base, so derived screens only pass
		/// licence info and title.
		/// </summary>
		public DiscoLicensedViewModel( ApplicationLicenceInfo applicationLicenceInfo, string messageTitleText )
			: base( applicationLicenceInfo, messageTitleText, GardaNiaWPFInfo.MessageButtonStyle )
		{ }
	}
}
