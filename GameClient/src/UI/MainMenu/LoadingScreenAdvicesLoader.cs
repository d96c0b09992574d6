/*
 * Shows loading-screen advice on the attached Text, keeping one shared instance and stepping
 * through a shuffled copy of the localized advice list.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System;
using System.Linq;

namespace GameClient.UI.MainMenu
{
    public class LoadingScreenAdvicesLoader : MonoBehaviour
    {
        System.Random rand = new System.Random();

        public static LoadingScreenAdvicesLoader Instance { get; private set; }
        string[] texts;
        Text label;
        int currentTextIndex;

        public float FadeTime = 0.5f;

        void Awake()
        {
            // A later instance destroys only its own component and leaves the first one as
            // Instance.
            if (Instance)
            {
                Destroy(this);

                return;
            }

            Instance = this;

            label = GetComponent<Text>();  
            
            Init(LocalizationManager.instance.loadingScreenAdvicesTexsts);
            SwitchText();
        }

        void Init(LinkedList<string> advices)
        {
            if (advices != null)
            {
                texts = new string[advices.Count];
                // Ordering by a fresh random key per element shuffles the list, so three advices
                // can come out in any of six orders.
                texts = advices.OrderBy(x => rand.Next()).ToArray();
            }
        }

        public void SwitchText()
        {
            // Wraps to 0 after the last text, so calls repeat the same shuffled order.
            if (currentTextIndex > texts.Length - 1)
                currentTextIndex = 0;

            label.text = texts[currentTextIndex++];
        }
    }
}
