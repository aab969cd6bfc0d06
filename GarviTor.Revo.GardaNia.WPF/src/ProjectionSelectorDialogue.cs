namespace GarviTor.Revo.GardaNia
{
	/// <summary>
	/// Shows a projection selector dialogue from the Revo-wide functionality
	/// </summary>
	public static class ProjectionSelectorDialogue
	{
		/// <summary>
		/// Shows a single projection selector with selection 
		/// </summary>
		public static bool Show( string initialProjection, string initialZone, out string selectedProjection, out string selectedZone )
		{
			// Forwards to the shared selector, adding only the app's message button style. Returns
			// the dialogue's result; the out values come straight from it.
			return global::GarviTor.DotSpatial.Utilities.Projections.ProjectionSelectorDialogue.Show( GardaNiaWPFInfo.MessageButtonStyle, initialProjection, initialZone, out selectedProjection, out selectedZone );
		}
	}
}
