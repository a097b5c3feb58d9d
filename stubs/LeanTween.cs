/*
 * Small working replacement for the LeanTween tweening library, written from the calls the game's
 * scripts make: value, scale and move tweens driven every frame by game time, with delays, eases,
 * ping-pong and counted loops, and cancelling by id, by object or all at once. A tween whose object
 * has been destroyed ends without its callbacks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public enum LeanTweenType { linear, easeInSine, easeOutSine, easeInOutSine, easeInElastic, easeOutElastic, punch }

public class LTDescr
{
    public int uniqueId;
    internal GameObject target;
    internal bool scale, local, started, cancelled;
    internal float from, to, time, delay, passed;
    internal Vector3 fromVector, toVector;
    // Passes left to run (-1: for ever); a ping-pong pass runs the other way from the one before.
    internal int passes = 1;
    internal bool pingPong, backwards;
    internal LeanTweenType ease = LeanTweenType.linear;
    internal Action<float> onUpdate;
    internal Action onComplete, onStart;

    public LTDescr setOnUpdate(Action<float> action) { onUpdate = action; return this; }
    public LTDescr setOnComplete(Action action) { onComplete = action; return this; }
    public LTDescr setOnStart(Action action) { onStart = action; return this; }
    public LTDescr setDelay(float seconds) { delay = seconds; return this; }
    public LTDescr setEase(LeanTweenType type) { ease = type; return this; }
    public LTDescr setEaseLinear() { return setEase(LeanTweenType.linear); }
    public LTDescr setLoopPingPong() { pingPong = true; passes = -1; return this; }
    public LTDescr setLoopPingPong(int loops) { pingPong = true; passes = loops * 2; return this; }
    public LTDescr setLoopCount(int count) { passes = count; return this; }
    public LTDescr setMoveLocal() { local = true; return this; }
}

public static class LeanTween
{
    private static List<LTDescr> tweens = new List<LTDescr>();
    private static int nextId = 1;

    public static LTDescr value(float from, float to, float time)
    {
        LTDescr t = new LTDescr { from = from, to = to, time = time, uniqueId = nextId++ };
        tweens.Add(t);
        return t;
    }

    public static LTDescr scale(GameObject target, Vector3 to, float time) { return ObjectTween(target, to, time, true); }

    public static LTDescr move(GameObject target, Vector3 to, float time) { return ObjectTween(target, to, time, false); }

    private static LTDescr ObjectTween(GameObject target, Vector3 to, float time, bool scale)
    {
        LTDescr t = value(0, 1, time);
        t.target = target;
        t.scale = scale;
        t.toVector = to;
        return t;
    }

    public static void cancel(int id)
    {
        foreach (LTDescr t in tweens) t.cancelled |= t.uniqueId == id;
        tweens.RemoveAll(t => t.cancelled);
    }

    public static void cancel(GameObject target) { cancel(target, false); }

    public static void cancel(GameObject target, bool callOnComplete)
    {
        foreach (LTDescr t in tweens.ToArray())
        {
            if (t.target == null || (object)t.target != target) continue;
            t.cancelled = true;
            tweens.Remove(t);
            if (callOnComplete) Call(t.onComplete);
        }
    }

    public static void cancelAll()
    {
        foreach (LTDescr t in tweens) t.cancelled = true;
        tweens.Clear();
    }

    // Called by the engine stand-in once a frame, after the scripts' Update.
    internal static void update()
    {
        foreach (LTDescr t in tweens.ToArray())
        {
            if (t.cancelled) continue;
            if ((object)t.target != null && t.target == null)
            {
                tweens.Remove(t);
                continue;
            }
            if (t.delay > 0)
            {
                t.delay -= Time.deltaTime;
                continue;
            }
            if (!t.started)
            {
                t.started = true;
                if (t.target != null) t.fromVector = t.scale ? t.target.transform.localScale : t.local ? t.target.transform.localPosition : t.target.transform.position;
                Call(t.onStart);
            }
            t.passed += Time.deltaTime;
            float done = t.time <= 0 ? 1 : Mathf.Clamp01(t.passed / t.time);
            float e = Ease(t.ease, t.backwards ? 1 - done : done);
            if (t.target != null)
            {
                Vector3 v = t.fromVector + (t.toVector - t.fromVector) * e;
                if (t.scale) t.target.transform.localScale = v;
                else if (t.local) t.target.transform.localPosition = v;
                else t.target.transform.position = v;
            }
            if (t.onUpdate != null) Call(() => t.onUpdate(t.from + (t.to - t.from) * e));
            if (done < 1 || t.cancelled) continue;
            if (t.passes != 1)
            {
                if (t.passes > 0) t.passes--;
                t.passed = 0;
                t.backwards = t.pingPong && !t.backwards;
                continue;
            }
            tweens.Remove(t);
            Call(t.onComplete);
        }
    }

    private static void Call(Action action)
    {
        if (action == null) return;
        try { action(); }
        catch (Exception e) { Console.Error.WriteLine(e); }
    }

    private static float Ease(LeanTweenType type, float t)
    {
        double p = Math.PI;
        switch (type)
        {
            case LeanTweenType.easeInSine: return 1 - (float)Math.Cos(t * p / 2);
            case LeanTweenType.easeOutSine: return (float)Math.Sin(t * p / 2);
            case LeanTweenType.easeInOutSine: return (float)(1 - Math.Cos(t * p)) / 2;
            case LeanTweenType.easeOutElastic: return t <= 0 || t >= 1 ? t : (float)(Math.Pow(2, -10 * t) * Math.Sin((t * 10 - 0.75) * 2 * p / 3) + 1);
            case LeanTweenType.easeInElastic: return t <= 0 || t >= 1 ? t : (float)(-Math.Pow(2, 10 * t - 10) * Math.Sin((t * 10 - 10.75) * 2 * p / 3));
            // Out to the target and back to where it started.
            case LeanTweenType.punch: return (float)Math.Sin(t * p);
            default: return t;
        }
    }
}
