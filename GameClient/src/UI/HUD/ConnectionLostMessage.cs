/*
 * Shows or hides a connection warning each frame, checking in this order: the current match
 * already has a finish table, no game time has arrived yet, or the game server timeout has grown
 * too long. The reconnect text is built from the Text's authored content, and
 * GameMatch.connectionLostDisplayCounter rises once for each stretch of that warning.
 */
using UnityEngine;
using UnityEngine.UI;
using GameClient.Network;

namespace GameClient.UI.HUD
{
public class ConnectionLostMessage : MonoBehaviour {

    private Text message;
    private string messageTemplate;
    private GameObject connectionLostMessageObject;
    private bool connectionLostDisplayTrigger;

    // Use this for initialization
    void Awake() {
        Transform messageTrans = transform.Find("ConnectionLostMessage");
        connectionLostMessageObject = messageTrans.gameObject;
        message = messageTrans.Find("Text").GetComponent<Text>();
        // Keeps the authored text as the template whose [TIME] token is replaced later.
        messageTemplate = message.text;
        connectionLostMessageObject.SetActive(false);
    }


    // Update is called once per frame
    void Update() {

        if (LobbyNet.instance.LastMatchFinishTable != null &&
            LobbyNet.instance.LastMatchFinishTable.matchId == LobbyNet.instance.CurrentMatchId) {

            connectionLostMessageObject.SetActive(false);

        } else if (GameMatch.instance.localTime == 0 && GameMatch.instance.DataCurrentTimeout > 4500) {

            // Before any game time exists (localTime 0), a data timeout above 4500 shows the
            // waiting-for-players text instead of the reconnect text.
            connectionLostMessageObject.SetActive(true);
            string connectingMessage = LocalizationManager.instance.GetLocalizedValue("WaitingForPlayersList");

            if (message.text != connectingMessage)
                message.text = connectingMessage;

                

        } else if (GameMatch.instance.GSCurrentTimeout > 4000 && !GameMatch.instance.IsFinished()) {

            connectionLostMessageObject.SetActive(true);
            // The timeout is divided by 1000 with integer division, e.g. 4700 shows 4.
            string reconnectMessage = messageTemplate.Replace("[TIME]", (GameMatch.instance.GSCurrentTimeout / 1000).ToString());

            if (message.text != reconnectMessage) {
                message.text = reconnectMessage;
            }

            if (connectionLostDisplayTrigger) {
                return;
            }

            GameMatch.instance.connectionLostDisplayCounter++;
            connectionLostDisplayTrigger = true;

        } else {

            connectionLostMessageObject.SetActive(false);
            // Only this branch clears the flag, so a switch to the waiting text does not allow a
            // second count.
            connectionLostDisplayTrigger = false;
        }
    }
}
}
