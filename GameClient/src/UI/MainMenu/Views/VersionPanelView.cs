/*
 * Shows a version label read once in Awake from an XML text asset in Resources. The root version
 * element's text goes into the label and the image holding it is activated; a missing asset or
 * unreadable XML leaves the panel unchanged.
 */
namespace GameClient.UI.MainMenu.Views
{
    using UnityEngine;
    using UnityEngine.UI;
    using System.Xml;
    using GameClient.Network;

    public sealed class VersionPanelView : MonoBehaviour, IReferencingObject
	{
		private string path = "general/service_texts/version";
        private Text versionText;
        private Image versionImage;
        private string url;

        private void Awake()
        {
            versionText = transform.FindChildComponent<Text>("VersionImg*/VersionText*");
            versionImage = transform.FindChildComponent<Image>("VersionImg*");

            url = Launcher.ConfigStorage.resourceUrl + "general/service_texts/version.xml";
            TryShowVersion();
        }

        public void InitReferences() {}

        private void TryShowVersion()
        {
            var document = new XmlDocument();
            
            TextAsset loadedVersion = Resources.Load<TextAsset>(path);

            // No asset means no version is shown and nothing is logged.
            if (loadedVersion == null)
            {
                return;
            }

            // A parse failure is logged with the exception message instead of thrown.
            try
            {
                document.LoadXml(loadedVersion.text);
            }
            catch (System.Exception e)
            {
                ClientMonitor.logger.Log(Common.Debug.LogTag.MainMenuLocal, "version.xml saved with UTF-8 BOM, check it. " + e.Message);
                return;
            }
            // Expects a root element named version; its inner text becomes the label.
            versionText.text = document.SelectSingleNode("version").InnerText;
            versionImage.gameObject.SetActive(true);
        }
    }
}
