/*
 * Destroys a GameObject once a delay in real time since startup has passed, so Time.timeScale has
 * no effect, and ExecuteInEditMode lets it run in the editor.
 */
using UnityEngine;

namespace GameClient
{
    [ExecuteInEditMode] 
    public class GameObjectRealTimeDestructor : MonoBehaviour
    {
    	private bool destroyed;
    	private float startTime;
    	private float destroyTime;
    	 
        public static void Destroy(GameObject obj, float time)
        {
            var comp = obj.AddComponent<GameObjectRealTimeDestructor>();
            // Awake has already run inside AddComponent, so startTime is the moment of this call.
            comp.destroyTime = time; 
        }
        	
        private void Awake()
        {
            startTime = Time.realtimeSinceStartup;
        }

        private void Update()
        {
            if(Time.realtimeSinceStartup - startTime >= destroyTime && !destroyed)
            {
                DestroyImmediate( gameObject );
                destroyed = true;
            }
        }
     
    }
}
