/*
 * The scene's settings: ads and videos through the ad service, the revive rule, and the shop, whose
 * selected item dresses the balls. The selected item and the owned ones are kept in PlayerPrefs.
 */
using UnityEngine;
using System;


public class Settings : MonoBehaviour
{
    [System.Serializable]
    public class ShopItem
    {
        public Texture texture;
        public int price;
    }

    public ShopItem[] items;

    public static Settings Instance;

    /// <summary>
    /// Set before a level load that should start the game at once; static, so it outlives the load.
    /// </summary>
    public static bool Restarting;

    void Awake()
    {
        Instance = this;
    }

    public bool ShowInterstitial()
    {
        if (!AdService.IsReady("interstitial"))
        {
            return false;
        }
        AdService.Show("interstitial", (bool finished) => { });
        return true;
    }

    public void ShowCrossPromo()
    {
        AdService.Show("crosspromo", null);
    }

    public void HideCrossPromo()
    {
        AdService.Hide("crosspromo");
    }

    public void ShowBanner()
    {
        AdService.Show("banner", null);
    }

    public bool HasVideo()
    {
        return AdService.IsReady("rewardedVideo");
    }

    public void ShowVideo(Action onFinished, Action onFailed)
    {
        AdService.Show("rewardedVideo", (bool finished) => {
            if (finished)
            {
                onFinished();
            }
            else
            {
                onFailed();
            }
        });
    }

    public bool ShouldRevive(int score)
    {
        return score > 0 && HasVideo();
    }

    public void OnOpenShop(GameObject shop, RectTransform shopContent)
    {
        shop.SetActive(true);
    }

    public void OnCloseShop(GameObject shop, RectTransform shopContent)
    {
        shop.SetActive(false);
    }

    public ShopItem GetSelectedItem()
    {
        return items[PlayerPrefs.GetInt("selecteditem")];
    }

    /// <summary>
    /// True while an item that is not owned costs no more than the gems there are. The first item is
    /// the default one and is always owned.
    /// </summary>
    public bool CanBuySomething()
    {
        int gems = PlayerPrefs.GetInt("gems");
        for (int i = 0; i < items.Length; i++)
        {
            bool owned = i == 0 || PlayerPrefs.GetInt("owneditem" + i) == 1;
            if (!owned && items[i].price <= gems)
            {
                return true;
            }
        }
        return false;
    }
}
