/*
 * Reads, once at construction, how much hard currency the bundle named "ad_reward" grants, and
 * exposes it read-only. The bundle's id is looked up by name. That id is then paired with the
 * hard-currency item id to find the bundle-content row whose amount becomes the award.
 */
using System.Linq;
using Common;
using ES;
using GameClient.Network;

namespace GameClient.UI.MainMenu.Models
{
    public sealed class AdsPanelModel
    {
        public AdsPanelModel()
        {
            FillAwardAmount();
        }

        public int AwardAmount
        {
            get { return awardAmount; }
        }

        private void FillAwardAmount()
        {
            var bundleId = LobbyNet.instance.Items.bundle.First(b => b.name == "ad_reward");
            var bundleContentId = LobbyNet.instance.Items.bundleContent.First(bc =>
                    bc.bundle == bundleId && bc.item == ItemsManager.Instance.HardCurrencyId
            );
            BundleContent bundleContent;
            // If the content row can't be copied, a warning is logged and awardAmount keeps its
            // default of zero, which the log line below then reports.
            if (!LobbyNet.instance.Items.bundleContent.TryGetCopy(bundleContentId, out bundleContent))
                ClientMonitor.logger.Warning(global::Common.Debug.LogTag.BusinessLogic, "Can't find bundleContent with id " + bundleContentId);
            else
                awardAmount = bundleContent.amount;

            ClientMonitor.logger.Log(global::Common.Debug.LogTag.BusinessLogic, "AwardAmount = " + awardAmount);
        }

        private int awardAmount;
    }
}
