/*
 * Shows three warning icons, for packet loss, high ping and low frame rate, each fading in once
 * its condition has lasted past a threshold and fading out otherwise. Every frame, Update keeps a
 * run-length timer for each condition, turns it into a clamped alpha for the matching image, and
 * raises a display counter on GameMatch once for each stretch in which a warning is shown.
 */
using UnityEngine;
using UnityEngine.UI;
using GameClient.Network;

namespace GameClient.UI.HUD
{
public class BadConnectionIcon : MonoBehaviour {

    private GameObject badConnectionIconObject;
    private Image packetLossImage;
    private Image highPingImage;
    private Image lowFpsImage;

    private const float showSpeed = 1.15f; ///< Exact value for 1 secont to hide.
    private const float badConnectionTimeThreshold = 1.15f; ///< Exact value equals 1 second to hide.

    /// <summary>
    /// A frame lasting 0.065 s or longer, which is about 15 frames per second or fewer, counts
    /// toward the low-fps timer.
    /// </summary>
    private const float deltaTimeThreshold = 0.065f; ///< FPS < 15.

    /// <summary>
    /// Seconds each condition has held without a break; any frame without the condition resets its
    /// timer to zero.
    /// </summary>
    private float packetLossTimer;
    private float highPingTimer;
    private float lowFpsTimer;

    private float packetLossIconAlpha;
    private float highPingIconAlpha;
    private float lowFpsIconAlpha;

    /// <summary>
    /// Edge flags that make each GameMatch counter rise once when its timer crosses the threshold,
    /// not on every frame it stays above it.
    /// </summary>
    private bool packetLostDisplayTrigger;
    private bool highPingDisplayTrigger;
    private bool lowFpsDisplayTrigger;

    // Use this for initialization
    void Awake() {
        Transform transform = this.transform.Find("BadConnection");
        badConnectionIconObject = transform.gameObject;
        packetLossImage = transform.Find("PacketLoss").gameObject.GetComponent<Image>();
        highPingImage = transform.Find("HighPing").gameObject.GetComponent<Image>();
        lowFpsImage = transform.Find("LowFps").gameObject.GetComponent<Image>();
    }

    void Update() {

        float deltaTime = Time.deltaTime;

        if (GameMatch.instance.isPacketLoss) {
            packetLossTimer += deltaTime;
        } else {
            packetLossTimer = 0;
        }

        if (GameMatch.instance.isHighPing) {
            highPingTimer += deltaTime;
        } else {
            highPingTimer = 0;
        }

        if (deltaTime >= deltaTimeThreshold) {
            lowFpsTimer += deltaTime;
        } else {
            lowFpsTimer = 0;
        }


        // Alpha changes by 1.15 per second, so a full fade in or out takes about 0.87 s, and
        // fading in starts only after a condition has lasted 1.15 s.
        float speed = showSpeed * deltaTime;

        packetLossIconAlpha = Mathf.Clamp01(packetLossIconAlpha + (packetLossTimer >= badConnectionTimeThreshold ? speed : -speed));
        highPingIconAlpha = Mathf.Clamp01(highPingIconAlpha + (highPingTimer >= badConnectionTimeThreshold ? speed : -speed));
        lowFpsIconAlpha = Mathf.Clamp01(lowFpsIconAlpha + (lowFpsTimer >= badConnectionTimeThreshold ? speed : -speed));

        packetLossImage.color = new Color(1f, 1f, 1f, packetLossIconAlpha);
        highPingImage.color = new Color(1f, 1f, 1f, highPingIconAlpha);
        lowFpsImage.color = new Color(1f, 1f, 1f, lowFpsIconAlpha);

        if (highPingTimer >= badConnectionTimeThreshold) {
            if (!highPingDisplayTrigger) {
                GameMatch.instance.highPingDisplayCounter++;
                highPingDisplayTrigger = true;
            }
        } else {
            highPingDisplayTrigger = false;
        }

        if (lowFpsTimer >= badConnectionTimeThreshold) {
            if (!lowFpsDisplayTrigger) {
                GameMatch.instance.lowFpsDisplayCounter++;
                lowFpsDisplayTrigger = true;
            }
        } else {
            lowFpsDisplayTrigger = false;
        }

        if (packetLossTimer >= badConnectionTimeThreshold) {
            if (!packetLostDisplayTrigger) {
                GameMatch.instance.packetLostDisplayCounter++;
                packetLostDisplayTrigger = true;
            }
        } else {
            packetLostDisplayTrigger = false;
        }


    }
}
}
