using GarviTor.WPF.Dialogues;

namespace GarviTor.Revo.GardaNia
{
	/// <summary>
	/// Holds on to a shared instance of the DialogServices for use across the application
	/// </summary>
	public class DiscoDialogueServices
	{
		#region Public properties

		private static DialogueServices m_DiscoDialogues;
		public static DialogueServices DiscoDialogues
		{
			get {
				// Built lazily on first read, so Application.Current resources exist by then; the
				// style is captured once and later resource changes are not seen.
				if( m_DiscoDialogues == null )
					m_DiscoDialogues = new DialogueServices( GardaNiaWPFInfo.MessageButtonStyle );
				return m_DiscoDialogues;
			}
		}

		#endregion

		#region ctors

		private DiscoDialogueServices() { }
		static DiscoDialogueServices() // ensure init when accessed
		{ }

		#endregion
	}
}
