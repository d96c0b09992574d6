using UnityEngine;
using UnityEngine.UI;

public class LocalizedText : MonoBehaviour
{
    public string key;
    // Start is called before the first frame update
    void Start()
    {
        // Runs once, so the text won't follow a later language change; it needs a Text component
        // and an existing LocalizationManager.instance.
        GetComponent<Text>().text = LocalizationManager.instance.GetLocalizedValue(key);
    }
}
