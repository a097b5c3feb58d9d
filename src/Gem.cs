/*
 * A gem on the table. A shot ball that can still collect gems picks it up on touch: BallController
 * is told and the gem goes.
 */
using UnityEngine;


public class Gem : MonoBehaviour
{
    void OnTriggerEnter(Collider other)
    {
        Ball ball = other.GetComponent<Ball>();
        if (ball != null && ball.canCollectGem)
        {
            BallController.Instance.OnGemCollected(this);
            Destroy(gameObject);
        }
    }
}
