/*
 * Fills a side-by-side grid that compares the equipped item's stats with a candidate item's stats.
 * The constructor caches one "current" label and one "new" label per stat, keyed by the property
 * names of EquipItemStats. ShowComparison reads the stat values by reflection, writes them into
 * those labels, and colours each new value by whether it falls below the equipped one. The grid is
 * shown and hidden by alpha only.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.MainMenu.Views
{
    public sealed class StatsComparerView
    {
        Text equippedNameLabel;
        Text targetNameLabel;
        string[] statNames;
        CanvasGroup canvasGroup;
        Dictionary<string, Text> equippedItemStatsLabels = new Dictionary<string, Text>();
        Dictionary<string, Text> targetItemStatsLabels = new Dictionary<string, Text>();
        /// <summary>
        /// Gold marks a new value at least equal to the equipped one; grey marks a lower one.
        /// </summary>
        Color32 increasedTextColor = new Color32(255, 201, 23, 255);
        Color32 decreasedTextColor = new Color32(135, 135, 135, 255);

        public StatsComparerView(Transform gridTransform)
        {
            equippedNameLabel = gridTransform.FindChildComponent<Text>("ItemNames*/staticVs*/equipped*");
            targetNameLabel = gridTransform.FindChildComponent<Text>("ItemNames*/staticVs*/new*");
            canvasGroup = gridTransform.GetComponent<CanvasGroup>();

            // statNames must be filled before the loop below reads it.
            FillStatsNames();

            foreach(string statName in statNames)
            {
                equippedItemStatsLabels[statName] = gridTransform.FindChildComponent<Text>(
                    string.Format("{0}*/current*", statName));
                targetItemStatsLabels[statName] = gridTransform.FindChildComponent<Text>(
                    string.Format("{0}*/new*", statName));
            }
        }

        /// <summary>
        /// Each stat property must hold a boxed float, since it is unboxed as float and then
        /// truncated to int: 12.7 shows as "12". Property names on both stat objects must match the
        /// cached label keys, or the dictionary indexer throws. The candidate's stats come from key
        /// 1 of its Stats map. Missing stats on either item are logged and then thrown as
        /// KeyNotFoundException.
        /// </summary>
        public void ShowComparison(EquipItemPossession equippedWeapon, EquipItemInfo targetWeapon)
        {
            equippedNameLabel.text = LocalizationManager.instance.GetLocalizedValue(equippedWeapon.Name);
            targetNameLabel.text = LocalizationManager.instance.GetLocalizedValue(targetWeapon.Name);

            if (equippedWeapon.Stats == null)
            {
                ClientMonitor.logger.Error(Common.Debug.LogTag.UI, 
                    string.Format("WeaponDisplayStats for weapon {0}(item id: {1}) doesn't setted)", 
                    equippedWeapon.Name, equippedWeapon.Id));

                throw new KeyNotFoundException(
                    string.Format("WeaponDisplayStats for weapon {0}(item id: {1}) doesn't setted)",
                    equippedWeapon.Name, equippedWeapon.Id));
            }

            foreach (PropertyInfo field in equippedWeapon.Stats.GetType().GetProperties())
            {
                equippedItemStatsLabels[field.Name].text = 
                    ((int)(float)field.GetValue(equippedWeapon.Stats, null)).ToString();
            }

            if (!targetWeapon.Stats.ContainsKey(1))
            {
                ClientMonitor.logger.Error(Common.Debug.LogTag.UI, 
                    string.Format("WeaponDisplayStats for weapon {0}(item id: {1}) doesn't setted)", 
                    targetWeapon.Name, equippedWeapon.Id));

                throw new KeyNotFoundException(
                    string.Format("WeaponDisplayStats for weapon {0}(item id: {1}) doesn't setted)",
                    targetWeapon.Name, equippedWeapon.Id));
            }

            foreach (PropertyInfo field in targetWeapon.Stats[1].GetType().GetProperties())
            {
                targetItemStatsLabels[field.Name].text = 
                    ((int)(float)field.GetValue(targetWeapon.Stats[1], null)).ToString();

                // Compares the integers just written to the labels. Example: equipped 40 and new
                // 35 colour the new value grey; equal values count as increased.
                if (int.Parse(equippedItemStatsLabels[field.Name].text) > int.Parse(targetItemStatsLabels[field.Name].text))
                {
                    targetItemStatsLabels[field.Name].color = decreasedTextColor;
                }
                else
                {
                    targetItemStatsLabels[field.Name].color = increasedTextColor;
                }
            }
        }

        private void FillStatsNames()
        {
            PropertyInfo[] propertiesInfo = typeof(EquipItemStats).GetProperties();
            statNames = new string[propertiesInfo.Length];

            for (int i = 0; i < propertiesInfo.Length; i++)
            {
                statNames[i] = propertiesInfo[i].Name;
            }
        }

        /// <summary>
        /// Only alpha changes here; the canvas group's raycast blocking and interactivity are left
        /// as they are.
        /// </summary>
        public void ShowGrid()
        {
            canvasGroup.alpha = 1;
        }

        public void HideGrid()
        {
            canvasGroup.alpha = 0;
        }
    }
}
