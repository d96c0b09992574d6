/*
 * Shows friends ten per page, each with an avatar and an invite button. UpdatePage starts a
 * friends request for the current page and hides the list. Update polls the request status every
 * frame and closes with an error message on failure; once per completed request it fills the
 * names, starts the avatar downloads and enables paging. UpdateAvatars finishes those downloads on
 * later frames.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using GameClient.Network;
using UnityEngine.Networking;
using GameClient.Audio;
using GameClient.Loaders;

namespace GameClient.UI.MainMenu.Views
{
    public class VkInviteFriendsView : MonoBehaviour
    {
        const int FriendsPerPage = 10;

        /// <summary>
        /// Zero-based page index; the request offset is currentPage times FriendsPerPage, so page 2
        /// starts at friend 20.
        /// </summary>
        int currentPage;
        Item[] items;
        /// <summary>
        /// Total friend count reported with the list, used only for the page count.
        /// </summary>
        int friendsCount;

        Button prevButton;
        Button nextButton;

        Text pageInfo;

        /// <summary>
        /// Set once a completed response has been applied, so UpdateList runs once per request
        /// while UpdateAvatars keeps running every frame.
        /// </summary>
        bool updateComplete;

        void Awake()
        {
            var windowTransform = transform.Find("Window");

            var closeButton = windowTransform.Find("CloseButton").GetComponent<Button>();
            closeButton.onClick.AddListener(Close);

            prevButton = windowTransform.Find("PrevButton").GetComponent<Button>();
            prevButton.onClick.AddListener(PrevPage);

            nextButton = windowTransform.Find("NextButton").GetComponent<Button>();
            nextButton.onClick.AddListener(NextPage);

            pageInfo = windowTransform.Find("PageInfo").GetComponent<Text>();
            pageInfo.enabled = false;

            var friendsList = windowTransform.Find("List");

            // The template item is cloned for all ten slots and then destroyed, so the list holds
            // only the clones.
            var prefab = friendsList.Find("Item").gameObject;

            items = new Item[FriendsPerPage];
            for (int i = 0; i < FriendsPerPage; ++i)
            {
                var go = Instantiate(prefab);
                go.transform.SetParent(friendsList, false);

                // A per-iteration copy of i, because a C# for loop shares its variable among
                // lambdas and every button would otherwise invite slot 10.
                int slot = i;
                go.transform.Find("Button").GetComponent<Button>().onClick.AddListener(()=>InviteFriend(slot));

                items[i] = new Item
                {
                    gameObject = go,
                    avatar = go.transform.Find("Avatar").GetComponent<RawImage>(),
                    loadingImage = go.transform.Find("LoadingImage").GetComponent<Image>(),
                    name = go.transform.Find("Name").GetComponent<Text>()
                };
            }

            Destroy(prefab);

            UpdatePage();
        }

        void Update()
        {
            // Nothing changes while the request is in progress; any other status except Complete
            // counts as a failure.
            if (VkApi.GetRequestStatus(VkApi.RequestType.RefreshFriendsList) == VkApi.RequestStatus.InProgress)
                return;

            if (VkApi.GetRequestStatus(VkApi.RequestType.RefreshFriendsList) != VkApi.RequestStatus.Complete)
            {
                // The window is destroyed, and the error message shows the status value.
                Close();
                var messagesPanel = FindObjectOfType<MessagesPanelView>();
                var buttonParams = new MessagesPanelView.ButtonParams
                {
                    text = "OK",
                    action = () => 
                    { 
                        AudioManager.PlayUISound(MainMenuSoundNames.GetSoundName(MainMenuSoundNames.SoundType.buttonClick));
                        messagesPanel.HideMessage(); 
                    }
                };
                messagesPanel.ShowMessage("VK", "Error: " + VkApi.GetRequestStatus(VkApi.RequestType.RefreshFriendsList), new MessagesPanelView.ButtonParams[] { buttonParams });
                return;
            }

            UpdateAvatars();

            if (updateComplete)
                return;

            updateComplete = true;

            UpdateList();

            // Paging buttons are enabled only here, after data arrives, because UpdatePage
            // disables them.
            prevButton.interactable = currentPage > 0;
            nextButton.interactable = currentPage + 1 < GetPagesCount();

            pageInfo.enabled = true;
            UpdatePageInfoText();
        }

        int GetPagesCount()
        {
            // Rounds up so a partial last page counts: 23 friends give 3 pages, and on page index
            // 2 the next button stays off because 3 is not below 3.
            return (int)Math.Ceiling((double)friendsCount / FriendsPerPage);
        }

        void UpdatePageInfoText()
        {
            pageInfo.text = (currentPage + 1) + " / " + GetPagesCount();
        }

        void Close()
        {
            Destroy(gameObject);
        }

        void PrevPage()
        {
            // The label shows the new page number at once, while the page count still comes from
            // the previous response.
            --currentPage;
            UpdatePageInfoText();
            UpdatePage();
        }

        void NextPage()
        {
            ++currentPage;
            UpdatePageInfoText();
            UpdatePage();
        }


        void UpdatePage()
        {
            // Clearing the flag makes Update apply the next completed response.
            updateComplete = false;

            VkApi.RefreshFriendsListRequest(FriendsPerPage * currentPage, FriendsPerPage);

            for (int i = 0; i < FriendsPerPage; ++i)
            {
                items[i].gameObject.SetActive(false);
            }

            prevButton.interactable = false;
            nextButton.interactable = false;
        }

        void UpdateList()
        {
            string[] names;
            string[] avatars;

            VkApi.GetFriendsList(out friendsCount, out names, out avatars);

            for (int i = 0; i < FriendsPerPage; ++i)
            {
                // On a short last page, the extra slots stay hidden.
                if (i >= names.Length)
                {
                    items[i].gameObject.SetActive(false);
                    continue;
                }

                var item = items[i];

                item.gameObject.SetActive(true);
                item.name.text = names[i];
                item.loadingImage.enabled = true;
                item.avatar.enabled = false;

                // The loading image shows until UpdateAvatars sees this request done.
                item.downloadAvatarRequest = UnityWebRequest.GetTexture(avatars[i]);
                item.downloadAvatarRequest.Send();
            }
        }

        void InviteFriend(int slot)
        {
            // Slot indexes line up with the ids of the current page; a slot beyond the returned
            // ids does nothing.
            int[] ids = VkApi.GetFriendsIds();
            if (slot >= ids.Length)
                return;
            VkApi.InviteFriendRequest(ids[slot]);
        }

        void UpdateAvatars()
        {
            foreach(var item in items)
            {
                if (!item.gameObject.activeSelf)
                    continue;

                if (item.downloadAvatarRequest == null)
                    continue;

                if (!item.downloadAvatarRequest.isDone)
                    continue;

                item.avatar.texture = ((DownloadHandlerTexture)item.downloadAvatarRequest.downloadHandler).texture;
                item.loadingImage.enabled = false;
                item.avatar.enabled = true;

                // The request is disposed and cleared after its texture is taken, so each avatar
                // is applied once.
                item.downloadAvatarRequest.Dispose();
                item.downloadAvatarRequest = null;
            }
        }

        /// <summary>
        /// Widgets of one slot plus its pending avatar download, which is null when none is
        /// running.
        /// </summary>
        class Item
        {
            public GameObject gameObject;
            public RawImage avatar;
            public Image loadingImage;
            public Text name;
            public UnityWebRequest downloadAvatarRequest;
        }
    }
}
