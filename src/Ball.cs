/*
 * Drives one ball in the sliding game. It applies custom friction, keeps the ball resting on the
 * floor plane, and decides on contact whether it should absorb a ball of the same material.
 * BallController is notified on merges, explosions, removals and hard hits. Each merge adds the
 * other ball's size, rescales this ball and glides the absorbed ball into it. A merge that reaches
 * size 5 flashes the ball white and hands it to RemoveBall. Special balls loop random colour
 * tweens until they are destroyed, and OnDestroy cancels those tweens and any pulse tween.
 */
using UnityEngine;


public class Ball : MonoBehaviour
{
    public float minVelocity = 2f;

    [HideInInspector]
    public float mergeAfter;

    public bool merged;
    public float baseMass = 1f;

    private Vector3 lastVelocity;
    /// <summary>
    /// Count of unit balls merged into this one; it starts at 1, and once it reaches 5 no further
    /// merges are attempted.
    /// </summary>
    private int size = 1;

    private Vector3 vel;

    private float initialScale;


    /// <summary>
    /// LeanTween ids; -1 means no tween is running.
    /// </summary>
    private int colorRotateTween = -1;
    private int pulseTweenId = -1;
    [HideInInspector]
    public Material sharedMaterial;



    private Color startColor;


    private bool wasStatic;
    [HideInInspector]
    public bool stoned;
    [HideInInspector]
    public bool shouldStone;

    [HideInInspector]
    public bool canCollectGem;

    private bool special;

    public Color color
    {
        get
        {
            return sharedMaterial.GetColor("_Color");
        }
    }

    void Start()
    {
        initialScale = transform.localScale.x;
        GetComponent<Rigidbody>().mass = baseMass * transform.localScale.x;
        // The shared material is read before the .material calls below create an instance, so this
        // keeps the original asset. Merges compare that reference, and color returns its
        // unanimated colour.
        sharedMaterial = GetComponentInChildren<Renderer>().sharedMaterial;

        startColor = GetComponentInChildren<Renderer>().material.GetColor("_OutlineColor");

        wasStatic = GetComponent<Rigidbody>().velocity.magnitude < 0.01f;

    }

    public void UpdateInitialScale()
    {
        initialScale = transform.localScale.x;
    }

    public void UpdateMass()
    {
        GetComponent<Rigidbody>().mass = baseMass * transform.localScale.x;
    }

    public void RandomizeViewRotation()
    {
        GetComponentInChildren<Renderer>().transform.rotation = Quaternion.Euler(Random.Range(0f, 360f), Random.Range(0f, 360f), Random.Range(0f, 360f));
    }

    void RotateColors(Material[] materialPool)
    {
        Color from = GetComponentInChildren<Renderer>().material.GetColor("_Color");
        // The fill and rim targets are picked independently, so they may come from different pool
        // materials.
        Color to = materialPool[Random.Range(0, materialPool.Length)].GetColor("_Color");

        Color rimFrom = GetComponentInChildren<Renderer>().material.GetColor("_RimColor");
        Color rimTo = materialPool[Random.Range(0, materialPool.Length)].GetColor("_RimColor");

        colorRotateTween = LeanTween.value(0, 1, 0.1f).setOnUpdate((float value) => {
            if (gameObject != null)
            {
                GetComponentInChildren<Renderer>().material.SetColor("_Color", Color.Lerp(from, to, value));
                GetComponentInChildren<Renderer>().material.SetColor("_RimColor", Color.Lerp(rimFrom, rimTo, value));

            }
        }).setOnComplete(()=> {
            if (gameObject != null)
            {
                RotateColors(materialPool);
            }
        }).uniqueId;
    }

