/*
 * Button contract exposing its Transform and reacting when its prefab hides.
 */
using UnityEngine;

namespace GameClient.UI.MainMenu
{
    public interface IPrefabButton
    {
        Transform Transform { get; }
        void OnPrefabHide();
    }
}
