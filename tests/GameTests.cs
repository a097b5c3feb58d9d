/*
 * Drives the ball-merging game end to end under xUnit. Each test starts play through Player, feeds
 * scripted presses, drags, waits and key presses, steps frames with Host, and then checks the
 * controller's screens, counters, PlayerPrefs values, sounds and ad calls. Helpers read private
 * fields of BallController by reflection and wait for the waiting ball to be ready before each
 * drag. Other helpers place balls on the table by hand to set up exact collisions. The controller
 * instance, PlayerPrefs, Host and AdService are shared static state, so the assembly turns off
 * parallel test runs.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class GameTests
{
    /// <summary>
    /// Read through BallController.Instance on every access rather than cached, so after Host.Load
    /// the tests see whichever instance it then holds.
    /// </summary>
    private static BallController C { get { return BallController.Instance; } }

    /// <summary>
    /// Each line is a Player script command. The tests use "press" with a handler name, "wait" with
    /// seconds, "drag" with an offset, "key" with a key, and "videos off".
    /// </summary>
    private static void Do(params string[] lines) { foreach (string line in lines) Player.Do(line); }

    // Level 0 as the example builds it, then a game started with the play button.
    private static void Play(int startBalls = 8, int pool = 12)
    {
        // The counts are set after Player.Start and before the play press, so the game started by
        // OnPlay uses them. By the end of the 2-second wait the tests expect the start balls and
        // the waiting ball to be in place.
        Player.Start(1);
        C.startBallsCount = startBalls;
        C.maxBallsCnt = pool;
        Do("press OnPlay", "wait 2");
    }

    private static T Get<T>(object o, string field)
    {
        // Looks up a field of any access level, instance or static, by name. A wrong name makes
        // GetField return null and the call throw NullReferenceException.
        return (T)o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);
    }

    /// <summary>
    /// The ball waiting to be shot, held in the controller's private obj field.
    /// </summary>
    private static GameObject Waiting { get { return Get<GameObject>(C, "obj"); } }

    private static Material WaitingMaterial { get { return Waiting.GetComponent<Ball>().sharedMaterial; } }

    private static void Ready()
    {
        // Steps at most 500 frames until the controller's objReady flag is set. If it never is,
        // the loop ends silently and the following assertion fails instead.
        for (int i = 0; i < 500 && !Get<bool>(C, "objReady"); i++) Host.Frame();
    }

    private static void Shoot(int dx)
    {
        Ready();
        Do("drag " + dx);
    }

    private static void ShootUntilGray()
    {
        for (int i = 0; i < 20; i++)
        {
            Ready();
            if (WaitingMaterial == C.grayMaterial) return;
            // Alternates drags of 250 to the right and left so shots spread to both sides. It
            // returns at the first gray waiting ball, or after 20 tries.
            Shoot(i % 2 == 0 ? 250 : -250);
        }
    }

    // A ball placed on the table by hand, as the scene would hold it, moving along z.
    private static Ball Put(Material material, float x, float z, float speed = 0)
    {
        // Half a unit up is the height the friction test expects balls to keep. Only
        // sharedMaterial is set, so the renderer makes no copy of its own.
        GameObject go = (GameObject)Object.Instantiate(C.ball, new Vector3(x, 0.5f, z), Quaternion.identity);
        go.GetComponent<Renderer>().sharedMaterial = material;
        go.GetComponent<Rigidbody>().velocity = new Vector3(0, 0, speed);
        return go.GetComponent<Ball>();
    }

    private static List<GameObject> Balls(Material material)
    {
        // Counts the balls of one material that are in play. Kinematic balls, such as the one
        // waiting, are left out, as are balls scaled below 0.5, which the game-over test treats as
        // gone.
        return Host.Objects.Where(go => go.GetComponent<Ball>() != null && go.GetComponent<Ball>().sharedMaterial == material && !go.GetComponent<Rigidbody>().isKinematic && go.transform.localScale.x >= 0.5f).ToList();
    }

    private static float Speed(Component c) { return c.GetComponent<Rigidbody>().velocity.magnitude; }

    private static float Alpha(GameObject go) { return go.GetComponent<CanvasGroup>().alpha; }

    // The revive offer after a game of two balls, the first merged into a placed ball.
    private static void GameOver()
    {
        // No start balls and a pool of two. The first straight shot hits a ball of the same colour
        // placed at z = -1, the second goes wide, and the pool is then empty.
        Play(0, 2);
        Ready();
        Put(WaitingMaterial, 0, -1);
        Shoot(0);
        Shoot(250);
        // The game-over banner is still hidden 3 seconds after the last shot; 6 seconds later the
        // revive offer must be up.
        Do("wait 3");
        Assert.False(C.ballsOver.activeSelf);
        Do("wait 6");
        Assert.True(C.moreBallsScreen.activeSelf);
    }

    [Fact]
    public void StartScreenPulsesThePlayButtonAndFollowsTheSoundSetting()
    {
        Player.Start(1);
        Assert.True(C.pregameScreen.activeSelf);
        Assert.False(C.ingameScreen.activeSelf);
        Do("wait 0.2");
        // After 0.2 seconds the play button must have grown past 1.03 times its size.
        Assert.True(C.playButton2Scale.transform.localScale.x > 1.03f);
        Assert.True(C.soundsOnButtons[0].activeSelf && !C.soundsOffButtons[0].activeSelf);
        // Saving nosounds = 1 and reloading level 0 must show the off buttons and off text after a
        // single frame.
        PlayerPrefs.SetInt("nosounds", 1);
        Host.Load(0);
        Host.Frame();
        Assert.True(C.soundsOffButtons[1].activeSelf && C.soundsOffText.activeSelf && !C.soundsOnText.activeSelf);
    }

    [Fact]
    public void PlayDressesTheTableFillsThePoolAndGrowsStartBalls()
    {
        Play();
        Assert.False(C.pregameScreen.activeSelf);
        Assert.True(C.ingameScreen.activeSelf && C.UI.activeSelf && C.Tutorial.activeSelf);
        Assert.Equal("plain", C.materials[4].GetTexture("_MainTex").name);
        Color table = C.table[0].GetComponent<Renderer>().sharedMaterial.GetColor("_Color");
        Assert.Contains(C.presets, p => p.tableColor.Equals(table));
        // Start balls are found as the non-kinematic ones, so for the count to be 8 the waiting
        // and ready balls must be kinematic.
        List<GameObject> start = Host.Objects.Where(go => go.GetComponent<Ball>() != null && !go.GetComponent<Rigidbody>().isKinematic).ToList();
        Assert.Equal(8, start.Count);
        Assert.All(start, go => Assert.Contains(C.startPoints, p => p.position.Equals(go.transform.position) && go.transform.localScale.x == 1));
        // The ready ball sits at the second waypoint of waypoints2, and the waiting ball sits at
        // C.point.
        Assert.Equal(C.waypoints2[1].point.position, Get<GameObject>(C, "readyObj").transform.position);
        Assert.Equal(C.point.position, Waiting.transform.position);
        // The pool of 12 shows as "12x" before any shot; the score and best score start at 0.
        Assert.Equal(new[] { "12x", "0", "BEST 0" }, new[] { C.ballsCounter.text, C.currentScore[0].text, C.bestScore[0].text });
    }

    [Fact]
    public void FirstGamesDrawTwoThirdsOfThePoolFromTwoNeighbouringColoursAndTutorialWaitsLater()
    {
        Play(0);
        List<Material> pool = Get<List<Material>>(C, "poolBalls");
        // These are the positions of the first six pooled materials in C.materials. A spread of at
        // most 1 means one colour or two adjacent ones, for example indices 3 and 4.
        List<int> first = pool.Take(6).Select(m => System.Array.IndexOf(C.materials, m)).ToList();
        Assert.True(first.Max() - first.Min() <= 1);
        // After a restart the tutorial is still hidden at 2 seconds and appears within 1.1 seconds
        // more. In the first game it is already up right after Play.
        Do("press OnRestart", "wait 2");
        Assert.False(C.Tutorial.activeSelf);
        Do("wait 1.1");
        Assert.True(C.Tutorial.activeSelf);
    }

    [Fact]
    public void DragAimsAndReleaseShootsTheWaitingBall()
    {
        Play(0);
        Ready();
        GameObject shot = Waiting;
        // (540, 960) is the middle of the 1080 by 1920 screen.
        Vector3 middle = new Vector3(540, 960, 0);
        Host.Mouse(true, middle);
        Host.Frame();
        Assert.True(C.arrow.activeSelf);
        Assert.False(C.failBackground.activeSelf);
        // The shot is a 135-pixel drag to the right while the button is held, followed by release
        // at that same spot.
        Host.Mouse(true, middle + new Vector3(135, 0, 0));
        Host.Frame();
        Host.Mouse(false, middle + new Vector3(135, 0, 0));
        Host.Frame();
        Vector3 v = shot.GetComponent<Rigidbody>().velocity;
        // A normal shot leaves at speed 12. Its x share must be -sin(42.5°), about -0.676, so
        // dragging right sends the ball to the left.
        Assert.Equal(12f, v.magnitude, 3);
        Assert.Equal(-System.Math.Sin(42.5 * System.Math.PI / 180), v.x / 12, 3);
        Assert.False(C.arrow.activeSelf);
        Assert.NotNull(shot.GetComponent<TrailRenderer>());
        Assert.True(shot.GetComponent<Ball>().canCollectGem);
        Do("wait 1");
        // One shot takes the pool from 12 to 11, and a different ball is waiting within a second.
        Assert.Equal("11x", C.ballsCounter.text);
        Assert.True(Waiting != null && Waiting != shot);
    }

    [Fact]
    public void GrayBallShowsTheFailArrowAndShootsHarderMarkedToStone()
    {
        Play(0, 20);
        // A pool of 20 gives enough shots for a gray ball to come up.
        ShootUntilGray();
        GameObject gray = Waiting;
        // Holding for 0.2 seconds turns the arrow to the fail colour and shows the fail
        // background.
        Host.Mouse(true, Vector3.zero);
        Do("wait 0.2");
        Color arrow = C.arrow.GetComponent<Image>().color;
        Assert.Equal(C.arrowFailColor.r, arrow.r);
        Assert.True(C.failBackground.activeSelf);
        Host.Mouse(false, Vector3.zero);
        Host.Frame();
        // 14.4 is 1.2 times the speed of 12 of a normal shot.
        Assert.Equal(14.4f, Speed(gray.transform), 3);
        Assert.True(gray.GetComponent<Ball>().shouldStone && !gray.GetComponent<Ball>().canCollectGem);
    }

    [Fact]
    public void FrictionSlowsBallsAndKeepsThemOnTheFloor()
    {
        Play(0);
        Ball fast = Put(C.materials[0], -2, 0, 10);
        Ball slow = Put(C.materials[1], 2, 0, 0.5f);
        Ball stone = Put(C.materials[2], 4, 0, 10);
        Ball tired = Put(C.materials[3], 6, 0, 1.5f);
        stone.stoned = true;
        tired.canCollectGem = true;
        tired.gameObject.AddComponent<TrailRenderer>();
        fast.transform.position = new Vector3(-2, 3, 0);
        Host.Frame();
        Host.Frame();
        // Two frames of friction give 10 × 0.974² ≈ 9.487 for the fast ball, 0.5 × 0.994² ≈ 0.494
        // for the slow one and 10 × 0.9818² ≈ 9.639 for the stoned one. A stoned ball therefore
        // loses less speed per frame than the fast ball.
        Assert.Equal(10 * 0.974f * 0.974f, Speed(fast), 3);
        Assert.Equal(0.5f * 0.994f * 0.994f, Speed(slow), 4);
        Assert.Equal(10 * 0.9818f * 0.9818f, Speed(stone), 3);
        // The fast ball was lifted to y = 3 and must be back at 0.5 after two frames.
        Assert.Equal(0.5f, fast.transform.position.y, 4);
        // The ball moving at 1.5 loses both its gem flag and its trail within those two frames.
        Assert.False(tired.canCollectGem);
        Assert.Null(tired.GetComponent<TrailRenderer>());
    }

    [Fact]
    public void SameColourHitMergesGrowsAndScores()
    {
        Play(0);
        Ready();
        Material m = WaitingMaterial;
        Put(m, 0, -1);
        Vector3 camera = Camera.main.transform.position;
        Shoot(0);
        // Steps up to 50 frames until the score leaves "0". The camera must then have moved from
        // where it was before the shot, and a "+1" score item and the merge sound must be out.
        for (int i = 0; i < 50 && C.currentScore[0].text == "0"; i++) Host.Frame();
        Do("wait 0.1");
        Assert.NotEqual(camera, Camera.main.transform.position);
        Assert.Contains(Host.Objects, go => go.name == "scoreItem(Clone)" && go.GetComponent<Text>().text == "+1");
        Assert.Equal("merge", Host.LastSound);
        Do("wait 0.3");
        // 0.3 seconds later one ball of that colour remains, grown from scale 1 to about 1.2553;
        // the special-ball test expects the same size after an absorb.
        Assert.Equal(1.2553f, Assert.Single(Balls(m)).transform.localScale.x, 3);
        Assert.Equal("1", C.currentScore[0].text);
    }

    [Fact]
    public void MergeIsRefusedToSmallerSlowerOtherColouredOrCoolingBalls()
    {
        Play(0);
        Material m = C.materials[0];
        // Four pairs, each a ball moving along z toward a resting one: a smaller ball into one of
        // scale 1.1, a 0.2-speed ball starting from a 0.03 gap, balls of different colours, and a
        // target whose mergeAfter is 5. Only the first pair merges, which removes the smaller ball
        // and gives the score of 1.
        Ball small = Put(m, -2, -1.5f, 5), big = Put(m, -2, 0);
        big.transform.localScale = Vector3.one * 1.1f;
        Ball slowA = Put(m, 0, -1.03f, 0.2f), slowB = Put(m, 0, 0);
        Ball other = Put(C.materials[1], 2, -1.5f, 5), red = Put(m, 2, 0);
        Ball coolA = Put(m, 4, -1.5f, 5), coolB = Put(m, 4, 0);
        coolB.mergeAfter = 5;
        Do("wait 0.5");
        Assert.True(small == null && big != null);
        Assert.True(slowA != null && slowB != null && other != null && red != null && coolA != null && coolB != null);
        Assert.Equal("1", C.currentScore[0].text);
    }

    [Fact]
    public void FifthMergeExplodesIntoTwoBallsScoresFiveAndGivesThreeBalls()
    {
        Play(0);
        Ready();
        Material m = WaitingMaterial;
        for (int i = 0; i < 4; i++) Put(m, 0, -2.5f + 1.1f * i);
        Ball fifth = Put(m, 0, 1.9f);
        Shoot(0);
        // Steps up to 100 frames until the score reads "8", then one more frame before checking
        // that the best score was saved as 8.
        for (int i = 0; i < 100 && C.currentScore[0].text != "8"; i++) Host.Frame();
        Host.Frame();
        Assert.Equal(8, PlayerPrefs.GetInt("bestscore"));
        Assert.True(fifth != null);
        Assert.Equal(3, Balls(m).Count(go => go.transform.localScale.x == 1));
        Assert.True(C.hightlightImage.gameObject.activeSelf);
        Assert.Equal("balls +3", C.ballzBadge.GetComponentInChildren<Text>().text);
        Do("wait 1.5");
        // The pool of 12, minus the one shot, plus the 3 given, makes "14x".
        Assert.Equal("14x", C.ballsCounter.text);
    }

    [Fact]
    public void StoneBallTurnsTheBallItHitsGrayAndBothGoWithoutScore()
    {
        Play(0, 20);
        ShootUntilGray();
        string score = C.currentScore[0].text;
        // A colour-0 ball at z = -2, on the line a straight shot takes in the other tests.
        Ball target = Put(C.materials[0], 0, -2);
        GameObject stone = Waiting;
        Shoot(0);
        Do("wait 0.1");
        // Within 0.1 seconds the stone ball is gone and the ball it hit is gray and stoned. By 0.4
        // seconds that ball is gone too, and the score has not moved.
        Assert.True(stone == null);
        Assert.True(target.stoned && target.sharedMaterial == C.grayMaterial);
        Do("wait 0.3");
        Assert.True(target == null);
        Assert.Equal(score, C.currentScore[0].text);
    }

    [Fact]
    public void HardHitSoundsOnlyForOtherColoursAboveFiveAndNotTwiceInHalfASecond()
    {
        Play(0);
        // Three hits between different colours. At speed 4 there is no sound, and at speed 8 the
        // merge clip plays at pitch 0.7. A second speed-8 hit 0.1 seconds after the first stays
        // silent.
        Host.LastSound = null;
        Put(C.materials[1], 0, 0);
        Put(C.materials[0], 0, -1.5f, 4);
        Do("wait 0.3");
        Assert.Null(Host.LastSound);
        Put(C.materials[1], 2, 0);
        Put(C.materials[0], 2, -1.5f, 8);
        Do("wait 0.1");
        Assert.Equal("merge", Host.LastSound);
        Assert.Equal(0.7f, Host.LastPitch);
        Host.LastSound = null;
        Put(C.materials[1], -2, 0);
        Put(C.materials[0], -2, -1.5f, 8);
        Do("wait 0.1");
        Assert.Null(Host.LastSound);
    }

    [Fact]
    public void SpecialBallLoopsColoursAndIsAbsorbedByANormalBall()
    {
        Play(0);
        Ball special = Put(C.materials[1], 2, -4, 7);
        // MakeItSpecial gets the whole material list, and over 20 frames the renderer's colour
        // must take more than two values.
        special.MakeItSpecial(C.materials);
        Ball normal = Put(C.materials[0], 2, 0);
        HashSet<Color> seen = new HashSet<Color>();
        // The frame steps after each read. Reading material rather than sharedMaterial gets the
        // renderer's own copy.
        for (int i = 0; i < 20; i++, Host.Frame()) seen.Add(special.GetComponent<Renderer>().material.GetColor("_Color"));
        Assert.True(seen.Count > 2);
        Do("wait 1");
        // After a second the special ball, sent at speed 7 toward the resting ball, is gone, and
        // the resting ball has grown as it would in a merge.
        Assert.True(special == null && normal != null);
        Assert.Equal(1.2553f, normal.transform.localScale.x, 3);
    }

    [Fact]
    public void GemAppearsAfterShotsAndAShotBallCollectsIt()
    {
        Play(0, 20);
        // Shoots right and left in turn, at most 10 times, until a gem exists. After 1.8 seconds a
        // gray waiting ball is shot away first, because gray shots cannot collect gems.
        for (int i = 0; i < 10 && !Host.Objects.Any(go => go.GetComponent<Gem>() != null); i++) Shoot(i % 2 == 0 ? 250 : -250);
        Do("wait 1.8");
        if (WaitingMaterial == C.grayMaterial) Shoot(250);
        Ready();
        string balls = C.ballsCounter.text;
        Vector3 gem = Host.Objects.Single(go => go.GetComponent<Gem>() != null).transform.position;
        // Player.DragAt gives the drag offset that aims at the gem's position.
        Shoot(Player.DragAt(gem));
        Do("wait 1");
        Assert.DoesNotContain(Host.Objects, go => go.GetComponent<Gem>() != null);
        Assert.Equal(1, PlayerPrefs.GetInt("gems"));
        Assert.Equal("1", C.gemsCounter[0].text);
        // Collecting raises the saved gems to 1 and leaves the ball count as it was before the
        // shot.
        Assert.Equal(balls, C.ballsCounter.text);
    }

    [Fact]
    public void GemStaysForABallThatCannotCollect()
    {
        Play(0);
        // Put never sets canCollectGem, so this speed-5 ball passes the gem's spot without taking
        // it.
        Object.Instantiate(C.gem, new Vector3(0, 0, 0), Quaternion.identity);
        Put(C.materials[0], 0, -2, 5);
        Do("wait 1");
        Assert.Contains(Host.Objects, go => go.GetComponent<Gem>() != null);
        Assert.Equal(0, PlayerPrefs.GetInt("gems"));
    }

    [Fact]
    public void ExtraBallCostsAGemAndStopsAtTheLimit()
    {
        Play();
        // With no gems the press changes nothing.
        Do("press OnMoreBallsPressed");
        Assert.Equal("12x", C.ballsCounter.text);
        PlayerPrefs.SetInt("gems", 7);
        Do("press OnMoreBallsPressed");
        // With 7 gems one ball is bought: the pool goes from 12 to 13, gems drop to 6, and the
        // badge shows +1.
        Assert.Equal(new[] { "13x", "6", "balls +1" }, new[] { C.ballsCounter.text, C.gemsCounter[0].text, C.ballzBadge.GetComponentInChildren<Text>().text });
        // Of five more presses only four go through: 13 + 4 = 17 balls and 6 - 4 = 2 gems, so 17
        // is the limit.
        for (int i = 0; i < 5; i++) Do("press OnMoreBallsPressed");
        Assert.Equal(2, PlayerPrefs.GetInt("gems"));
        Assert.Equal("17x", C.ballsCounter.text);
    }

    [Fact]
    public void WarningFadesInUnderFiveBallsAndOutAbove()
    {
        // A pool of 6. One shot leaves 5 and shows no warning. A second leaves 4 and fades the
        // warning in with "4 balls left". Buying back up to 5 with a gem fades the warning images
        // out.
        Play(0, 6);
        Shoot(250);
        Do("wait 0.5");
        Assert.Equal(0, Alpha(C.warningCounter));
        Shoot(-250);
        Do("wait 0.5");
        Assert.Equal(1, Alpha(C.warningCounter));
        Assert.Equal("4 balls left", C.warningImages.GetComponentInChildren<Text>().text);
        PlayerPrefs.SetInt("gems", 1);
        Do("press OnMoreBallsPressed", "wait 0.5");
        Assert.Equal(0, Alpha(C.warningImages));
    }

    [Fact]
    public void GameOverOffersReviveThenExplodesEveryBallAndShowsTheFinishScreen()
    {
        GameOver();
        Assert.True(C.moreBallsCountdown.activeSelf);
        // Six more seconds without an answer ends the game. The finish screen is up and the game
        // UI hidden, an interstitial was requested, the final score is 3, and no ball of scale 0.5
        // or more is left.
        Do("wait 6");
        Assert.True(C.finishScreen.activeSelf && C.finishScreenReplay.activeSelf && C.finishScreenVideo.activeSelf);
        Assert.False(C.UI.activeSelf);
        Assert.Equal("interstitial", AdService.Last);
        Assert.Equal("3", C.currentScore[1].text);
        Assert.DoesNotContain(Host.Objects, go => go.GetComponent<Ball>() != null && go.transform.localScale.x >= 0.5f);
        // After declining, the finish screen is fully shown within 0.54 seconds.
        Do("press OnNoThanks", "wait 0.54");
        Assert.Equal(1, Alpha(C.finishScreen));
    }

    [Fact]
    public void WithoutVideosGameOverSkipsReviveAndShowsTheCrossPromo()
    {
        // With one ball and videos off, the game ends after the shot without a revive offer, the
        // finish screen has no video button, and a cross-promo is showing.
        Play(0, 1);
        Do("videos off");
        Shoot(0);
        Do("wait 10");
        Assert.False(C.moreBallsScreen.activeSelf);
        Assert.True(C.finishScreen.activeSelf && !C.finishScreenVideo.activeSelf);
        Assert.Contains("crosspromo", AdService.Showing);
    }

    [Fact]
    public void ReviveVideoGivesSpecialBallsAndPlayGoesOn()
    {
        GameOver();
        // Accepting the video puts 7 balls in the pool, shown on both the badge and the counter.
        // The waiting ball carries a copy of the rainbow material, named the way the Material copy
        // constructor names it.
        Do("press OnContinuePlaying", "wait 1");
        Assert.False(C.moreBallsScreen.activeSelf);
        Assert.Equal("balls +7", C.ballzBadge.GetComponentInChildren<Text>().text);
        Assert.Equal("7x", C.ballsCounter.text);
        Assert.Equal("rainbow (Instance)", WaitingMaterial.name);
    }

    [Fact]
    public void FailedReviveVideoEndsTheGame()
    {
        GameOver();
        // With videos off, pressing revive ends the game within 2 seconds.
        Do("videos off", "press OnContinuePlaying", "wait 2");
        Assert.True(C.finishScreen.activeSelf);
    }

    [Fact]
    public void VideosGiveFifteenGemsWhenTheyFinish()
    {
        Player.Start(1);
        // A finished gems video gives 15 from the finish screen and 15 more from the shop, so 30
        // in all. With videos off, neither press adds any.
        Do("press OnMoreGems", "wait 1.2");
        Assert.Equal(15, PlayerPrefs.GetInt("gems"));
        Assert.Equal("+15", C.finishScreenGemsReward.GetComponentInChildren<Text>().text);
        Do("press OnMoreGemsShop", "wait 3");
        Assert.Equal("30", C.gemsCounter[1].text);
        Do("videos off", "press OnMoreGems", "press OnMoreGemsShop");
        Assert.Equal(30, PlayerPrefs.GetInt("gems"));
    }

    [Fact]
    public void PauseStopsTheGameUntilResumed()
    {
        Play(0);
        Ready();
        GameObject ball = Waiting;
        // While paused, a drag does not shoot and the waiting ball stays kinematic; after
        // resuming, the same drag shoots it.
        Do("press OnPause", "wait 0.2");
        Assert.Equal(1, Alpha(C.pauseScreen));
        Do("drag 0");
        Assert.True(ball.GetComponent<Rigidbody>().isKinematic);
        Do("press OnPlayFromPause", "wait 0.2", "drag 0");
        Assert.False(C.pauseScreen.activeSelf || ball.GetComponent<Rigidbody>().isKinematic);
    }

    [Fact]
    public void MuteSwapsTheButtonsAndSilencesEverySound()
    {
        Player.Start(1);
        Do("press OnMute");
        Assert.Equal(1, PlayerPrefs.GetInt("nosounds"));
        Assert.True(C.soundsOffButtons[0].activeSelf && !C.soundsOnButtons[0].activeSelf);
        Do("press OnPlay", "wait 2");
        // Two speed-8 hits, one between different colours and one of the same colour, and the rate
        // button must all stay silent while muted.
        Put(C.materials[1], 0, 0);
        Put(C.materials[0], 0, -1.5f, 8);
        Put(C.materials[0], 2, 0);
        Put(C.materials[0], 2, -1.5f, 8);
        Do("wait 0.5", "press OnRateUs");
        Assert.Null(Host.LastSound);
        Do("press OnMute");
        Assert.Equal("button", Host.LastSound);
    }

    [Fact]
    public void ShopOpensWithVideoAndMarksWhatCanBeBought()
    {
        Player.Start(1);
        // The shop opens with its video button fully faded in.
        Do("press OnOpenShop", "wait 0.3");
        Assert.True(C.shop.activeSelf);
        Assert.Equal(1, Alpha(C.shopVideo));
        Do("press OnCloseShop");
        // With 0 gems after closing there is no attention mark; 5 gems show the second mark on the
        // next frame.
        Assert.False(C.shop.activeSelf || C.shopAttention[0].activeSelf);
        PlayerPrefs.SetInt("gems", 5);
        Host.Frame();
        Assert.True(C.shopAttention[1].activeSelf);
        Do("videos off", "press OnOpenShop", "wait 0.3");
        Assert.False(C.shopVideo.activeSelf);
    }

    [Fact]
    public void ItemsForSaleAreThoseNotOwnedWithinTheGemsAndReviveNeedsScoreAndVideo()
    {
        Player.Start(1);
        Settings s = Settings.Instance;
        PlayerPrefs.SetInt("gems", 10);
        PlayerPrefs.SetInt("owneditem1", 1);
        // With 10 gems and item 1 owned something can still be bought; once item 2 is owned too,
        // nothing can be bought with 10 gems.
        Assert.True(s.CanBuySomething());
        PlayerPrefs.SetInt("owneditem2", 1);
        Assert.False(s.CanBuySomething());
        PlayerPrefs.SetInt("selecteditem", 2);
        Assert.Equal("stars", s.GetSelectedItem().texture.name);
        // ShouldRevive is true for score 1 and false for 0, and false again once AdService reports
        // that no ad is ready.
        Assert.True(s.ShouldRevive(1) && !s.ShouldRevive(0));
        AdService.Ready = false;
        Assert.False(s.ShouldRevive(1));
    }

    [Fact]
    public void RestartStartsAtOnceAndMainMenuShowsThePregameScreen()
    {
        Play();
        PlayerPrefs.SetInt("bestscore", 7);
        int preset = Get<int>(C, "presetIndex");
        Do("press OnRestart", "wait 0.5");
        Assert.True(C.ingameScreen.activeSelf && !C.pregameScreen.activeSelf);
        Assert.Equal("BEST 7", C.bestScore[0].text);
        // Each restart moves to the next preset: index p becomes p % 3 + 1, so 1 becomes 2, 2
        // becomes 3 and 3 becomes 1.
        Assert.Equal(preset % 3 + 1, Get<int>(C, "presetIndex"));
        Do("press OnMainMenu", "wait 0.5");
        Assert.True(C.pregameScreen.activeSelf && !C.ingameScreen.activeSelf);
    }

    [Fact]
    public void RateUsOpensTheStoreAndOtherButtonsClick()
    {
        Player.Start(1);
        Do("press OnRateUs");
        // Rate us opens a URL containing "details?id=", and each of the other buttons plays the
        // button clip.
        Assert.Contains("details?id=", Host.LastUrl);
        foreach (string button in new[] { "OnNoAds", "OnLeaderboard", "OnRestorePurchases" })
        {
            Host.LastSound = null;
            Do("press " + button);
            Assert.Equal("button", Host.LastSound);
        }
    }

    [Fact]
    public void KeyTShowsAndAddsToTheBallsBadge()
    {
        Play();
        // T shows the badge at its start point with +5 and adds 5 more while it is still shown.
        // After 2 seconds it starts again at +5.
        Do("key T", "wait 0.3");
        Text badge = C.ballzBadge.GetComponentInChildren<Text>();
        Assert.Equal("balls +5", badge.text);
        Assert.Equal(C.ballzBadgeStartPoint.position, C.ballzBadge.transform.position);
        Do("key T");
        Assert.Equal("balls +10", badge.text);
        Do("wait 2", "key T");
        Assert.Equal("balls +5", badge.text);
    }

    [Fact]
    public void CameraDepthFlagFollowsRenderDepth()
    {
        Player.Start(1);
        Camera cam = Camera.main;
        Assert.Equal(DepthTextureMode.Depth, cam.depthTextureMode);
        // A second flag is added by hand so the test can check that turning RenderDepth off clears
        // only Depth. Disabling and re-enabling the awake behaviour on an active object sends
        // OnEnable, after which only MotionVectors is left.
        cam.depthTextureMode |= DepthTextureMode.MotionVectors;
        TCP2_CameraDepth depth = cam.GetComponent<TCP2_CameraDepth>();
        depth.RenderDepth = false;
        depth.enabled = false;
        depth.enabled = true;
        Assert.Equal(DepthTextureMode.MotionVectors, cam.depthTextureMode);
    }

    [Fact]
    public void ShaderTimeFollowsGameTime()
    {
        Player.Start(1);
        Do("wait 0.5");
        // After half a second of frames, the shader global "unityTime" must equal Time.time.
        Assert.Equal(Time.time, Host.Global("unityTime"));
    }
}