    public void MakeItSpecial(Material[] materialPool)
    {
        special = true;
        RotateColors(materialPool);
    }
    void FixedUpdate()
    {
        var vel = GetComponent<Rigidbody>().velocity;
        // Damping per physics step is speed times deltaTime times friction. At speed 10 with a
        // 0.02 s step: 10 − 10·0.02·1.3 = 9.74. Below speed 1 the lower rate of 0.3 lets balls
        // coast before stopping.
        float friction = vel.magnitude >= 1.0f ? 1.3f : 0.3f;
        if (stoned || shouldStone)
        {
            friction *= 0.7f;
        }

        // Mathf.Max stops the speed from going negative, which would reverse the direction, when
        // deltaTime·friction exceeds 1.
        float scale = Mathf.Max(0, vel.magnitude - vel.magnitude * Time.deltaTime * friction);
        GetComponent<Rigidbody>().velocity = vel.normalized * scale;
        // The damped velocity is kept for RestoreVelocity and for picking the faster ball's
        // velocity when merging.
        lastVelocity = GetComponent<Rigidbody>().velocity;

        if (!GetComponent<Rigidbody>().isKinematic)
        {
            Vector3 pos = transform.position;
            // Keeps the centre at half the ball's height above y = 0, whatever the physics did
            // vertically.
            pos.y = transform.localScale.y * 0.5f;
            transform.position = pos;
        }
    }

    void Update()
    {

        if (shouldStone)
        {
            // A ball marked to stone is taken out through RemoveBall once it slows below 2.
            if (GetComponent<Rigidbody>().velocity.magnitude < 2f)
            {
                BallController.Instance.RemoveBall(this);
            }
        }

        // Under the same speed of 2, the ball loses its gem pickup and its trail.
        if (GetComponent<Rigidbody>().velocity.magnitude < 2f)
        {
            canCollectGem = false;
            Destroy(GetComponent<TrailRenderer>());
        }
    }

    void StartPulsing()
    {
        // Ping-pongs the rim every 0.1 s between its start colour and 40% toward black, warning
        // that the ball is one merge from exploding.
        pulseTweenId = LeanTween.value(0, 0.4f, 0.1f).setLoopPingPong().setOnUpdate((float value)=> {
            GetComponentInChildren<Renderer>().material.SetColor("_RimColor", Color.Lerp(startColor, Color.black, value));
        }).uniqueId;
    }

    public void CancelPulsing()
    {
        LeanTween.cancel(pulseTweenId);
        pulseTweenId = -1;
    }

    void OnDestroy()
    {
        CancelPulsing();
        LeanTween.cancel(colorRotateTween);
    }

    public void RestoreVelocity()
    {
        GetComponent<Rigidbody>().velocity = lastVelocity;
    }

    public bool IsMovingFast()
    {
        return GetComponent<Rigidbody>().velocity.magnitude > minVelocity;
    }

