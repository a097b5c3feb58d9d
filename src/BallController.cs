/*
 * Runs one round of a ball-flicking merge game: it fills a queue of materials, turns the queue's
 * head into a ball that travels along a waypoint path, parks it at the launch point, and fires it
 * on mouse release in a direction set by horizontal drag. Ball components call back through the
 * static Instance (OnMerge, OnCollision, RemoveBall, FailedBall, OnGemCollected), which adds
 * score, refills the queue and plays effects. After each shot a coroutine waits for all tracked
 * balls to slow down, then ends the round or offers a continue once nothing is left to launch.
 * Gems, the sound flag, tutorial flags and the best score persist in PlayerPrefs. Nearly all UI
 * motion and fading runs through LeanTween, and tween ids are kept in fields so running tweens can
 * be cancelled or skipped.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.UI;
using UnityEngine.EventSystems;

/// <summary>
/// Awake sets Instance, so the most recently woken controller is the one that receives the Ball
/// callbacks; its lists are created there and set back to null on menu or restart before the scene
/// reloads.
/// </summary>
public class BallController : MonoBehaviour
{
    /// <summary>
    /// Color pair for one round: StartGame writes backgroundColor into the background's shared
    /// material and tableColor into the shared material of every table piece.
    /// </summary>
    [System.Serializable]
    public class Preset
    {
        public Color backgroundColor;
        public Color tableColor;
    }

    /// <summary>
    /// Shuffled into presetsCopy once per cycle; each round takes the next entry, so no pair
    /// repeats until all of them have been used.
    /// </summary>
    public Preset[] presets;

    public GameObject background;
    public GameObject[] table;

    /// <summary>
    /// Ball colors. OnPlay sets the selected shop texture on every one of them, and SpawnFirstPool
    /// picks two neighboring entries, so at least two are needed.
    /// </summary>
    public Material[] materials;
    /// <summary>
    /// Marks a gray ball; the class compares sharedMaterial against this reference to pick the fail
    /// arrow color, stone behavior, and whether a removal scores or spawns follow-up balls.
    /// </summary>
    public Material grayMaterial;
    /// <summary>
    /// Queue entry that PrepareNextBall turns into a special ball through MakeItSpecial; drawing it
    /// also cancels a pending gray ball.
    /// </summary>
    public Material allInOneMaterial;
    public Material trailMaterial;

    public GameObject spot;
    public GameObject arrow;
    public Color arrowFailColor;
    public GameObject failBackground;

    /// <summary>
    /// Paid extra balls still available in this scene; OnMoreBallsPressed decrements it on each
    /// purchase and refuses once it reaches zero.
    /// </summary>
    public int maxAdditionalBalls = 5;
    public int additionalBallCost = 1;

    public Button additionalBallsButton;

    public GameObject gem;
    public GameObject gemParticle;
    public GameObject ball;
    public GameObject poolBall;
    public Material lineMaterial;
    /// <summary>
    /// Queue size at round start, which StartGame splits between a two-color batch and a fully
    /// random batch.
    /// </summary>
    public int maxBallsCnt;

    /// <summary>
    /// Launch position; Spawn first moves the ball to 0.4 units above it and then settles it onto
    /// it with an elastic ease.
    /// </summary>
    public Transform point;
    /// <summary>
    /// Where PrepareNextBall instantiates each next ball before it sets off along a waypoint path.
    /// </summary>
    public Transform spawnPoint;
    public Transform spawnPoint2;

    /// <summary>
    /// One leg of the path the next ball follows: target transform, duration in seconds and easing,
    /// consumed in array order by MoveWaypoints.
    /// </summary>
    [System.Serializable]
    public class Waypoint
    {
        public Transform point;
        public float time;
        public LeanTweenType ease;
    }

    /// <summary>
    /// Two alternative paths; PrepareNextBall chooses between them with about even chance for every
    /// ball.
    /// </summary>
    public Waypoint[] waypoints;
    public Waypoint[] waypoints2;

    public Transform wbSpawnPoint;
    /// <summary>
    /// Candidate positions for the opening balls; each is used at most once per round, so there
    /// must be at least startBallsCount of them.
    /// </summary>
    public Transform[] startPoints;

    public GameObject UI;
    public GameObject scoreItemPrefab;
    public GameObject gemItemPrefab;
    public GameObject ballsItemPrefab;
    public GameObject ringPrefab;
    public Text[] currentScore;
    public Text ingameScore;
    public Text[] bestScore;
    public Text ballsCounter;
    /// <summary>
    /// Captured in Awake; each punch on the counter first resets to this scale, so overlapping
    /// punches cannot leave the counter enlarged.
    /// </summary>
    private Vector3 ballCounterInitScale;

    public GameObject ballsOver;
    public GameObject ballsOverDim;
    public GameObject ballzBadge;
    public RectTransform ballzBadgeStartPoint;
    public RectTransform ballzBadgeEndPoint;

    public GameObject warningImages;
    public GameObject warningImagesNoAnim;
    public GameObject warningCounter;
    public Color warningColor;
    public GameObject pregameScreen;

    public GameObject playButton2Scale;
    public GameObject playButtonGlow;

    public GameObject ingameScreen;

    public GameObject finishScreen;
    public GameObject finishScreenScores;
    public GameObject finishScreenButtons;
    public GameObject finishScreenVideo;
    public GameObject finishScreenGemsReward;
    public GameObject finishScreenReplay;

    public GameObject moreBallsScreen;
    public GameObject moreBallsCountdown;
    public GameObject moreBallsCountdownText;
    public GameObject moreBallsTexts;
    public GameObject moreBallsNoThanks;

    public Image moreBallProgressBar;

    public GameObject pauseScreen;

    /// <summary>
    /// Ball sitting at the launch point that the next release fires; null between shots until Spawn
    /// promotes readyObj.
    /// </summary>
    private GameObject obj;
    /// <summary>
    /// Next ball, either travelling its waypoint path or waiting at its end; Spawn hands it over to
    /// obj and clears this field.
    /// </summary>
    private GameObject readyObj;
    /// <summary>
    /// Set by MoveWaypoints when readyObj reaches its last waypoint; Update then calls Spawn as
    /// soon as the launch slot is free.
    /// </summary>
    private bool readyObjReady;
    /// <summary>
    /// True once obj has reached the point above the launch position and its collider is on; only
    /// then does a release fire it.
    /// </summary>
    private bool objReady;
    public static BallController Instance;
    /// <summary>
    /// Base launch speed; particle, fragment and gray-ball velocities are all scaled from it.
    /// </summary>
    public float strength;

    private float borderScale;
    private float lowerBorderScale;
    private float lowerBorderScaleInitial;

    /// <summary>
    /// Shown when the finish screen opens.
    /// </summary>
    public Image back;

    /// <summary>
    /// Queue of materials for balls still to launch; index 0 is always taken next. Its count plus
    /// obj and readyObj is the number shown on the balls counter.
    /// </summary>
    private List<Material> poolBalls;
    private List<GameObject> whiteBalls;
    private List<Ball> stonedBalls;
    /// <summary>
    /// Every ball on the table that CheckFail waits on and Fail explodes: opening balls, fired
    /// balls and removal fragments that become real balls. Update drops destroyed entries each
    /// frame.
    /// </summary>
    private List<GameObject> balls;

    /// <summary>
    /// When set, the next PrepareNextBall makes a gray ball instead of using the head's color, and
    /// clears the flag.
    /// </summary>
    private bool failedBall;
    /// <summary>
    /// Shots left before the next gray ball. The gray ball is armed when it drops below zero, so a
    /// value of 6 means the seventh shot arms it.
    /// </summary>
    private int nextFailBall;
    /// <summary>
    /// Shot countdown to the next gem; a gem spawns only on the shot that makes it exactly zero,
    /// and only OnGemCollected sets a new value of 10 to 12.
    /// </summary>
    private int nextGem;
    private int score;
    private bool wasKinematic;
    /// <summary>
    /// True while a round accepts shots: Update skips all game logic while false, CanMerge reports
    /// it, and it decides whether removals give 5 points and spawn follow-up balls.
    /// </summary>
    private bool started;
    /// <summary>
    /// Set by the first release of the round; StartTutorialOnInactivity checks it before showing
    /// the hint.
    /// </summary>
    private bool shotMade;

    public GameObject Tutorial;
    public GameObject TutorialFinger;
    public RectTransform TutorialFingetStart;
    public RectTransform TutorialFingetEnd;
    /// <summary>
    /// Full-screen flash shown briefly when a colored ball is removed during play.
    /// </summary>
    public Image hightlightImage;

    public GameObject[] soundsOffButtons;
    public GameObject[] soundsOnButtons;
    public GameObject soundsOffText;
    public GameObject soundsOnText;

    public GameObject shop;
    public RectTransform shopContent;
    public GameObject shopVideo;
    public GameObject shopReward;

    public Texture defaultTexture;

    public AudioClip buttonSound;
    public AudioClip mergeSound;
    public AudioClip explodeSound;

    public Text[] gemsCounter;
    /// <summary>
    /// Toggled every frame from Settings.CanBuySomething by UpdateShopAttention.
    /// </summary>
    public GameObject[] shopAttention;

    /// <summary>
    /// Rest rotation of the aim indicator; each aim angle is applied on top of it rather than
    /// accumulated frame to frame.
    /// </summary>
    private Quaternion spotInitialRotation;
    /// <summary>
    /// Mirrors started of the current Instance, so merges are gated by whether a round is running.
    /// </summary>
    public static bool CanMerge { get { return Instance.started; } }

    private Color arrowInitialColor;
    private Color ballsCounterInitialColor;
    /// <summary>
    /// ShakeCamera puts the camera back here before each shake, so overlapping shakes never drift
    /// the view.
    /// </summary>
    private Vector3 cameraInitialPos;
    private bool tutorialRunning;

    /// <summary>
    /// All sounds share the one AudioSource, so a new clip cuts off the one playing; pitch 0.65
    /// sets button clicks apart from the merge clip.
    /// </summary>
    private void PlayButtonSound()
    {
        if (IsSoundsEnabled())
        {
            GetComponent<AudioSource>().clip = buttonSound;
            GetComponent<AudioSource>().pitch = 0.65f;
            GetComponent<AudioSource>().Play();
        }
    }

    public void OnRestorePurchases()
    {
        PlayButtonSound();
    }

    public void OnNoAds()
    {
        PlayButtonSound();
    }

    public void OnLeaderboard()
    {
        PlayButtonSound();
    }

    public void OnRateUs()
    {
        Application.OpenURL("https://play.google.com/store/apps/details?id=com.example.app");

        PlayButtonSound();
    }

    /// <summary>
    /// Pausing only shows the overlay: Update returns early while pauseScreen is active, which
    /// stops input and spawning, while physics and tweens keep running.
    /// </summary>
    public void OnPause()
    {
        pauseScreen.SetActive(true);
        pauseScreen.GetComponent<CanvasGroup>().alpha = 0.0f;
        LeanTween.value(0.0f, 1.0f, 0.1f).setOnUpdate((float value) =>
        {
            pauseScreen.GetComponent<CanvasGroup>().alpha = value;
        });
        PlayButtonSound();
    }

    /// <summary>
    /// The overlay stays active, and Update stays blocked, until the 0.1 s fade completes and
    /// deactivates it.
    /// </summary>
    public void OnPlayFromPause()
    {
        pauseScreen.GetComponent<CanvasGroup>().alpha = 0.0f;
        LeanTween.value(1.0f, 0.0f, 0.1f).setOnUpdate((float value) =>
        {
            pauseScreen.GetComponent<CanvasGroup>().alpha = value;
        }).setOnComplete(()=>
        {
            pauseScreen.SetActive(false);
        });
    }

    /// <summary>
    /// GetInt returns 0 for a missing key, so sound is on by default; 1 means muted.
    /// </summary>
    public bool IsSoundsEnabled()
    {
        return PlayerPrefs.GetInt("nosounds") == 0;
    }

    /// <summary>
    /// Only syncs the on and off buttons and texts with the stored flag; OnMute is the one that
    /// flips the flag.
    /// </summary>
    private void ToggleSounds()
    {
        bool soundsEnabled = PlayerPrefs.GetInt("nosounds") == 0;
        foreach (var button in soundsOffButtons)
        {
            button.SetActive(!soundsEnabled);
        }
        foreach (var button in soundsOnButtons)
        {
            button.SetActive(soundsEnabled);
        }
        soundsOffText.SetActive(!soundsEnabled);
        soundsOnText.SetActive(soundsEnabled);
    }

    /// <summary>
    /// The click sound plays after the flip, so it is heard only when sound is being switched back
    /// on.
    /// </summary>
    public void OnMute()
    {
        bool newSoundsEnabled = PlayerPrefs.GetInt("nosounds") == 0;
        newSoundsEnabled = !newSoundsEnabled;
        PlayerPrefs.SetInt("nosounds", newSoundsEnabled ? 0 : 1);
        ToggleSounds();
        PlayButtonSound();
    }

    /// <summary>
    /// Hides the reward panel and fades the video button in over 0.2 s only when Settings reports a
    /// video is available.
    /// </summary>
    public void OnOpenShop()
    {
        Settings.Instance.OnOpenShop(shop, shopContent);
        shopVideo.SetActive(false);
        shopReward.SetActive(false);
        if (Settings.Instance.HasVideo())
        {
            LeanTween.value(0.0f, 1.0f, 0.2f).setOnStart(() =>
             {
                 shopVideo.SetActive(true);
                 shopVideo.GetComponent<CanvasGroup>().alpha = 0.0f;
             }).setOnUpdate((float value) =>
             {
                 shopVideo.GetComponent<CanvasGroup>().alpha = value;
             });
        }
    }

    public void OnCloseShop()
    {
        Settings.Instance.OnCloseShop(shop, shopContent);
    }

    /// <summary>
    /// Cancels every tween so no callback runs against objects of the scene being reloaded, clears
    /// the ball lists and flags, and reloads scene 0 with Restarting false so Start shows the
    /// pregame screen.
    /// </summary>
    public void OnMainMenu()
    {
        LeanTween.cancelAll();

        poolBalls = null;
        whiteBalls = null;
        stonedBalls = null;
        balls = null;
        objReady = false;
        readyObjReady = false;
        Settings.Restarting = false;

        Application.LoadLevel(0);
        started = false;
        shotMade = false;
        PlayButtonSound();
    }

    /// <summary>
    /// Same teardown as OnMainMenu, but Restarting is set so Start in the reloaded scene calls
    /// OnPlay straight away.
    /// </summary>
    public void OnRestart()
    {
        LeanTween.cancelAll();
        poolBalls = null;
        whiteBalls = null;
        stonedBalls = null;
        balls = null;
        objReady = false;
        readyObjReady = false;
        Settings.Restarting = true;

        Application.LoadLevel(0);
        started = false;
        shotMade = false;
        PlayButtonSound();
    }

    /// <summary>
    /// Starts a round: hides the pregame screen, shows the in-game UI with all warnings
    /// transparent, clamps stored gems to at least zero, applies the selected texture, then runs
    /// StartGame before marking the round started.
    /// </summary>
    public void OnPlay()
    {   
        // On a restart the pregame screen is dropped at once instead of fading out over 0.2 s.
        if (!Settings.Restarting)
        {
            LeanTween.value(1.0f, 0.0f, 0.2f).setOnUpdate((float value) =>
            {
                pregameScreen.GetComponent<CanvasGroup>().alpha = value;
            }).setOnComplete(() =>
            {
                // Alpha is put back to 1 so the screen is fully visible the next time it is
                // activated.
                pregameScreen.GetComponent<CanvasGroup>().alpha = 1;
                pregameScreen.SetActive(false);
            });
        }
        else
        {
            pregameScreen.GetComponent<CanvasGroup>().alpha = 1;
            pregameScreen.SetActive(false);
        }

        warningImages.GetComponent<CanvasGroup>().alpha = 0.0f;
        warningImagesNoAnim.GetComponent<CanvasGroup>().alpha = 0.0f;
        warningCounter.GetComponent<CanvasGroup>().alpha = 0.0f;

        finishScreen.SetActive(false);
        moreBallsScreen.SetActive(false);

        ingameScreen.SetActive(true);
        UI.SetActive(true);

        UpdateGemsCounter();
        if (PlayerPrefs.GetInt("gems") < 0)
        {
            PlayerPrefs.SetInt("gems", 0);
        }

        additionalBallsButton.gameObject.SetActive(false);

        // The texture goes on the shared materials, so every ball using them, including ones
        // spawned later, shows it.
        Texture selectedTexture = Settings.Instance.GetSelectedItem().texture;
        foreach (Material material in materials)
        {
            material.SetTexture("_MainTex", selectedTexture);
        }

        // started is set only after StartGame, so UpdateScore and UpdateBallsCount inside it run
        // with the round not yet started and the low-balls warning stays off.
        StartGame();
        started = true;
        shotMade = false;
        PlayButtonSound();
        Settings.Instance.HideCrossPromo();
        Settings.Instance.ShowBanner();
    }

    /// <summary>
    /// Size choices for particles and fragments, multiplied by 0.3 or 0.5 where used.
    /// </summary>
    private float[] scales = new float[5] {0.4f, 0.5f, 0.6f, 0.7f, 0.8f};

    private Vector3 startPos;
    private GameObject line;

    /// <summary>
    /// Tween ids, with -1 meaning none running; new effects use them to cancel a running tween
    /// (button fade, shake, warning loop) or to skip starting a second one (highlight, score
    /// punch).
    /// </summary>
    private int additionalBallsButtonTween = -1; 
    private int shakeCameraId = -1;
    private int highlightTweenId = -1;
    private int updateScoreTweenId = -1;
    private int warningLoopId = -1;

    /// <summary>
    /// Spends additionalBallCost gems on one random queued ball, only while purchases remain and
    /// the stored gem count covers the cost; otherwise the press does nothing.
    /// </summary>
    public void OnMoreBallsPressed()
    {
        if (maxAdditionalBalls > 0 && additionalBallCost <= PlayerPrefs.GetInt("gems"))
        {
            maxAdditionalBalls--;
            PlayerPrefs.SetInt("gems", PlayerPrefs.GetInt("gems") - additionalBallCost);
            UpdateGemsCounter();
            SpawnPool(1);
            ShowBallzBadge(1);
            
            // Cancelling with completion callbacks and resetting the scale keeps overlapping
            // punches from leaving the counter enlarged.
            LeanTween.cancel(ballsCounter.gameObject, true);
            ballsCounter.transform.localScale = ballCounterInitScale;

            LeanTween.scale(ballsCounter.gameObject, ballCounterInitScale * 1.6f, 0.4f).setEase(LeanTweenType.punch);
            LeanTween.cancel(additionalBallsButtonTween);
            additionalBallsButton.GetComponent<CanvasGroup>().alpha = 1.0f;
            // The button shows at full alpha, then fades out over 1.5 s after a 0.8 s delay; at
            // the end only the Button component is disabled, the object stays active.
            additionalBallsButtonTween = LeanTween.value(1.0f, 0.0f, 1.5f).setDelay(0.8f).setOnUpdate((float value) => {
                additionalBallsButton.GetComponent<CanvasGroup>().alpha = value;
            }).setOnComplete(()=> {
                additionalBallsButton.enabled = false;
            }).uniqueId;
        }
    }

    /// <summary>
    /// Integer Random.Range excludes its max, so the first gray ball is armed after 6 to 8 shots
    /// and the first gem comes after 5 to 7; the UI start values are captured here for later
    /// resets.
    /// </summary>
    void Awake()
    {
        Instance = this;
        poolBalls = new List<Material>();
        whiteBalls = new List<GameObject>();
        stonedBalls = new List<Ball>();
        balls = new List<GameObject>();

        failedBall = false;
        nextFailBall = Random.Range(6, 9);
        nextGem = Random.Range(5, 8);

        spotInitialRotation = spot.transform.rotation;
        arrowInitialColor = arrow.GetComponent<Image>().color;
        // The aim arrow stays hidden until a press on a ball that can be aimed.
        arrow.SetActive(false);
        ballsCounterInitialColor = ballsCounter.color;

        ballCounterInitScale = ballsCounter.transform.localScale;

        cameraInitialPos = Camera.main.transform.position;

    }

    /// <summary>
    /// Punch-tweens the main camera along a random direction in the XY plane, 0.18 units when
    /// strong and 0.07 otherwise; a running shake is cancelled and the camera reset first, so
    /// shakes never stack.
    /// </summary>
    void ShakeCamera(bool strong)
    {
        LeanTween.cancel(shakeCameraId);
        Camera.main.transform.position = cameraInitialPos;
        Vector3 randomShake = Random.onUnitSphere;
        randomShake.z = 0.0f;
        shakeCameraId = LeanTween.move(Camera.main.gameObject, Camera.main.transform.position + randomShake * (strong ? 0.18f : 0.07f), 0.3f).setEase(LeanTweenType.punch).setMoveLocal().setOnComplete(() => {
            shakeCameraId = -1;
        }).uniqueId;
    }

    /// <summary>
    /// Sets up the pregame state and starts the looping play-button pulse and glow; after a restart
    /// it goes straight into OnPlay.
    /// </summary>
    void Start()
    {
        Application.targetFrameRate = 60;
        pregameScreen.SetActive(true);
        ingameScreen.SetActive(false);
        finishScreen.SetActive(false);
        UI.SetActive(false);
        LeanTween.scale(playButton2Scale, playButton2Scale.transform.localScale * 1.1f, 0.4f).setLoopPingPong().setEase(LeanTweenType.easeInOutSine);
        LeanTween.value(1.0f, 0.3f, 1.0f).setLoopPingPong().setEase(LeanTweenType.easeInOutSine).setOnUpdate((float value) => {
            playButtonGlow.GetComponent<CanvasGroup>().alpha = value;
        });

        if (Settings.Restarting)
        {
            OnPlay();
            // Cleared after use so a later reload that doesn't go through OnRestart shows the
            // pregame screen again.
            Settings.Restarting = false;
        }
        ToggleSounds();
    }

    /// <summary>
    /// Stores the tutorial as seen at once, so the forced tutorial appears only on the first round
    /// ever; later rounds show it only through StartTutorialOnInactivity.
    /// </summary>
    private void StartTutorial()
    {
        PlayerPrefs.SetInt("tutorial", 1);
        tutorialRunning = true;
        Tutorial.SetActive(true);
        Tutorial.GetComponent<CanvasGroup>().alpha = 0f;
        LeanTween.value(0f, 1f, 0.2f).setOnUpdate((float value) => {
            // The guard stops this fade-in from overwriting a StopTutorial fade-out that began
            // while it was still running.
            if (tutorialRunning)
            {
                Tutorial.GetComponent<CanvasGroup>().alpha = value;
            }
        });

        TutorialFinger.transform.position = TutorialFingetStart.position;
        LeanTween.move(TutorialFinger, TutorialFingetEnd.position, 1.5f).setEase(LeanTweenType.easeInOutSine).setLoopPingPong();
    }

    /// <summary>
    /// Called on every press and release, even with no tutorial showing; it fades from the current
    /// alpha to 0 and then deactivates the panel.
    /// </summary>
    private void StopTutorial()
    {
        tutorialRunning = false;
        LeanTween.cancel(TutorialFinger);
        LeanTween.value(Tutorial.GetComponent<CanvasGroup>().alpha, 0f, 0.2f).setOnUpdate((float value) =>
        {
            Tutorial.GetComponent<CanvasGroup>().alpha = value;
        }).setOnComplete(()=>
        {
            Tutorial.SetActive(false);
        });
    }

    /// <summary>
    /// Three seconds after the round begins, shows the hint only if no ball has been fired yet.
    /// </summary>
    private IEnumerator StartTutorialOnInactivity()
    {
        yield return new WaitForSeconds(3.0f);
        if (!shotMade)
        {
            StartTutorial();
        }
    }

    /// <summary>
    /// Static so the shuffled order and current position survive scene reloads; presetIndex starts
    /// at int.MaxValue to force a shuffle on the very first round.
    /// </summary>
    private static List<Preset> presetsCopy;
    private static int presetIndex = int.MaxValue;

    private void StartGame()
    {
        // Fisher–Yates shuffle: slot i swaps with a random slot from i to the end, giving every
        // order the same chance.
        if (presetIndex >= presets.Length)
        {
            presetsCopy = new List<Preset>(presets);
            presetIndex = 0;
            for (int i = 0; i < presetsCopy.Count; i++) {
                Preset temp = presetsCopy[i];
                int randomIndex = Random.Range(i, presetsCopy.Count);
                presetsCopy[i] = presetsCopy[randomIndex];
                presetsCopy[randomIndex] = temp;
            }
        }
        // Shared materials are changed, so every object using them takes the new color.
        background.GetComponent<Renderer>().sharedMaterial.SetColor("_Color", presetsCopy[presetIndex].backgroundColor);
        foreach (GameObject obj in table)
        {
            obj.GetComponent<Renderer>().sharedMaterial.SetColor("_Color", presetsCopy[presetIndex].tableColor);
        }
        presetIndex++;

        // For the first two rounds counted by 'tutor', two thirds of the queue use only two
        // colors; later rounds are fully random. Example: maxBallsCnt 30 early gives 20 two-color
        // balls and 10 random ones.
        int pool2Spawn = maxBallsCnt / 3;
        if (PlayerPrefs.GetInt("tutor") > 1)
        {
            pool2Spawn = maxBallsCnt;
        }
        else
        {
            PlayerPrefs.SetInt("tutor", PlayerPrefs.GetInt("tutor") + 1);
        }

        // The two-color batch is queued first, so it is launched before the random batch.
        SpawnFirstPool(maxBallsCnt - pool2Spawn);
        SpawnPool(pool2Spawn);
        // Takes the queue head at once so the first ball sets off along its path while the opening
        // balls appear.
        PrepareNextBall();

        StartCoroutine(SpawnStartBalls());
        UpdateScore(0);
        if (PlayerPrefs.GetInt("tutorial") == 0)
        {
            StartTutorial();
        }
        else
        {
            StartCoroutine(StartTutorialOnInactivity());
        }
    }

    /// <summary>
    /// How many opening balls SpawnSpawnStartBalls places; it must not exceed the number of
    /// startPoints.
    /// </summary>
    public int startBallsCount = 8;

    /// <summary>
    /// Places the opening balls 0.05 s apart at distinct random start points, growing each from
    /// zero with an elastic tween. Colors cycle through a shuffled copy of materials: with 8 balls
    /// and 5 materials the first five differ and the last three repeat the first three.
    /// </summary>
    private IEnumerator SpawnStartBalls()
    {
        List<Material> materialsCopy = new List<Material>(materials);
        for (int i = 0; i < materialsCopy.Count; i++)
        {
            Material temp = materialsCopy[i];
            int randomIndex = Random.Range(i, materialsCopy.Count);
            materialsCopy[i] = materialsCopy[randomIndex];
            materialsCopy[randomIndex] = temp;
        }
        int materialIndex = 0;

        List<Transform> startPointsCopy = new List<Transform>(startPoints);
        for (int i = 0; i < startBallsCount; i++)
        {
            int randomIndex = Random.Range(0, startPointsCopy.Count);

            GameObject startBall = Instantiate(ball, startPointsCopy[randomIndex].position, Quaternion.identity) as GameObject;

            startBall.transform.localScale = Vector3.zero;

            // Post-increment and wrap keep materialIndex within the copy's bounds for any
            // startBallsCount.
            Material material = materialsCopy[materialIndex ++];
            if (materialIndex >= materialsCopy.Count)
            {
                materialIndex = 0;
            }

            startBall.GetComponentInChildren<Renderer>().sharedMaterial = material;
            // UpdateInitialScale and UpdateMass run once the ball has reached full size, not at
            // spawn when its scale is still zero.
            LeanTween.scale(startBall, ball.transform.localScale, 0.8f).setEase(LeanTweenType.easeOutElastic).setOnComplete(() => {
                startBall.GetComponent<Ball>().UpdateInitialScale();
                startBall.GetComponent<Ball>().UpdateMass();
            });

            startBall.GetComponent<Ball>().RandomizeViewRotation();
            balls.Add(startBall);

            // Removing the used point keeps every opening ball at its own position.
            startPointsCopy.RemoveAt(randomIndex);
            yield return new WaitForSeconds(0.05f);
        }
    }

    /// <summary>
    /// Queues one ball with a uniformly random color from materials.
    /// </summary>
    private void SpawnPoolOne()
    {
        poolBalls.Add(materials[Random.Range(0, materials.Length)]);
    }

    private void SpawnSpecial()
    {
        poolBalls.Add(allInOneMaterial);
    }

    /// <summary>
    /// Integer Random.Range excludes the max, so ind is at most Length-2 and ind+1 stays in range;
    /// each of the count balls gets one of those two neighboring colors.
    /// </summary>
    private void SpawnFirstPool(int count)
    {
        List<Material> tempMats = new List<Material>();
        int ind = Random.Range(0, materials.Length - 1);
        tempMats.Add(materials[ind]);
        tempMats.Add(materials[ind + 1]);
        for (int i = 0; i < count; i++)
        {
            poolBalls.Add(tempMats[Random.Range(0, tempMats.Count)]);
        }
    }

    private void SpawnPool(int count)
    {
        for (int i = 0; i < count; i++)
        {
            SpawnPoolOne();
        }
    }

    /// <summary>
    /// Ring sits on the UI at a world position, starts at the score-item prefab scale times scale
    /// and grows by the same factor again, so 1.5 ends at 2.25 times the prefab; it fades from 0.35
    /// to 0 between 0.2 and 0.25 s and is destroyed.
    /// </summary>
    private void ShowRing(Vector3 pos, float scale)
    {
        GameObject ringItem = Instantiate(ringPrefab) as GameObject;
        ringItem.transform.parent = UI.transform;
        ringItem.transform.position = pos;
        ringItem.transform.localScale = scoreItemPrefab.transform.localScale * scale;
        LeanTween.scale(ringItem, ringItem.transform.localScale * scale, 0.25f).setEase(LeanTweenType.easeInSine);
        Color ringColor = ringItem.GetComponent<Image>().color;
        ringColor.a = 0.35f;
        ringItem.GetComponent<Image>().color = ringColor;
        LeanTween.value(0.35f, 0.0f, 0.05f).setDelay(0.2f).setOnUpdate((float value) => {
            Color color = ringItem.GetComponent<Image>().color;
            color.a = value;
            ringItem.GetComponent<Image>().color = color;
        }).setOnComplete(()=>
        {
            Destroy(ringItem);
        });
    }

    /// <summary>
    /// Floating '+score' label facing the camera: rises 1.3 units over 0.8 s, fades in over 0.1 s,
    /// holds for 0.6 s, fades out over 0.1 s and is destroyed, about 0.8 s in all.
    /// </summary>
    private void ShowScoreItem(Vector3 pos, int score, float scale)
    {
        GameObject scoreItem = Instantiate(scoreItemPrefab) as GameObject;
        scoreItem.transform.parent = UI.transform;            
        scoreItem.GetComponent<Text>().text = "+" + score;
        scoreItem.transform.position = pos;
        scoreItem.transform.localScale = scoreItemPrefab.transform.localScale * scale;
        scoreItem.transform.rotation = Camera.main.transform.rotation;
        LeanTween.move(scoreItem, scoreItem.transform.position + Vector3.up * 1.3f, 0.8f).setEase(LeanTweenType.easeOutSine);
        LeanTween.value(0.0f, 1.0f, 0.1f).setOnUpdate((float value) => {
            Color color = scoreItem.GetComponent<Text>().color;
            color.a = value;
            scoreItem.GetComponent<Text>().color = color;
        }).setOnComplete(() => {
            LeanTween.value(1.0f, 0.0f, 0.1f).setDelay(0.6f).setOnUpdate((float value) => {
                Color color = scoreItem.GetComponent<Text>().color;
                color.a = value;
                scoreItem.GetComponent<Text>().color = color;
            }).setOnComplete(() => {
                Destroy(scoreItem);
            });
        });
    }

    /// <summary>
    /// Same float-and-fade as ShowScoreItem but rising 2.0 units with no text set; the fade reads a
    /// Text component, so the gem prefab needs one.
    /// </summary>
    private void ShowGemItem(Vector3 pos, float scale)
    {
        GameObject scoreItem = Instantiate(gemItemPrefab) as GameObject;
        scoreItem.transform.parent = UI.transform;            
        scoreItem.transform.position = pos;
        scoreItem.transform.localScale = gemItemPrefab.transform.localScale * scale;
        scoreItem.transform.rotation = Camera.main.transform.rotation;
        LeanTween.move(scoreItem, scoreItem.transform.position + Vector3.up * 2.0f, 0.8f).setEase(LeanTweenType.easeOutSine);
        LeanTween.value(0.0f, 1.0f, 0.1f).setOnUpdate((float value) => {
            Color color = scoreItem.GetComponent<Text>().color;
            color.a = value;
            scoreItem.GetComponent<Text>().color = color;
        }).setOnComplete(() => {
            LeanTween.value(1.0f, 0.0f, 0.1f).setDelay(0.6f).setOnUpdate((float value) => {
                Color color = scoreItem.GetComponent<Text>().color;
                color.a = value;
                scoreItem.GetComponent<Text>().color = color;
            }).setOnComplete(() => {
                Destroy(scoreItem);
            });
        });
    }

    /// <summary>
    /// Spawns count gem particles at random orientations and one of the scales times 0.3, each
    /// placed just outside pos along a steeply rising direction, given a velocity of strength times
    /// 0.2 to 0.4, and shrunk to nothing over 0.7 s before being destroyed.
    /// </summary>
    private void BurstGemParticles(Vector3 pos, int count, float strengthFactor)
    {
        for (int i = 0; i < count; i++)
        {
            Quaternion randomOrientation = Quaternion.Euler(Random.Range(0.0f, 360.0f), Random.Range(0.0f, 360.0f), Random.Range(0.0f, 360.0f));
            GameObject randomBall = Instantiate(gemParticle, pos, randomOrientation) as GameObject;
            randomBall.transform.localScale = Vector3.one * scales[Random.Range(0, scales.Length)] * 0.3f;
            Vector3 randomDirection = Random.onUnitSphere;
            // Setting y to 1.5–2.5 on a unit vector and renormalizing tilts every direction
            // steeply upward; since the horizontal part is at most 1, the elevation is at least
            // about 56 degrees.
            randomDirection.y = Random.Range(1.5f, 2.5f);
            randomDirection.Normalize();
            randomBall.transform.position = pos + randomDirection * randomBall.transform.localScale.x * 2.0f;
            randomBall.GetComponent<Rigidbody>().constraints = RigidbodyConstraints.None;
            randomBall.GetComponent<Rigidbody>().velocity = randomDirection * strength * Random.Range(0.2f, 0.4f);
            LeanTween.scale(randomBall, Vector3.zero, 0.7f).setDelay(0.0f).setEase(LeanTweenType.easeInOutSine).setOnComplete(() => {
                Destroy(randomBall);
            });
        }
    }

    /// <summary>
    /// Copies of the ball prefab with their Ball script removed, so they never merge or call back;
    /// each gets its own material instance in the source's color with defaultTexture, and its
    /// collider is off so it passes through everything.
    /// </summary>
    private void BurstParticles(Ball from, int count)
    {
        for (int i = 0; i < count; i++)
        {
            GameObject randomBall = Instantiate(ball, from.transform.position, Quaternion.identity) as GameObject;
            Destroy(randomBall.GetComponent<Ball>());
            randomBall.transform.localScale = Vector3.one * scales[Random.Range(0, scales.Length)] * 0.3f;
            randomBall.GetComponentInChildren<Renderer>().material = from.sharedMaterial;
            randomBall.GetComponentInChildren<Renderer>().material.SetTexture("_MainTex", defaultTexture);
            Vector3 randomDirection = Random.onUnitSphere;
            randomDirection.y = Random.Range(1.5f, 2.5f);
            randomDirection.Normalize();
            randomBall.transform.position = from.transform.position + randomDirection * randomBall.transform.localScale.x * 2.0f;
            randomBall.GetComponent<Rigidbody>().constraints = RigidbodyConstraints.None;
            randomBall.GetComponent<Rigidbody>().velocity = randomDirection * strength * Random.Range(0.2f, 0.4f);
            randomBall.GetComponent<SphereCollider>().enabled = false;
            LeanTween.scale(randomBall, Vector3.zero, 0.7f).setDelay(0.0f).setEase(LeanTweenType.easeInOutSine).setOnComplete(() => {
                Destroy(randomBall);
            });
        }
    }

    /// <summary>
    /// Plays the merge clip at normal pitch when a ball reports it is about to explode.
    /// </summary>
    public void OnPreExplode(Ball merged)
    {
        if (IsSoundsEnabled())
        {
            GetComponent<AudioSource>().clip = mergeSound;
            GetComponent<AudioSource>().pitch = 1.0f;
            GetComponent<AudioSource>().Play();
        }
    }

    private float nextSoundsTime;

    /// <summary>
    /// Rate-limited: at most one collision sound every 0.5 s, at pitch 0.7 to set it apart from
    /// real merges.
    /// </summary>
    public void OnCollision()
    {
        if (IsSoundsEnabled() && Time.time > nextSoundsTime)
        {
            GetComponent<AudioSource>().clip = mergeSound;
            GetComponent<AudioSource>().pitch = 0.7f;
            GetComponent<AudioSource>().Play();
            nextSoundsTime = Time.time + 0.5f;
        }
    }

    /// <summary>
    /// Each merge gives 1 point, 15 particles, a light camera shake and the merge sound; the +1
    /// label appears at the top of the merged ball.
    /// </summary>
    public void OnMerge(Ball merged)
    {
        BurstParticles(merged, 15);
        ShowScoreItem(merged.transform.position + Vector3.up * merged.transform.localScale.y * 0.5f, 1, 1.1f);
        UpdateScore(1);

        ShakeCamera(false);

        if (IsSoundsEnabled())
        {
            GetComponent<AudioSource>().clip = mergeSound;
            GetComponent<AudioSource>().pitch = 1.0f;
            GetComponent<AudioSource>().Play();
        }
    }

    /// <summary>
    /// Adds to the round score, saves a new best at once when it is exceeded, and refreshes all
    /// score labels; a call with 0 only refreshes them. The in-game score is punched only for gains
    /// and only when no punch is running.
    /// </summary>
    private void UpdateScore(int add)
    {
        score += add;
        int best = PlayerPrefs.GetInt("bestscore");
        if (score > best)
        {
            PlayerPrefs.SetInt("bestscore", score);
        }
        foreach (Text text in currentScore)
        {
            text.text = score.ToString();
        }
        foreach (Text text in bestScore)
        {
            text.text = "BEST " + PlayerPrefs.GetInt("bestscore");
        }

        if(add > 0 && updateScoreTweenId == -1)
        {
            Vector3 scale = ingameScore.transform.localScale;
            // The scale captured before the punch is restored when it ends, so quick successive
            // gains never grow the label.
            updateScoreTweenId = LeanTween.scale(ingameScore.gameObject, scale * 1.15f, 0.4f).setEase(LeanTweenType.punch).setOnComplete(() => {
                ingameScore.gameObject.transform.localScale = scale;
                updateScoreTweenId = -1;
            }).uniqueId;
        }
    }

    /// <summary>
    /// Gives the gray-turning effect 0.3 s to show before the ball explodes.
    /// </summary>
    private IEnumerator RemoveBallDelayed(Ball ball2Remove)
    {
        yield return new WaitForSeconds(0.3f);
        RemoveBall(ball2Remove, false);
    }

    /// <summary>
    /// Turns a ball gray: 7 fragments of its old color spread flat and shrink away, the ball gets
    /// grayMaterial, the stoned flag, mass 5 and its pulsing cancelled, and 0.3 s later RemoveBall
    /// explodes it without score because it is gray by then.
    /// </summary>
    public void FailedBall(Ball failed)
    {
        for (int i = 0; i < 7; i++)
        {
            GameObject randomBall = Instantiate(ball, failed.transform.position, Quaternion.identity) as GameObject;
            // Pushing mergeAfter 100 s ahead keeps the fragments from merging during their 0.7 s
            // life.
            randomBall.GetComponent<Ball>().mergeAfter = Time.time + 100.0f;
            randomBall.transform.localScale = Vector3.one * scales[Random.Range(0, scales.Length)] * 0.3f;
            randomBall.GetComponentInChildren<Renderer>().sharedMaterial = failed.sharedMaterial;
            Vector3 randomDirection = Random.onUnitSphere;
            randomDirection.y = 0.0f;
            randomBall.transform.position = failed.transform.position + randomDirection * randomBall.transform.localScale.x * 2.0f;
            randomBall.GetComponent<Rigidbody>().velocity = randomDirection * strength * 0.1f;
            randomBall.GetComponent<SphereCollider>().enabled = false;
            LeanTween.scale(randomBall, Vector3.zero, 0.7f).setDelay(0.0f).setEase(LeanTweenType.easeInOutSine).setOnComplete(() => {
                Destroy(randomBall);
            });
        }
        failed.GetComponentInChildren<Renderer>().material = null;
        failed.GetComponentInChildren<Renderer>().sharedMaterial = grayMaterial;
        failed.stoned = true;
        // Ball.sharedMaterial is the field this class compares against grayMaterial, so it is
        // updated along with the renderer.
        failed.sharedMaterial = grayMaterial;
        failed.mergeAfter = Time.time + 0.5f;
        failed.CancelPulsing();
        failed.GetComponent<Rigidbody>().mass = 5.0f;
        StartCoroutine(RemoveBallDelayed(failed));
    }

    /// <summary>
    /// Pending hide timer for the badge; each new gain stops it and starts a fresh one.
    /// </summary>
    private Coroutine ballzBadgeCoroutine;
    int ballzBadgeCounter;

    /// <summary>
    /// After the delay slides the badge to its end point and resets the counter, so the next gain
    /// starts a new total.
    /// </summary>
    private IEnumerator HideBallzBadge(float delay)
    {
        yield return new WaitForSeconds(delay);
        LeanTween.move(ballzBadge, ballzBadgeEndPoint.position, 0.2f).setEase(LeanTweenType.easeOutSine);
        ballzBadgeCounter = 0;
    }

    /// <summary>
    /// Slides the '+N balls' badge in and restarts its 2 s hide timer. If the badge is nearer its
    /// start point than its end point, it is already shown and count adds to the displayed total;
    /// otherwise the total restarts at count. Two quick removals show +3 and then +6.
    /// </summary>
    private void ShowBallzBadge(int count)
    {
        if (ballzBadgeCoroutine != null)
        {
            StopCoroutine(ballzBadgeCoroutine);
            ballzBadgeCoroutine = null;
        }
        ballzBadgeCoroutine = StartCoroutine(HideBallzBadge(2.0f));

        LeanTween.cancel(ballzBadge);
        LeanTween.move(ballzBadge, ballzBadgeStartPoint.position, 0.2f).setEase(LeanTweenType.easeOutSine);

        if (Vector3.Distance(ballzBadge.transform.position, ballzBadgeStartPoint.position) < Vector3.Distance(ballzBadge.transform.position, ballzBadgeEndPoint.position))
        {
            ballzBadgeCounter += count;
        }
        else
        {
            ballzBadgeCounter = count;
        }
        ballzBadge.GetComponentInChildren<Text>().text = "balls +" + ballzBadgeCounter;
    }

    /// <summary>
    /// Explodes a ball into 20 fragments spread flat around it, with 15 particles, shake and sound.
    /// For a colored ball during play, the first two fragments are full-size balls of the same
    /// color that can merge after 0.5 s and join balls; the rest are small, non-merging and
    /// destroyed after shrinking.
    /// </summary>
    public void RemoveBall(Ball ball2Delete, bool special = false)
    {
        for (int i = 0; i < 20; i++)
        {
            // Only fragments 0 and 1 of a non-gray ball in a running round become real balls; gray
            // balls and the end-of-round sweep leave no follow-up balls.
            bool becomesBall = (ball2Delete.sharedMaterial != grayMaterial) && (i == 0 || i == 1) && started;
            GameObject randomBall = Instantiate(ball, ball2Delete.transform.position, Quaternion.identity) as GameObject;
            randomBall.GetComponent<Ball>().mergeAfter = becomesBall == false ? Time.time + 100.0f : Time.time + 0.5f;
            randomBall.transform.localScale = becomesBall == false ? Vector3.one * scales[Random.Range(0, scales.Length)] * 0.5f : ball.transform.localScale;
            if (becomesBall)
            {
                randomBall.GetComponentInChildren<Renderer>().sharedMaterial = ball2Delete.sharedMaterial;
            }
            else 
            {
                // Using .material gives each fragment its own copy, so setting defaultTexture does
                // not change the shared ball material.
                randomBall.GetComponentInChildren<Renderer>().material = ball2Delete.sharedMaterial;
                randomBall.GetComponentInChildren<Renderer>().material.SetTexture("_MainTex", defaultTexture);
            }
            Vector3 randomDirection = Random.onUnitSphere;
            randomDirection.y = 0.0f;
            randomBall.transform.position = ball2Delete.transform.position + randomDirection * randomBall.transform.localScale.x * 1.5f;
            randomBall.GetComponent<Rigidbody>().velocity = randomDirection * strength * 0.3f;
            if (!becomesBall)
            {
                LeanTween.scale(randomBall, Vector3.zero, 0.7f).setDelay(0.0f).setEase(LeanTweenType.easeInOutSine).setOnComplete(() => {
                    Destroy(randomBall);
                });
            }
            else
            {
                balls.Add(randomBall);
            }
        }
        BurstParticles(ball2Delete, 15);
        if (ball2Delete.sharedMaterial != grayMaterial)
        {
            // Colored removals give 5 points during play and 1 otherwise, which covers the
            // end-of-round sweep in Fail, run after started is cleared.
            int add = started == false ? 1 : 5;
            ShowScoreItem(ball2Delete.transform.position + Vector3.up * ball2Delete.transform.localScale.y * 0.5f, add, 1.2f);
            ShowRing(ball2Delete.transform.position, 1.5f);
            UpdateScore(add);
            if (started)
            {
                // Three ball icons fly to the counter and each queues one ball on arrival,
                // matching the +3 shown on the badge.
                ShowBallItems(ball2Delete.transform.position, ball2Delete.color);
                ShowBallzBadge(3);
                // A flash runs only when none is active; it peaks at 0.2 alpha, or 0.3 for a
                // special removal, and ping-pongs back once.
                if (highlightTweenId == -1)
                {
                    hightlightImage.gameObject.SetActive(true);
                    hightlightImage.color = new Color(1.0f, 1.0f, 1.0f, 0.0f);
                    highlightTweenId = LeanTween.value(0.0f, special == false ? 0.2f : 0.3f, 0.1f).setLoopPingPong(1).setOnUpdate((float value) => {
                        Color color = hightlightImage.color;
                        color.a = value;
                        hightlightImage.color = color;
                    }).setOnComplete(() => {
                        highlightTweenId = -1;
                        hightlightImage.gameObject.SetActive(false);
                    }).uniqueId;
                }
            }
        }
        // balls keeps the destroyed entry until Update prunes it; CheckFail and Fail skip null
        // entries.
        Destroy(ball2Delete.gameObject);

        ShakeCamera(true);

        if (IsSoundsEnabled())
        {
            GetComponent<AudioSource>().clip = explodeSound;
            GetComponent<AudioSource>().pitch = 1.1f;
            GetComponent<AudioSource>().Play();
        }

    }

    /// <summary>
    /// Spawns three icons tinted halfway between the ball's color and their own, each bursting up
    /// to 1.5 units sideways and then flying into the balls counter, where it is destroyed, punches
    /// the counter and queues one ball.
    /// </summary>
    private void ShowBallItems(Vector3 pos, Color color)
    {
        for (int i = 0; i < 3; i++)
        {
            GameObject scoreItem = Instantiate(ballsItemPrefab) as GameObject;
            scoreItem.transform.parent = UI.transform;            
            scoreItem.transform.position = pos;
            scoreItem.transform.localScale = ballsItemPrefab.transform.localScale;
            scoreItem.transform.rotation = Camera.main.transform.rotation;
            var tempColor = scoreItem.GetComponent<Image>().color;
            scoreItem.GetComponent<Image>().color = Color.Lerp(color, tempColor, 0.5f);

            Vector3 randomDir = Random.onUnitSphere;
            randomDir.y = 0.0f;

            LeanTween.move(scoreItem, scoreItem.transform.position + randomDir.normalized * Random.Range(0.7f, 1.5f), 0.5f).setEase(LeanTweenType.easeOutSine).setDelay(Random.Range(0.0f, 0.1f)).setOnComplete(() => {
                float moveTime = Random.Range(0.4f, 0.5f);

                LeanTween.move(scoreItem, ballsCounter.transform.position, moveTime).setEase(LeanTweenType.easeInSine).setOnComplete(() => {
                    Destroy(scoreItem);
                    // A ball is queued only if the round is still running when the icon lands.
                    if (started)
                    {
                        SpawnPoolOne();
                    }

                    LeanTween.cancel(ballsCounter.gameObject, true);
                    ballsCounter.transform.localScale = ballCounterInitScale;

                    LeanTween.scale(ballsCounter.gameObject, ballCounterInitScale * 1.6f, 0.4f).setEase(LeanTweenType.punch);
                });
                // The fade checks for null because the icon can be destroyed by the move tween
                // before the fade's last update runs.
                LeanTween.value(1.0f, 0.2f, moveTime - 0.2f).setDelay(0.2f).setOnUpdate((float value) => {
                    if (scoreItem != null)
                    {
                        Color itemColor = scoreItem.GetComponent<Image>().color;
                        itemColor.a = value;
                        scoreItem.GetComponent<Image>().color = itemColor;
                    }
                });
            });
            LeanTween.value(0.0f, 1.0f, 0.1f).setOnUpdate((float value) => {
                Color fadeColor = scoreItem.GetComponent<Image>().color;
                fadeColor.a = value;
                scoreItem.GetComponent<Image>().color = fadeColor;
            });
        }
    }

    /// <summary>
    /// Makes the next ball from the queue head at 70 percent size, kinematic and with its collider
    /// off so it cannot collide while travelling, removes that entry and sends it along a random
    /// path. Does nothing on an empty queue.
    /// </summary>
    void PrepareNextBall()
    {
        if (poolBalls.Count == 0)
        {
            return;
        }
        int ind = 0;
        readyObj = Instantiate(ball, spawnPoint.position, Quaternion.identity) as GameObject;
        readyObj.layer = LayerMask.NameToLayer("SpawnedBall");
        readyObj.transform.localScale = readyObj.transform.localScale * 0.7f;
        // A pending gray ball is cancelled, not postponed, when the head is special or only one
        // entry is left, so the last ball and special balls are never replaced by gray.
        if (poolBalls[ind] == allInOneMaterial) 
        {
            failedBall = false;
        }
        if (poolBalls.Count < 2)
        {
            failedBall = false;
        }
        // A gray ball still uses up the queue entry; its color is discarded, and mergeAfter far in
        // the future keeps it from merging.
        if (failedBall)
        {
            readyObj.GetComponentInChildren<Renderer>().sharedMaterial = grayMaterial;
            readyObj.GetComponent<Ball>().mergeAfter = Time.time + 100000.0f;
            failedBall = false;
        }
        else
        {
            readyObj.GetComponentInChildren<Renderer>().sharedMaterial = poolBalls[ind];
            if (poolBalls[ind] == allInOneMaterial)
            {
                readyObj.GetComponent<Ball>().MakeItSpecial(materials);
            }
        }
        readyObj.GetComponent<Rigidbody>().isKinematic = true;
        readyObj.GetComponent<SphereCollider>().enabled = false;
        poolBalls.RemoveAt(ind);
        UpdateBallsCount();
        // Random.value lies in 0..1, so each path is chosen with about even chance.
        MoveWaypoints(Random.value <= 0.5 ? waypoints : waypoints2, readyObj, 0);
    }

    /// <summary>
    /// Recursive chain: each leg's completion starts the next one, and after the last leg
    /// readyObjReady lets Update spawn the ball. With 3 waypoints the ball visits index 0, 1 and 2,
    /// then the flag is set.
    /// </summary>
    private void MoveWaypoints(Waypoint[] way, GameObject moveObj, int index)
    {
        LeanTween.move(moveObj, way[index].point.position, way[index].time).setEase(way[index].ease).setOnComplete(() => 
        {
            if (index + 1 < way.Length)
            {
                MoveWaypoints(way, moveObj, index + 1);
            }
            else
            {
                readyObjReady = true;
            }
        });
    }

    /// <summary>
    /// 0 while hidden, 1 while the low-balls warning shows; the early returns matter because
    /// UpdateBallsCount calls StartWarning or StopWarning every frame.
    /// </summary>
    private int warning;

    /// <summary>
    /// Fades all warning groups in over 0.3 s, then pulses the animated images between 1 and 0.5
    /// alpha until stopped; the checks on warning keep a stopped warning from being shown again by
    /// a late update.
    /// </summary>
    private void StartWarning()
    {
        if (warning == 1)
        {
            return;
        }
        warning = 1;
        LeanTween.value(0.0f, 1.0f, 0.3f).setOnUpdate((float value) => {
            if (warning == 1)
            {
                warningImages.GetComponent<CanvasGroup>().alpha = value;
                warningImagesNoAnim.GetComponent<CanvasGroup>().alpha = value;
                warningCounter.GetComponent<CanvasGroup>().alpha = value;
            }
        }).setOnComplete(() => {
            if (warning == 1)
            {
                warningLoopId = LeanTween.value(1.0f, 0.5f, 0.7f).setOnUpdate((float value) =>
                {
                    warningImages.GetComponent<CanvasGroup>().alpha = value;
                }).setLoopPingPong().uniqueId;
            }
        });
    }

    /// <summary>
    /// Cancels the pulse and fades all warning groups to 0 from the current alpha, tinting the
    /// balls counter from warningColor back to its initial color as the value falls; the check on
    /// warning lets a new StartWarning take over mid-fade.
    /// </summary>
    private void StopWarning()
    {
        if (warning == 0)
        {
            return;
        }
        warning = 0;
        LeanTween.cancel(warningLoopId);

        LeanTween.value(warningImages.GetComponent<CanvasGroup>().alpha, 0.0f, 0.3f).setOnUpdate((float value) =>
        {
            if (warning == 0)
            {
                warningImages.GetComponent<CanvasGroup>().alpha = value;
                warningImagesNoAnim.GetComponent<CanvasGroup>().alpha = value;
                warningCounter.GetComponent<CanvasGroup>().alpha = value;

                ballsCounter.color = Color.Lerp(ballsCounterInitialColor, warningColor, value);
            }
        });
    }

    /// <summary>
    /// Balls left is the queue plus the launch ball plus the next ball. With 3 queued and both
    /// slots filled it shows '5x' and no warning; with 2 queued it shows '4x' and starts the
    /// warning during play.
    /// </summary>
    private void UpdateBallsCount()
    {
        int count = poolBalls.Count;

        if (obj != null)
        {
            count ++;
        }

        if (readyObj != null)
        {
            count ++;
        }

        warningImages.GetComponentInChildren<Text>().text = count + " balls left";

        if (count < 5 && started)
        {
            StartWarning();
        }
        else
        {
            StopWarning();
        }
        ballsCounter.text = count.ToString() + "x";
    }

    /// <summary>
    /// Moves readyObj into the launch slot: grows it to full prefab size over 0.3 s while moving it
    /// 0.4 above the launch point, then enables its collider, marks objReady and eases it down with
    /// an elastic bounce. Clearing readyObj lets Update prepare the following ball.
    /// </summary>
    void Spawn()
    {
        obj = readyObj;
        readyObj = null;
        readyObjReady = false;

        UpdateBallsCount();

        Vector3 intermPoint = point.position + Vector3.up * 0.4f;
        LeanTween.scale(obj, ball.transform.localScale, 0.3f).setEase(LeanTweenType.easeOutSine).setOnComplete(()=> 
         {
             obj.GetComponent<Ball>().UpdateInitialScale();
         });
        LeanTween.move(obj, intermPoint, 0.3f).setEase(LeanTweenType.easeOutSine).setOnComplete(()=>
        {
            obj.GetComponent<SphereCollider>().enabled = true;
            objReady = true;
            LeanTween.move(obj, point.position, 1.0f).setEase(LeanTweenType.easeOutElastic).setOnComplete(() => {
            });
        });
    }

    private IEnumerator SpawnDelayed(float delay)
    {
        yield return new WaitForSeconds(delay);
        Spawn();
    }

    private IEnumerator SpawnNew(GameObject spawned)
    {
        yield return new WaitForSeconds(2.0f);
        if (spawned != null && !spawned.GetComponent<Ball>().merged)
        {

        }
    }

    /// <summary>
    /// Explodes every tracked ball 0.1 s apart, then waits 0.5 s and shows the finish screen; it
    /// loops over a copy so changes to balls during the waits cannot break the iteration.
    /// </summary>
    private IEnumerator Fail()
    {
        List<GameObject> balls2Delete = new List<GameObject>(balls);
        foreach (GameObject b in balls2Delete)
        {
            if (b != null)
            {
                RemoveBall(b.GetComponent<Ball>(), false);
                yield return new WaitForSeconds(0.1f);
            }
        }

        yield return new WaitForSeconds(0.5f);

        ShowFinishScreen();
    }

    /// <summary>
    /// In the first callback given to ShowVideo, stores 15 extra gems at once, counts a '+N' label
    /// from 0 to 15 over 1 s, pops the reward panel in and out, then refreshes gem labels and
    /// brings the video button back if another video is available. The second callback does
    /// nothing.
    /// </summary>
    public void OnMoreGems()
    {
        finishScreenVideo.SetActive(false);
        Settings.Instance.ShowVideo(() => {
            PlayerPrefs.SetInt("gems", PlayerPrefs.GetInt("gems") + 15);
            Text text = finishScreenGemsReward.GetComponentInChildren<Text>();
            text.text = "+0";
            LeanTween.value(0.0f, 1.0f, 1.0f).setOnUpdate((float value) => {
                text.text = "+" + (int)(value * 15.0f);
            });
            finishScreenGemsReward.SetActive(true);
            Vector3 initialGemsScale = finishScreenGemsReward.transform.localScale;
            finishScreenGemsReward.transform.localScale = Vector3.zero;
            LeanTween.scale(finishScreenGemsReward, initialGemsScale, 0.8f).setDelay(0.3f).setEase(LeanTweenType.easeOutElastic);
            LeanTween.scale(finishScreenGemsReward, Vector3.zero, 0.6f).setDelay(1.7f).setEase(LeanTweenType.easeInElastic).setOnComplete(() => {
                finishScreenGemsReward.SetActive(false);
                finishScreenGemsReward.transform.localScale = initialGemsScale;
                Instance.UpdateGemsCounter();
                if (Settings.Instance.HasVideo())
                {
                    finishScreenVideo.SetActive(true);
                    initialGemsScale = finishScreenVideo.transform.localScale;
                    finishScreenVideo.transform.localScale = Vector3.zero;
                    LeanTween.scale(finishScreenVideo, initialGemsScale, 0.2f).setDelay(0.3f).setEase(LeanTweenType.easeOutSine);
                }
            });
        }, ()=> { });
    }

    /// <summary>
    /// Shop version of OnMoreGems: same 15-gem reward and animation, using the shop's reward panel
    /// and video button.
    /// </summary>
    public void OnMoreGemsShop()
    {
        shopVideo.SetActive(false);
        Settings.Instance.ShowVideo(() => {
            PlayerPrefs.SetInt("gems", PlayerPrefs.GetInt("gems") + 15);
            Text text = shopReward.GetComponentInChildren<Text>();
            text.text = "+0";
            LeanTween.value(0.0f, 1.0f, 1.0f).setOnUpdate((float value) => {
                text.text = "+" + (int)(value * 15.0f);
            });
            shopReward.SetActive(true);
            Vector3 initialGemsScale = shopReward.transform.localScale;
            shopReward.transform.localScale = Vector3.zero;
            LeanTween.scale(shopReward, initialGemsScale, 0.8f).setDelay(0.3f).setEase(LeanTweenType.easeOutElastic);
            LeanTween.scale(shopReward, Vector3.zero, 0.6f).setDelay(1.7f).setEase(LeanTweenType.easeInElastic).setOnComplete(() => {
                shopReward.SetActive(false);
                shopReward.transform.localScale = initialGemsScale;
                Instance.UpdateGemsCounter();
                if (Settings.Instance.HasVideo())
                {
                    shopVideo.SetActive(true);
                    initialGemsScale = shopVideo.transform.localScale;
                    shopVideo.transform.localScale = Vector3.zero;
                    LeanTween.scale(shopVideo, initialGemsScale, 0.2f).setDelay(0.3f).setEase(LeanTweenType.easeOutSine);
                }
            });
        }, ()=> { });
    }

    /// <summary>
    /// Id of the 5 s continue countdown; set back to -1 whenever it is cancelled.
    /// </summary>
    private int continuePlayingId;

    /// <summary>
    /// Stops the countdown, fades the offer and dim away and the score back in, and asks Settings
    /// for a video. The first callback resumes the round with 3 special and 4 random balls and a +7
    /// badge; the second runs the end-of-round sweep.
    /// </summary>
    public void OnContinuePlaying()
    {
        if (continuePlayingId != -1)
        {
            LeanTween.cancel(continuePlayingId);
            continuePlayingId = -1;
        }

        LeanTween.value(1.0f, 0.0f, 0.1f).setOnUpdate((float value) =>
        {
            moreBallsScreen.GetComponent<CanvasGroup>().alpha = value;
            ballsOverDim.GetComponent<CanvasGroup>().alpha = value;
            ingameScore.GetComponent<CanvasGroup>().alpha = 1.0f - value;
        }).setOnComplete(() =>
        {
            moreBallsScreen.SetActive(false);
            moreBallsCountdown.SetActive(false);
            moreBallsTexts.SetActive(false);
            moreBallsNoThanks.SetActive(false);
            ballsOverDim.SetActive(false);
        });

        Settings.Instance.ShowVideo(() => {
            started = true;
            SpawnSpecial();
            SpawnSpecial();
            SpawnSpecial();
            SpawnPool(4);
            ShowBallzBadge(7);
        }, ()=> {
            StartCoroutine(Fail());
        });
    }

    /// <summary>
    /// Runs only while the countdown is active; both the button and the countdown's completion call
    /// it, and clearing the id first means only the first of them reaches ShowFinishBoard.
    /// </summary>
    public void OnNoThanks()
    {
        if (continuePlayingId == -1)
        {
            return;
        }
        if (continuePlayingId != -1)
        {
            LeanTween.cancel(continuePlayingId);
            continuePlayingId = -1;
        }

        ShowFinishBoard();
    }

    /// <summary>
    /// Fades the continue offer away and the score back in, then runs the end-of-round sweep that
    /// leads to the finish screen.
    /// </summary>
    private void ShowFinishBoard()
    {
        LeanTween.value(1.0f, 0.0f, 0.1f).setOnUpdate((float value) =>
        {
            moreBallsScreen.GetComponent<CanvasGroup>().alpha = value;
            ballsOverDim.GetComponent<CanvasGroup>().alpha = value;
            ingameScore.GetComponent<CanvasGroup>().alpha = 1.0f - value;
        }).setOnComplete(() =>
        {
            moreBallsScreen.SetActive(false);
            moreBallsCountdown.SetActive(false);
            moreBallsTexts.SetActive(false);
            moreBallsNoThanks.SetActive(false);
            ballsOverDim.SetActive(false);
        });
        StartCoroutine(Fail());
    }

    /// <summary>
    /// Started after every shot, replacing the previous one. It polls once per frame until every
    /// tracked ball moves slower than its own minVelocity, then ends the round only if nothing is
    /// left to launch, the round is running and the continue offer isn't already showing.
    /// </summary>
    private IEnumerator CheckFail()
    {
        bool allBallsStopped;
        do
        {
            // Yielding before the first check gives the fired ball at least one frame in motion
            // before speeds are compared.
            yield return null;
            allBallsStopped = true;
            foreach (GameObject b in balls)
            {
                if (b != null)
                {
                    allBallsStopped &= b.GetComponent<Rigidbody>().velocity.magnitude < b.GetComponent<Ball>().minVelocity;
                }
            }
        } while (!allBallsStopped);

        if (poolBalls.Count == 0 && obj == null && readyObj == null && started && !moreBallsScreen.activeSelf)
        {
            // Clearing started stops input and spawning in Update and makes later removals score 1
            // and leave no follow-up balls.
            started = false;
            StopWarning();
            ballsOver.gameObject.SetActive(true);
            ballsOver.GetComponent<CanvasGroup>().alpha = 0.0f;
            ballsOverDim.SetActive(true);
            ballsOverDim.GetComponent<CanvasGroup>().alpha = 0.0f;
            moreBallsNoThanks.SetActive(false);
            moreBallsCountdown.SetActive(false);
            moreBallsTexts.SetActive(false);
            LeanTween.value(1.0f, 0.0f, 0.3f).setOnUpdate((float value) => {
                ingameScore.GetComponent<CanvasGroup>().alpha = value;
            });
            LeanTween.value(0.0f, 1.0f, 0.3f).setOnUpdate((float value) => {
                ballsOver.GetComponent<CanvasGroup>().alpha = value;
                ballsOverDim.GetComponent<CanvasGroup>().alpha = value;
            }).setOnComplete(() => {
                LeanTween.value(1.0f, 0.0f, 0.2f).setDelay(0.7f).setOnUpdate((float value) => {
                ballsOver.GetComponent<CanvasGroup>().alpha = value;
                }).setOnComplete(()=>{
                    // Settings decides from the score whether a continue is offered; otherwise the
                    // finish board follows straight away.
                    if (Settings.Instance.ShouldRevive(score))
                    {
                        moreBallsScreen.SetActive(true);
                        moreBallsScreen.GetComponent<CanvasGroup>().alpha = 0.0f;

                        LeanTween.value(0.0f, 1.0f, 0.2f).setDelay(0.3f).setOnUpdate((float value) => {
                            moreBallsScreen.GetComponent<CanvasGroup>().alpha = value;
                        }).setOnComplete(() => {
                            moreBallsTexts.SetActive(true);
                            moreBallsTexts.GetComponent<CanvasGroup>().alpha = 0.0f;
                            LeanTween.value(0.0f, 1.0f, 0.2f).setDelay(0.2f).setOnUpdate((float value) => {
                                moreBallsTexts.GetComponent<CanvasGroup>().alpha = value;
                            });
                            moreBallsCountdown.GetComponent<CanvasGroup>().alpha = 0.0f;
                            LeanTween.value(0.0f, 1.0f, 0.2f).setDelay(0.4f).setOnStart(() => {
                                moreBallsCountdown.SetActive(true);
                            }).setOnUpdate((float value) => {
                                moreBallsCountdown.GetComponent<CanvasGroup>().alpha = value;
                            });
                            moreBallsNoThanks.GetComponent<CanvasGroup>().alpha = 0.0f;
                            LeanTween.value(0.0f, 1.0f, 0.1f).setDelay(1.5f).setOnStart(() => {
                                moreBallsNoThanks.SetActive(true);
                            }).setOnUpdate((float value) => {
                                moreBallsNoThanks.GetComponent<CanvasGroup>().alpha = value;
                            });
                        });

                        // Countdown text pulses between 1 and 0.6 alpha for 10 loops while the
                        // offer is open.
                        moreBallsCountdownText.GetComponent<CanvasGroup>().alpha = 1.0f;
                        LeanTween.value(1.0f, 0.6f, 0.5f).setOnUpdate((float value) => {
                            moreBallsCountdownText.GetComponent<CanvasGroup>().alpha = value;
                        }).setLoopPingPong().setLoopCount(10).setEase(LeanTweenType.easeInOutSine);

                        // The progress bar fills linearly over 5 s after 0.2 s; on completion
                        // OnNoThanks closes the offer and ends the round.
                        continuePlayingId = LeanTween.value(0.0f, 1.0f, 5.0f).setDelay(0.2f).setEaseLinear().setOnUpdate(((float value) => {
                            moreBallProgressBar.fillAmount = value;
                        })).setOnComplete(()=>
                        {
                            OnNoThanks();
                        }).uniqueId;
                    }
                    else
                    {
                        ShowFinishBoard();
                    }
                });
            });
        }
    }

    /// <summary>
    /// Shows an interstitial, or the cross-promo when Settings reports none shown, then fades the
    /// finish screen in step by step: scores at once, buttons after 0.2 s, the video button after
    /// 0.4 s if one is available, and replay after 0.4 s, or 0.7 s when the video button appeared.
    /// </summary>
    void ShowFinishScreen()
    {
        UI.SetActive(false);
        if (!Settings.Instance.ShowInterstitial())
        {
            Settings.Instance.ShowCrossPromo();
        }
        finishScreen.SetActive(true);

        finishScreenScores.SetActive(false);
        finishScreenButtons.SetActive(false);
        finishScreenVideo.SetActive(false);
        finishScreenReplay.SetActive(false);

        finishScreen.GetComponent<CanvasGroup>().alpha = 0.0f;

        LeanTween.value(1.0f, 0.0f, 0.1f).setOnUpdate((float value) =>
        {
            ingameScreen.GetComponent<CanvasGroup>().alpha = value;
        });
        LeanTween.value(0.0f, 1.0f, 0.2f).setOnUpdate((float value) =>
        {
            finishScreen.GetComponent<CanvasGroup>().alpha = value;
        });

        finishScreenScores.SetActive(true);
        finishScreenScores.GetComponent<CanvasGroup>().alpha = 0.0f;
        LeanTween.value(0.0f, 1.0f, 0.2f).setOnUpdate((float value) => {
            finishScreenScores.GetComponent<CanvasGroup>().alpha = value;
        });

        LeanTween.value(0.0f, 1.0f, 0.2f).setDelay(0.2f).setOnStart(()=> {
            finishScreenButtons.SetActive(true);
            finishScreenButtons.GetComponent<CanvasGroup>().alpha = 0.0f;
        }).setOnUpdate((float value) => {
            finishScreenButtons.GetComponent<CanvasGroup>().alpha = value;
        });

        float delay = 0.4f;
        if (Settings.Instance.HasVideo())
        {
            LeanTween.value(0.0f, 1.0f, 0.2f).setDelay(delay).setOnStart(() => {
                finishScreenVideo.SetActive(true);
                finishScreenVideo.GetComponent<CanvasGroup>().alpha = 0.0f;
            }).setOnUpdate((float value) => {
                finishScreenVideo.GetComponent<CanvasGroup>().alpha = value;
            });
            delay += 0.3f;
        }

        LeanTween.value(0.0f, 1.0f, 0.2f).setDelay(delay).setOnStart(() => {
            finishScreenReplay.SetActive(true);
            finishScreenReplay.GetComponent<CanvasGroup>().alpha = 0.0f;
        }).setOnUpdate((float value) => {
            finishScreenReplay.GetComponent<CanvasGroup>().alpha = value;
        });

        back.gameObject.SetActive(true);
    }

    /// <summary>
    /// Replaces any previous line object with a new two-point line from start to end, 0.1 wide at
    /// the start tapering to 0.01.
    /// </summary>
    private void DrawLine(Vector3 start, Vector3 end, Color color)
    {
        if (line != null)
        {
            Destroy(line);
        }
        line = new GameObject();
        line.transform.position = start;
        line.AddComponent<LineRenderer>();
        LineRenderer lr = line.GetComponent<LineRenderer>();
        lr.material = lineMaterial;
        lr.SetColors(color, color);
        lr.SetWidth(0.1f, 0.01f);
        lr.SetPosition(0, start);
        lr.SetPosition(1, end);
    }

    /// <summary>
    /// After 0.5 s asks the ball to recompute its mass.
    /// </summary>
    private IEnumerator ReduceMass(GameObject obj)
    {
        yield return new WaitForSeconds(0.5f);
        obj.GetComponent<Ball>().UpdateMass();
    }

    /// <summary>
    /// Stores one gem, queues one extra ball with a +1 badge, shows particles and a floating gem,
    /// and restarts the gem countdown at 10 to 12 shots.
    /// </summary>
    public void OnGemCollected(Gem from)
    {
        BurstGemParticles(from.transform.position, 15, 1.5f);
        nextGem = Random.Range(10, 13);
        int gemsCount = PlayerPrefs.GetInt("gems");
        gemsCount++;
        PlayerPrefs.SetInt("gems", gemsCount);
        SpawnPool(1);
        ShowBallzBadge(1);
        ShowGemItem(from.transform.position, 1.5f);
        UpdateGemsCounter();
    }

    public void UpdateGemsCounter()
    {
        int gemsCount = PlayerPrefs.GetInt("gems");
        foreach (Text text in gemsCounter)
        {
            text.text = gemsCount.ToString();
        }
    }

    /// <summary>
    /// Called every frame from Update, even outside a round, so the shop markers follow
    /// Settings.CanBuySomething at all times.
    /// </summary>
    public void UpdateShopAttention()
    {
        bool show = Settings.Instance.CanBuySomething();
        foreach (GameObject go in shopAttention)
        {
            go.SetActive(show);
        }
    }

    /// <summary>
    /// 1.5 s after the triggering shot, places a gem at a random spot with x in -2.9..2.9 and z in
    /// -2.5..3.0 on the y = 0 plane and grows it over 0.2 s; the null check covers a gem destroyed
    /// before its growth ends.
    /// </summary>
    private IEnumerator SpawnGem()
    {
        yield return new WaitForSeconds(1.5f);
        Vector3 pos = new Vector3(Random.Range(-2.9f, 2.9f), 0, Random.Range(-2.5f, 3.0f));
        GameObject randomGem = Instantiate(gem, pos, Quaternion.identity) as GameObject;
        float scale = gem.transform.localScale.x;
        randomGem.transform.localScale = Vector3.zero;
        LeanTween.value(0.0f, 1.0f, 0.2f).setOnUpdate((float value) =>
        {
            if (randomGem != null)
            {
                randomGem.transform.localScale = Vector3.one * value * scale;
            }
        }); 
        BurstGemParticles(pos, 7, 0.7f);
    }

    /// <summary>
    /// Drives the round each frame: prunes destroyed balls, moves balls through the prepare and
    /// spawn slots, refreshes counters, and turns press, drag and release into aiming and firing.
    /// </summary>
    void Update()
    {
        UpdateShopAttention();

        // Nothing below runs before a round starts, after it ends or while paused.
        if (!started || pauseScreen.activeSelf)
        {
            return;
        }
        int i = 0;
        // Removes destroyed entries in place, advancing only when the entry is kept so no element
        // is skipped; Unity's == null is true for destroyed objects.
        while (i < balls.Count)
        {
            if (balls[i] == null)
            {
                balls.RemoveAt(i);
            }
            else
            {
                i++;
            }
        }

        // Spawn runs before PrepareNextBall in the same frame, so readyObj is freed first and the
        // next ball can set off at once.
        if (obj == null && readyObjReady)
        {
            Spawn();
        }

        if (!readyObjReady && readyObj == null)
        {
            PrepareNextBall();
        }

        // The T key shows the badge with a +5 gain and a 1.5 s hide timer, using the same
        // add-or-restart rule as ShowBallzBadge.
        if (Input.GetKeyDown(KeyCode.T))
        {
            if (ballzBadgeCoroutine != null)
            {
                StopCoroutine(ballzBadgeCoroutine);
                ballzBadgeCoroutine = null;
            }
            ballzBadgeCoroutine = StartCoroutine(HideBallzBadge(1.5f));

            LeanTween.cancel(ballzBadge);
            LeanTween.move(ballzBadge, ballzBadgeStartPoint.position, 0.2f).setEase(LeanTweenType.easeOutSine);

            if (Vector3.Distance(ballzBadge.transform.position, ballzBadgeStartPoint.position) < Vector3.Distance(ballzBadge.transform.position, ballzBadgeEndPoint.position))
            {
                ballzBadgeCounter += 5;
            }
            else
            {
                ballzBadgeCounter = 5;
            }
            ballzBadge.GetComponentInChildren<Text>().text = "balls +" + ballzBadgeCounter;
            
        }

        UpdateGemsCounter();
        UpdateBallsCount();

        // Presses are ignored while a UI object holds the EventSystem selection.
        if (EventSystem.current.currentSelectedGameObject == null)
        {
            if (Input.GetMouseButtonDown(0))
            {
                startPos = Input.mousePosition;
                // Aiming may start while the next ball is still on its way, so objReady or
                // readyObj is enough here; firing on release needs objReady.
                if (objReady || readyObj != null)
                {
                    StopTutorial();
                    arrow.SetActive(true);
                    bool failColor = false;
                    if (obj != null)
                    {
                        failColor = obj.GetComponent<Ball>().sharedMaterial == grayMaterial;
                    }
                    else if (readyObj != null)
                    {
                        failColor = readyObj.GetComponent<Ball>().sharedMaterial == grayMaterial;
                    }
                    // The arrow turns to the fail color for a gray ball, and a faint fail
                    // background fades in to 0.15 alpha.
                    Color arrowColor = failColor ? arrowFailColor : arrowInitialColor;
                    arrowColor.a = 0.0f;
                    arrow.GetComponent<Image>().color = arrowColor;
                    failBackground.SetActive(failColor);
                    Color failImageColor = failBackground.GetComponent<Image>().color;
                    failImageColor.a = 0.0f;

                    LeanTween.value(0.0f, arrowInitialColor.a, 0.1f).setOnUpdate((float value) =>
                    {
                        arrowColor.a = value;
                        arrow.GetComponent<Image>().color = arrowColor;
                    });

                    LeanTween.value(0.0f, 0.15f, 0.3f).setOnUpdate((float value) =>
                    {
                        failImageColor.a = value;
                        failBackground.GetComponent<Image>().color = failImageColor;
                    });
                }
            }
            if (Input.GetMouseButton(0))
            {
                if (objReady || readyObj != null)
                {
                    // Dragging left makes deltaX positive. A drag of a quarter of the screen width
                    // saturates: deltaX/0.25 is clamped to -1..1, mapped to 0..1, then to -85..85
                    // degrees. Dragging 12.5 percent left gives 0.5, then 0.75, then 42.5 degrees.
                    float deltaX = (startPos.x - Input.mousePosition.x) / Screen.width;
                    float deltaXClamp = Mathf.Clamp(deltaX / 0.25f, -1.0f, 1.0f) * 0.5f + 0.5f;
                    float rot = Mathf.Lerp(-85.0f, 85.0f, deltaXClamp);
                    spot.transform.rotation = Quaternion.AngleAxis(rot, Vector3.up) * spotInitialRotation;
                }
            }
            if (Input.GetMouseButtonUp(0))
            {
                arrow.SetActive(false);
                if (failBackground.activeSelf)
                {
                    Color failImageColor = failBackground.GetComponent<Image>().color;
                    LeanTween.value(failImageColor.a, 0.0f, 0.1f).setOnUpdate((float value) =>
                    {
                        failImageColor.a = value;
                        failBackground.GetComponent<Image>().color = failImageColor;
                    }).setOnComplete(()=>
                    {
                        failBackground.SetActive(false);
                    });
                }
                if (objReady)
                {
                    shotMade = true;
                    StopTutorial();

                    if (line != null)
                    {
                        Destroy(line);
                    }
                    // Cancels the elastic settle on obj so the tween no longer moves the ball once
                    // physics takes over.
                    LeanTween.cancel(obj);
                    float deltaX = (startPos.x - Input.mousePosition.x) / Screen.width;
                    float deltaXClamp = Mathf.Clamp(deltaX / 0.25f, -1.0f, 1.0f) * 0.5f + 0.5f;
                    float rot = Mathf.Lerp(-85.0f, 85.0f, deltaXClamp);
                    Vector3 dir = Quaternion.AngleAxis(rot, Vector3.up) * Vector3.forward;
                    obj.GetComponent<Rigidbody>().isKinematic = false;
                    obj.GetComponent<Rigidbody>().velocity = dir.normalized * strength;
                    // Gray balls fly 20 percent faster and are flagged to turn to stone; only
                    // colored balls may collect gems.
                    if (obj.GetComponent<Ball>().sharedMaterial == grayMaterial)
                    {
                        obj.GetComponent<Ball>().shouldStone = true;
                        obj.GetComponent<Rigidbody>().velocity = dir.normalized * strength * 1.2f;
                    }
                    else 
                    {
                        obj.GetComponent<Ball>().canCollectGem = true;
                    }

                    // Short trail, 70 percent of the ball's width at the head tapering to zero
                    // over 0.1 s.
                    TrailRenderer tr = obj.AddComponent<TrailRenderer>();
                    tr.material = trailMaterial;
                    tr.startWidth = obj.transform.localScale.x * 0.7f;
                    tr.endWidth = 0.0f;
                    tr.time = 0.1f;

                    BurstParticles(obj.GetComponent<Ball>(), 10);

                    // Fired balls are tracked so CheckFail waits for them and Fail explodes them.
                    balls.Add(obj);

                    StartCoroutine(SpawnNew(obj));
                    obj = null;
                    objReady = false;

                    // If the next ball has already finished its path, it moves into the launch
                    // slot at once.
                    if (obj == null && readyObjReady)
                    {
                        Spawn();
                    }
                
                    nextFailBall--;
                    if (nextFailBall < 0)
                    {
                        failedBall = true;
                        nextFailBall = Random.Range(6, 10);
                    }
                    // Equality check means only the shot that lands exactly on zero spawns a gem.
                    nextGem--;
                    if (nextGem == 0)
                    {
                        StartCoroutine(SpawnGem());
                    }
                    // Any earlier check is stopped, so only the latest shot's wait can end the
                    // round.
                    if (checkFailCoroutine != null)
                    {
                        StopCoroutine(checkFailCoroutine);
                    }
                    checkFailCoroutine = StartCoroutine(CheckFail());
                }
            }
        }
    }

    /// <summary>
    /// Running CheckFail coroutine, replaced on every shot.
    /// </summary>
    private Coroutine checkFailCoroutine;
}
