/*
 * Toggles full screen on each F12 press, turning it off or switching on at the display's current
 * resolution.
 */
using UnityEngine;

namespace GameClient
{
	public class FullScreenSwitcher: MonoBehaviour 
	{
		private void Update()
		{
		    if( Input.GetKeyDown( KeyCode.F12 ) )
		    {
		        if( Screen.fullScreen )
		            Screen.fullScreen = false;
		        else
		        {
		            Screen.SetResolution( Screen.currentResolution.width, Screen.currentResolution.height, true );
		        }
		    }
		}
	}
}