    void OnCollisionEnter(Collision collision)
    {
        // Any contact moves this ball onto the Ball layer.
        gameObject.layer = LayerMask.NameToLayer("Ball");
        if (collision.collider.GetComponent<Ball>() == null)
            return;
        if (size >= 5)
            return;

        if (!BallController.CanMerge)
        {
            return;
        }

        if (shouldStone && !collision.collider.GetComponent<Ball>().stoned)
        {
            BallController.Instance.FailedBall(collision.collider.GetComponent<Ball>());
            BallController.Instance.RemoveBall(this);
            shouldStone = false;
            return;
        }


        if (collision.relativeVelocity.magnitude > minVelocity)
        {
            // This ball absorbs the other only if the other is not larger by 0.05 or more. With
            // near-equal sizes both sides can pass this test, but the isKinematic check below
            // blocks the second merge, because the first one makes the absorbed ball kinematic.
            if (collision.collider.transform.localScale.x < transform.localScale.x + 0.05f)
            {
                // Besides identical materials, a normal ball may also absorb a special ball of any
                // colour.
                if (sharedMaterial == collision.collider.GetComponent<Ball>().sharedMaterial || (!special && collision.collider.GetComponent<Ball>().special))
                {
                    if (!collision.collider.GetComponent<Rigidbody>().isKinematic && Time.time > collision.collider.GetComponent<Ball>().mergeAfter && Time.time > mergeAfter)
                    {
                        UpdateMass();
                        collision.collider.GetComponent<Ball>().UpdateMass();
                        collision.collider.GetComponent<Rigidbody>().isKinematic = true;
                        collision.collider.enabled = false;
                        // The merged ball continues with the faster of the two stored velocities.
                        GetComponent<Rigidbody>().velocity = lastVelocity.magnitude <= collision.collider.GetComponent<Ball>().lastVelocity.magnitude ? collision.collider.GetComponent<Ball>().lastVelocity : lastVelocity;



                        size += collision.collider.GetComponent<Ball>().size;


                        // Growth is sublinear. With initialScale 1, size 2 gives 2^0.65·0.8 ≈ 1.25
                        // and size 4 gives ≈ 1.97.
                        float scale = initialScale * Mathf.Pow(size, 0.65f) * 0.8f;

                        // Stops any scale or other tween still running on this object before new
                        // ones start.
                        LeanTween.cancel(gameObject);

                        if (size >= 5)
                        {
                            LeanTween.cancel(gameObject);

                            BallController.Instance.OnPreExplode(this);
                            CancelPulsing();

                            Color from = GetComponentInChildren<Renderer>().material.GetColor("_Color");
                            Color fromRim = GetComponentInChildren<Renderer>().material.GetColor("_RimColor");
                            // Captures the absorbed ball's special flag for RemoveBall. It is not
                            // this ball's own field.
                            bool special = collision.collider.GetComponent<Ball>().special;
                            // value/0.5 reaches white halfway through, so the ball holds white for
                            // the last 0.15 s before removal.
                            LeanTween.value(0f, 1f, 0.3f).setOnUpdate((float value) =>
                            {
                                if (gameObject != null)
                                {
                                    GetComponentInChildren<Renderer>().material.SetColor("_Color", Color.Lerp(from, Color.white, Mathf.Clamp01(value / 0.5f)));
                                    GetComponentInChildren<Renderer>().material.SetColor("_RimColor", Color.Lerp(fromRim, Color.white, Mathf.Clamp01(value / 0.5f)));
                                }
                            }).setOnComplete(()=> {
                                BallController.Instance.RemoveBall(this, special);
                            });
                            Destroy(collision.collider.gameObject);
                        }
                        else
                        {
                            BallController.Instance.OnMerge(this);

                            // Overshoots to 110% of the new scale for 0.1 s, then settles. The
                            // mass is only updated once the overshoot ends.
                            LeanTween.scale(gameObject, new Vector3(scale, scale, scale) * 1.1f, 0.1f).setOnComplete(()=> {
                                GetComponent<Rigidbody>().mass = baseMass * scale;
                                LeanTween.scale(gameObject, new Vector3(scale, scale, scale), 0.1f);
                                if (size == 4)
                                {
                                    StartPulsing();
                                }

                            });

                            GameObject toDestroy = collision.collider.gameObject;
                            Vector3 from = collision.collider.transform.position;
                            // The absorbed ball glides into this ball's centre over 0.05 s before
                            // being destroyed. The null checks cover either object being destroyed
                            // first.
                            LeanTween.value(0f, 1f, 0.05f).setOnUpdate((float value) =>
                            {
                                if (this != null && toDestroy != null)
                                {
                                    toDestroy.transform.position = Vector3.Lerp(from, transform.position, value);
                                }
                            }).setOnComplete(()=> {
                                Destroy(toDestroy);
                            });
                        }

                        // A 0.01 s cooldown stops another merge from firing within the same burst
                        // of contacts.
                        mergeAfter = Time.time + 0.01f;

                        merged = true;

                        // A successful merge skips the hard-hit notification below.
                        return;
                    }
                }
            }
        }

        // Only contacts between different materials faster than 5 count as hard hits.
        if (sharedMaterial != collision.collider.GetComponent<Ball>().sharedMaterial)
        {
            if (collision.relativeVelocity.magnitude > 5f)
            {
                BallController.Instance.OnCollision();

            }
        }

    }
}
