using System.Windows;

namespace GarviTor.Revo.GardaNia
{
	/// <summary>
	/// Common code source for accessing information about the common/shared WPF pieces that are used by all Revo applications
	/// </summary>
	public static class GardaNiaWPFInfo
	{
		public static Style MessageButtonStyle {
			get {
				try {
					// Null when the resource is missing or not a Style; the catch returns an empty
					// Style, e.g. when Application.Current is null.
					return Application.Current.Resources[ "NonToggleButton" ] as Style;
				}
				catch { return new Style(); }
			}
		}
	}
}
