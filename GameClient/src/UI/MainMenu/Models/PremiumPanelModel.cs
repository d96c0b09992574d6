/*
 * Computes the premium time left from the first current-subscription row, measured against the
 * client clock corrected by the client-server offset. No rows gives zero, and an expired row gives
 * a negative span.
 */
using System;
using GameClient.Network;

namespace GameClient.UI.MainMenu.Models
{
    public sealed class PremiumPanelModel
    {
        public TimeSpan GetPremiumTimeLeft()
        {
            var lastEnteredPlayerSubscription = LobbyNet.instance.Users.currentSubscriptionStatus.data;
            return lastEnteredPlayerSubscription.Length == 0
                ? TimeSpan.Zero
                : lastEnteredPlayerSubscription[0].expireTime.Subtract(DateTime.Now.Subtract(MainMenuModel.ClientServerTimeDiff));
        }
    }
}
