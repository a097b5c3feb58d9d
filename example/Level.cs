/*
 * Builds what level 0's scene would hold in Unity: camera, event system, the controller with every
 * field it reads, Settings with its shop items, the UI, the table, the shooting point and waypoints,
 * start points, materials and prefabs. Art is a blank placeholder texture.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public static class Level
{
    // UI objects: name, parent, then flags: - inactive, T Text, I Image, B Button, P no CanvasGroup.
    private static readonly string[] Layout = {
        "pregameScreen canvas", "playButton2Scale pregameScreen P", "playButtonGlow pregameScreen",
        "soundsOn0 pregameScreen", "soundsOff0 pregameScreen", "shopAttention0 pregameScreen",
        "UI canvas", "ingameScreen canvas", "ingameScore ingameScreen T", "bestScore0 ingameScreen TP",
        "ballsCounter ingameScreen TP", "gemsCounter0 ingameScreen TP", "warningImages ingameScreen",
        "warningText warningImages TP", "warningImagesNoAnim ingameScreen", "warningCounter ingameScreen",
        "ballzBadge ingameScreen P", "badgeText ballzBadge TP", "ballzBadgeStartPoint ingameScreen P",
        "ballzBadgeEndPoint ingameScreen P", "additionalBallsButton ingameScreen B", "arrow ingameScreen I",
        "failBackground ingameScreen I-", "Tutorial ingameScreen -", "TutorialFinger Tutorial P",
        "TutorialFingetStart Tutorial P", "TutorialFingetEnd Tutorial P", "hightlightImage ingameScreen I-",
        "ballsOver ingameScreen -", "ballsOverDim ingameScreen -", "moreBallsScreen ingameScreen -",
        "moreBallsCountdown moreBallsScreen -", "moreBallsCountdownText moreBallsCountdown",
        "moreBallProgressBar moreBallsCountdown I", "moreBallsTexts moreBallsScreen -",
        "moreBallsNoThanks moreBallsScreen -", "pauseScreen canvas -", "soundsOn1 pauseScreen",
        "soundsOff1 pauseScreen", "soundsOnText pauseScreen", "soundsOffText pauseScreen",
        "finishScreen canvas -", "back finishScreen I-", "finishScreenScores finishScreen",
        "currentScore1 finishScreenScores TP", "bestScore1 finishScreenScores TP", "finishScreenButtons finishScreen",
        "shopAttention1 finishScreenButtons", "finishScreenVideo finishScreen", "finishScreenGemsReward finishScreen -",
        "gemsRewardText finishScreenGemsReward TP", "finishScreenReplay finishScreen", "shop canvas -",
        "shopContent shop P", "gemsCounter1 shop TP", "shopVideo shop -", "shopReward shop -", "shopRewardText shopReward TP",
    };

    private static readonly string[] Colours = { "red 1 .2 .2", "orange 1 .6 .1", "yellow 1 1 .2", "green .2 .9 .3", "blue .2 .4 1" };

    public static void Build()
    {
        GameObject camera = new GameObject("camera", typeof(Camera), typeof(TCP2_CameraDepth), typeof(TCP2_ShaderUpdateUnityTime));
        camera.transform.position = new Vector3(0, 10, -9);
        new GameObject("eventSystem", typeof(EventSystem));

        Settings settings = new GameObject("settings", typeof(Settings)).GetComponent<Settings>();
        settings.items = new Settings.ShopItem[3];
        string[] skins = { "plain", "stripes", "stars" };
        for (int i = 0; i < 3; i++)
        {
            settings.items[i] = new Settings.ShopItem { texture = new Texture { name = skins[i] }, price = i * 5 };
        }

        BallController c = new GameObject("controller", typeof(AudioSource), typeof(BallController)).GetComponent<BallController>();
        Dictionary<string, GameObject> ui = new Dictionary<string, GameObject>();
        ui["canvas"] = new GameObject("canvas", typeof(RectTransform));
        foreach (string entry in Layout)
        {
            string[] part = entry.Split(' ');
            string flags = part.Length > 2 ? part[2] : "";
            List<Type> types = new List<Type> { typeof(RectTransform) };
            if (!flags.Contains("P")) types.Add(typeof(CanvasGroup));
            if (flags.Contains("T")) types.Add(typeof(Text));
            if (flags.Contains("I")) types.Add(typeof(Image));
            if (flags.Contains("B")) types.Add(typeof(Button));
            GameObject go = new GameObject(part[0], types.ToArray());
            go.transform.parent = ui[part[1]].transform;
            go.SetActive(!flags.Contains("-"));
            ui[part[0]] = go;
            System.Reflection.FieldInfo field = typeof(BallController).GetField(part[0]);
            if (field != null)
            {
                field.SetValue(c, field.FieldType == typeof(GameObject) ? go : (object)go.GetComponent(field.FieldType));
            }
        }
        ui["ballzBadgeEndPoint"].transform.position = ui["ballzBadge"].transform.position = new Vector3(0, 9, 0);
        ui["TutorialFingetEnd"].transform.position = new Vector3(0, 2, 0);
        c.currentScore = new[] { c.ingameScore, ui["currentScore1"].GetComponent<Text>() };
        c.bestScore = new[] { ui["bestScore0"].GetComponent<Text>(), ui["bestScore1"].GetComponent<Text>() };
        c.gemsCounter = new[] { ui["gemsCounter0"].GetComponent<Text>(), ui["gemsCounter1"].GetComponent<Text>() };
        c.soundsOnButtons = new[] { ui["soundsOn0"], ui["soundsOn1"] };
        c.soundsOffButtons = new[] { ui["soundsOff0"], ui["soundsOff1"] };
        c.shopAttention = new[] { ui["shopAttention0"], ui["shopAttention1"] };
        c.arrowFailColor = new Color(1, 0, 0, 0.8f);
        c.arrow.GetComponent<Image>().color = new Color(1, 1, 1, 0.8f);
        c.warningColor = new Color(1, 0.2f, 0.2f);

        c.materials = new Material[Colours.Length];
        for (int i = 0; i < Colours.Length; i++)
        {
            string[] part = Colours[i].Split(' ');
            c.materials[i] = Paint(part[0], new Color(float.Parse(part[1]), float.Parse(part[2]), float.Parse(part[3])));
        }
        c.grayMaterial = Paint("gray", new Color(0.5f, 0.5f, 0.5f));
        c.allInOneMaterial = Paint("rainbow", Color.white);
        c.trailMaterial = Paint("trail", Color.white);
        c.lineMaterial = Paint("line", Color.white);
        c.defaultTexture = new Texture { name = "blank" };
        c.presets = new BallController.Preset[3];
        for (int i = 0; i < 3; i++)
        {
            c.presets[i] = new BallController.Preset { backgroundColor = new Color(0.1f * i, 0.2f, 0.3f), tableColor = new Color(0.9f, 0.8f - 0.2f * i, 0.7f) };
        }
        c.background = Thing("background", new Vector3(0, -1, 0), Paint("background", Color.black), typeof(Renderer));
        c.table = new[] { Thing("table", Vector3.zero, Paint("table", Color.white), typeof(Renderer)) };

        c.ball = Prefab(Thing("ball", Vector3.zero, c.materials[0], typeof(Renderer), typeof(Rigidbody), typeof(SphereCollider), typeof(Ball)));
        c.ball.GetComponent<Ball>().minVelocity = 0.25f;
        c.gem = Thing("gem", Vector3.zero, Paint("gem", new Color(0.3f, 1, 1)), typeof(Renderer), typeof(SphereCollider), typeof(Gem));
        c.gem.GetComponent<SphereCollider>().isTrigger = true;
        c.gem.transform.localScale = Vector3.one * 0.8f;
        Prefab(c.gem);
        c.gemParticle = Prefab(Thing("gemParticle", Vector3.zero, c.gem.GetComponent<Renderer>().sharedMaterial, typeof(Renderer), typeof(Rigidbody)));
        c.scoreItemPrefab = Prefab(new GameObject("scoreItem", typeof(RectTransform), typeof(Text)));
        c.gemItemPrefab = Prefab(new GameObject("gemItem", typeof(RectTransform), typeof(Text)));
        c.ballsItemPrefab = Prefab(new GameObject("ballsItem", typeof(RectTransform), typeof(Image)));
        c.ringPrefab = Prefab(new GameObject("ring", typeof(RectTransform), typeof(Image)));

        // The shooter stands at z = -4 and shoots along +z; the start points lie on the table ahead.
        c.strength = 12f;
        c.maxBallsCnt = 12;
        c.point = Thing("point", new Vector3(0, 0.5f, -4)).transform;
        c.spot = Thing("spot", c.point.position);
        c.spawnPoint = c.spawnPoint2 = c.wbSpawnPoint = Thing("spawnPoint", new Vector3(3, 0.35f, -6)).transform;
        c.waypoints = c.waypoints2 = new[] {
            new BallController.Waypoint { point = Thing("waypoint0", new Vector3(1.5f, 0.35f, -6)).transform, time = 0.3f, ease = LeanTweenType.linear },
            new BallController.Waypoint { point = Thing("waypoint1", new Vector3(0.7f, 0.35f, -5.2f)).transform, time = 0.3f, ease = LeanTweenType.easeOutSine },
        };
        c.startPoints = new Transform[12];
        for (int i = 0; i < 12; i++)
        {
            c.startPoints[i] = Thing("startPoint" + i, new Vector3(-2.1f + 1.4f * (i % 4), 0.5f, -0.5f + 1.7f * (i / 4))).transform;
        }
        c.buttonSound = new AudioClip("button");
        c.mergeSound = new AudioClip("merge");
        c.explodeSound = new AudioClip("explode");
    }

    private static Material Paint(string name, Color color)
    {
        Material m = new Material(name);
        m.SetColor("_Color", color);
        m.SetColor("_RimColor", Color.Lerp(color, Color.white, 0.5f));
        m.SetColor("_OutlineColor", Color.black);
        return m;
    }

    private static GameObject Thing(string name, Vector3 position, Material material = null, params Type[] types)
    {
        GameObject go = new GameObject(name, types);
        go.transform.position = position;
        if (material != null) go.GetComponent<Renderer>().sharedMaterial = material;
        return go;
    }

    private static GameObject Prefab(GameObject go)
    {
        Host.Prefab(go);
        return go;
    }
}
