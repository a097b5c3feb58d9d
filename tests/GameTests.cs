using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class GameTests
{
    private static BallController C { get { return BallController.Instance; } }

    private static void Do(params string[] lines) { foreach (string line in lines) Player.Do(line); }

    // Level 0 as the example builds it, then a game started with the play button.
    private static void Play(int startBalls = 8, int pool = 12, int seed = 1)
    {
        Player.Start(seed);
        C.startBallsCount = startBalls;
        C.maxBallsCnt = pool;
        Do("press OnPlay", "wait 2");
    }

    private static T Get<T>(object o, string field)
    {
        return (T)o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);
    }

    private static GameObject Waiting { get { return Get<GameObject>(C, "obj"); } }

    private static Material WaitingMaterial { get { return Waiting.GetComponent<Renderer>().sharedMaterial; } }

    // A ball placed on the table by hand, as the scene would hold it, moving along z.
    private static Ball Put(Material material, float x, float z, float speed = 0)
    {
        GameObject go = (GameObject)UnityEngine.Object.Instantiate(C.ball, new Vector3(x, 0.5f, z), Quaternion.identity);
        go.GetComponent<Renderer>().sharedMaterial = material;
        go.GetComponent<Rigidbody>().velocity = new Vector3(0, 0, speed);
        return go.GetComponent<Ball>();
    }

    private static float Speed(Component c) { return c.GetComponent<Rigidbody>().velocity.magnitude; }

    [Fact]
    public void MovingBallSlowsByFrictionAndRestsOnTheFloor()
    {
        Play(0);
        Ball fast = Put(C.materials[0], -2, 0, 10);
        Ball slow = Put(C.materials[1], 2, 0, 0.5f);
        fast.transform.position = new Vector3(-2, 3, 0);
        Host.Frame();
        Host.Frame();
        Assert.Equal(10 * 0.974f * 0.974f, Speed(fast), 3);
        Assert.Equal(0.5f * 0.994f * 0.994f, Speed(slow), 4);
        Assert.Equal(0.5f, fast.transform.position.y, 4);
    }
}
