/*
 * Measures frames per second over windows of updateInterval real-time seconds and publishes the
 * result in the static globalFps, which reads -1 while the component is disabled. When the display
 * is enabled, it also shows the average render time from GraphicsDebugTimer.
 */
using UnityEngine;
using UnityEngine.UI;
using GameClient.Managers;

namespace GameClient.UI.HUD
{
public class FpsIndicator : MonoBehaviour
{
    public float updateInterval = 0.5F;

    public static int globalFps = -1;

    private Text fpsText;
    private Text renderText;
    private bool enabled;

    // Framerate
    private double lastInterval;
    private int frames = 0;

    void Awake()
    {
        fpsText = transform.Find("FPS").GetComponent<Text>();
        renderText = transform.Find("Render").GetComponent<Text>();
        enabled = Launcher.ConfigStorage.autoserverProxy.Length != 9;

        lastInterval = Time.realtimeSinceStartup;
        frames = 0;
    }

    void OnDisable()
    {
        globalFps = -1;
    }
    void Update()
    {
        ++frames;

        float timeNow = Time.realtimeSinceStartup;
        if (timeNow > lastInterval + updateInterval)
        {
            // E.g. 31 frames over 0.52 s gives 59.6, truncated to 59.
            float fps = (float)(frames / (timeNow - lastInterval));
            frames = 0;
            lastInterval = timeNow;
            globalFps = (int)fps;

            if (enabled)
            {
                fpsText.text = GuiManager.cachedText[(int)fps];

                var timer = GraphicsDebugTimer.Instance;
                if (timer != null)
                {
                    // Average render time per frame in milliseconds, clamped to 0 through 999
                    // before the cached-text lookup; the timer's accumulators are then cleared for
                    // the next window.
                    int renderMs = (int)(timer.renderInterval / timer.renderFrames * 1000);
                    renderMs = Mathf.Clamp(renderMs, 0 , 999);
                    renderText.text = GuiManager.cachedText[renderMs];

                    timer.renderInterval = 0;
                    timer.renderFrames = 0;
                }
            }
        }
    }
}
}
