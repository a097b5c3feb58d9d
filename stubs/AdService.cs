/*
 * Plain stand-in for the ad service that Settings shows interstitials, the cross promo, the banner
 * and rewarded videos through. No ad is fetched or shown: while Ready, every ad is there and a
 * rewarded video finishes as soon as it is shown; the host turns Ready off to have none. It keeps
 * what was shown so the host can print it.
 */
using System;
using System.Collections.Generic;

public static class AdService
{
    public static bool Ready = true;

    // The last full-screen ad shown, and the banner and cross promo while they are up.
    public static string Last;
    public static List<string> Showing = new List<string>();

    public static bool IsReady(string placement) { return Ready; }

    public static void Show(string placement, Action<bool> onClosed)
    {
        if (onClosed == null)
        {
            if (!Showing.Contains(placement)) Showing.Add(placement);
            return;
        }
        if (Ready) Last = placement;
        onClosed(Ready);
    }

    public static void Hide(string placement) { Showing.Remove(placement); }
}
