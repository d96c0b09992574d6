/*
 * Loads UI text for the system language from an XML resource into a key-to-text dictionary and a
 * list of loading-screen advice lines. The constructor stores itself in the static instance and
 * registers with SingletonManager. Initialize then loads the file, and GetLocalizedValue answers
 * lookups from whatever was loaded.
 */
using GameClient;
using System.Collections.Generic;
using System.Xml;
using UnityEngine;

public class LocalizationManager : IInitializator {
    public static LocalizationManager instance;
    public LinkedList<string> loadingScreenAdvicesTexsts;

    const string ADVICES_TEXTS_TAG_NAME = "LoadingScreenAdvice";

    string missingTextString = "Localized '{0}' not found";

	Dictionary<string, string> localizedText;

    public LocalizationManager()
    {
        instance = this;
        SingletonManager.AddInitializator(this);
    }

    public void Initialize()
    {
        // The language enum's name becomes the resource path; for example, English gives
        // Localization/English.
        LoadLocalizedText("Localization/" + SetLanguage());
        GameClient.UI.MainCanvas.AddProgress(0.15f);
    }

    /// <summary>
    /// Expects a Texts element whose children are named by key and carry their text in the first
    /// attribute. A missing file is logged and leaves both collections empty, while a file without
    /// Texts throws.
    /// </summary>
    void LoadLocalizedText(string filePath) {
		localizedText = new Dictionary<string, string> ();

		loadingScreenAdvicesTexsts = new LinkedList<string>();

        TextAsset file = new TextAsset();
        file = Resources.Load<TextAsset>( filePath );
        
		if (file != null) {
			XmlDocument xmlDocument = new XmlDocument();
			xmlDocument.LoadXml(file.text);

			var childNodes = xmlDocument.SelectSingleNode("Texts");
			if (childNodes == null) {
				throw new System.NullReferenceException("File '" + filePath + "' doesn't have node 'Texts'");
			}

			foreach (XmlNode childNode in childNodes.ChildNodes) {
				// The first occurrence of a key wins, and later ones only log a warning. Advice
				// elements are never put in the dictionary, so any number of them are kept, in
				// file order.
				if (!localizedText.ContainsKey (childNode.Name)) {
					if (childNode.Name != ADVICES_TEXTS_TAG_NAME) {
						localizedText.Add (childNode.Name, childNode.Attributes [0].Value);
					} else {
						loadingScreenAdvicesTexsts.AddLast(childNode.Attributes[0].Value);
					}
				} else {
					Debug.LogWarning ("Localization key dublicated! Path: " + filePath + ", key " + childNode.Name);
				}
			}

			Debug.Log ("Data loaded, dictionary contains: " + localizedText.Count + " entries");
		} else {
			Debug.LogError ("Cannot find localization file! Path: " + filePath);
		}
	}

	public string GetLocalizedValue(string key) {
		if (localizedText.ContainsKey (key)) {
			return localizedText[key];
		} else {
			Debug.LogWarning ("Localized text doesn't found! Key = " + key);
			// A missing key returns a visible placeholder such as Localized 'Title' not found
			// instead of throwing.
			return string.Format(missingTextString, key);
		}
	}

    /// <summary>
    /// Выставляет текущий язык в зависимости от системного
    /// </summary>
	SystemLanguage SetLanguage() {
        var sysLang = Application.systemLanguage;
        Debug.Log("System language: " + sysLang);

        // Only English and Russian pass through; every other system language falls back to
        // English.
        switch (sysLang)
        {
            case SystemLanguage.English: return SystemLanguage.English;

            case SystemLanguage.Russian: return SystemLanguage.Russian;
        }

        return SystemLanguage.English;
	}
}
