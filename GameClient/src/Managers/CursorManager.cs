/*
 * Each frame frees the cursor lock and shows the cursor only inside the Unity editor, while F1
 * toggles alwaysShow.
 */
using UnityEngine;

namespace GameClient.Managers
{
    public class CursorManager : MonoBehaviour
    {
        bool alwaysShow;

        void Update()
        {
            if (Input.GetKeyDown(KeyCode.F1))
            {
                alwaysShow = !alwaysShow;
            }
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = Application.isEditor;
        }
    }
}
