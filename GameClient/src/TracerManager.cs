/*
 * Unity component that holds tracer delay, length, speed and speed-deviation settings, reached
 * through a static instance that Awake assigns.
 */
using UnityEngine;
using UnityEngine.UI;

namespace GameClient
{
    internal class TracerManager : MonoBehaviour
    {
        public static TracerManager instance;

        void Awake()
        {
            instance = this;
        }

        public float tracerDelay = 50;

        public float tracerLength = 1;

        public float tracerSpeed = 150;

        public float tracerSpeedDeviation = 25;
    }
}
