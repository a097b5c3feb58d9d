/*
 * Does the engine's part for a player: runs frames and turns typed lines into clicks, drags and keys,
 * and tells what the screen shows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

public static class Player
{
    // A fresh run of the game from level 0, as Unity starts it.
    public static void Start(int seed)
    {
        Host.Reset(seed);
        AdService.Ready = true;
        AdService.Last = null;
        AdService.Showing.Clear();
        Settings.Restarting = false;
        Host.Register(0, Level.Build);
        Host.Load(0);
        Host.Frame();
    }

    // Carries out one typed line; returns what it prints.
    public static string Do(string line)
    {
        string[] part = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string verb = part.Length > 0 ? part[0] : "";
        string arg = part.Length > 1 ? part[1] : "";
        float number;
        bool isNumber = float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
        MethodInfo handler = typeof(BallController).GetMethod(arg, Type.EmptyTypes);
        if (verb == "press" && handler != null)
        {
            handler.Invoke(BallController.Instance, null);
            Host.Frame();
        }
        else if (verb == "drag" && isNumber)
        {
            Vector3 middle = new Vector3(Screen.width / 2, Screen.height / 2, 0);
            for (int i = 0; i <= 4; i++)
            {
                Host.Mouse(true, middle + new Vector3(number * i / 4, 0, 0));
                Host.Frame();
            }
            Host.Mouse(false, middle + new Vector3(number, 0, 0));
            Host.Frame();
        }
        else if (verb == "key" && arg == "T")
        {
            Host.Key(KeyCode.T);
            Host.Frame();
        }
        else if (verb == "wait" && isNumber)
        {
            Host.Run(number);
        }
        else if (verb == "videos" && (arg == "on" || arg == "off"))
        {
            AdService.Ready = arg == "on";
        }
        else if (verb == "show")
        {
            return Show();
        }
        else
        {
            return "unknown line: " + line + "\n";
        }
        return "";
    }

    public static string Show()
    {
        BallController c = BallController.Instance;
        StringBuilder s = new StringBuilder();
        s.AppendFormat("time {0:0.00}; screens:", Time.time);
        foreach (GameObject go in Host.Objects)
        {
            if ((go.GetComponent<CanvasGroup>() != null || go.GetComponent<Image>() != null) && Alpha(go.transform) > 0.01f) s.Append(" " + go.name);
        }
        s.AppendFormat("\nscore {0}; {1}; gems {2}; balls {3}", c.currentScore[0].text, c.bestScore[0].text, c.gemsCounter[0].text, c.ballsCounter.text);
        if (Alpha(c.warningImages.transform) > 0.01f) s.Append("; warning: " + c.warningImages.GetComponentInChildren<Text>().text);
        if (Vector3.Distance(c.ballzBadge.transform.position, c.ballzBadgeStartPoint.position) < 1f) s.Append("; badge: " + c.ballzBadge.GetComponentInChildren<Text>().text);
        if (Alpha(c.Tutorial.transform) > 0.01f) s.Append("; tutorial");
        s.Append(c.soundsOnButtons[0].activeSelf ? "; sound on" : "; sound off");
        if (c.shopAttention[0].activeSelf) s.Append("; shop attention");
        s.AppendFormat("\nlast sound: {0} (pitch {1}); url: {2}; ads up: {3}; last ad: {4}\n", Host.LastSound, Host.LastPitch, Host.LastUrl,
            string.Join(", ", AdService.Showing), AdService.Last);
        foreach (GameObject go in Host.Objects.ToList())
        {
            Ball ball = go.GetComponent<Ball>();
            if ((ball == null || go.transform.localScale.x < 0.5f) && go.GetComponent<Gem>() == null) continue;
            Vector3 p = go.transform.position;
            s.AppendFormat(CultureInfo.InvariantCulture, "{0} {1} size {2:0.00} at x {3:0.00} z {4:0.00}",
                ball == null ? "gem" : go.GetComponent<Rigidbody>().isKinematic ? "waiting ball" : "ball",
                go.GetComponent<Renderer>().sharedMaterial.name.Replace(" (Instance)", ""), go.transform.localScale.x, p.x, p.z);
            int drag = DragAt(p);
            if (Math.Abs(drag) <= Screen.width / 4 && p.z > c.point.position.z + 0.5f) s.Append("; drag " + drag);
            s.Append("\n");
        }
        return s.ToString();
    }

    // The drag that aims the shot at a point, as Update turns a drag into an angle.
    public static int DragAt(Vector3 p)
    {
        Vector3 from = BallController.Instance.point.position;
        double angle = Math.Atan2(p.x - from.x, p.z - from.z) * 180 / Math.PI;
        return (int)Math.Round(-angle / 85 * Screen.width * 0.25);
    }

    private static float Alpha(Transform t)
    {
        float alpha = t.gameObject.activeInHierarchy ? 1 : 0;
        for (; t != null; t = t.parent)
        {
            CanvasGroup group = t.GetComponent<CanvasGroup>();
            if (group != null) alpha *= group.alpha;
        }
        return alpha;
    }
}
