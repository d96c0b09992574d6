/*
 * Holds the match search targets and a confirmed scene shared by the whole process. Setting
 * ConfirmedScene stores the value and then passes it to OnSceneConfirmed, if a handler is set.
 */
using System.Collections.Generic;

namespace GameClient.UI.MainMenu
{
	public class MatchSearchingModel
	{
		public List<string> SearchTarget = new List<string>();
		public readonly int TimeForAutoSearch;

		private static string confirmedScene;

		public static System.Action<string> OnSceneConfirmed { get; set; }

		public static string ConfirmedScene
		{
			get { return confirmedScene; }
			set
			{
				confirmedScene = value;
				if (OnSceneConfirmed != null)
				{
					OnSceneConfirmed(value);
				}
			}
		}
	}
}
