// Stand-in for Unity's Coroutine, YieldInstruction and WaitForSeconds: coroutines stepped by StandInEngine.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

public class YieldInstruction
{
}

public sealed class WaitForSeconds : YieldInstruction
{
    internal readonly float m_Seconds;

    public WaitForSeconds(float seconds) { m_Seconds = seconds; }
}

/// <summary>
/// A running coroutine: a stack of enumerators (a yielded IEnumerator runs nested, to its end, before the
/// outer one goes on) and what it waits for.
/// </summary>
public sealed class Coroutine : YieldInstruction
{
    internal readonly MonoBehaviour m_Owner;
    private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
    private float resumeAt;            // Time.time at which a WaitForSeconds ends
    private int resumeFrame;           // frame from which a yield null resumes
    private Coroutine waitingFor;      // a yielded Coroutine
    internal bool m_Done;

    internal Coroutine(MonoBehaviour owner, IEnumerator routine)
    {
        m_Owner = owner;
        stack.Push(routine);
    }

    internal void Stop()
    {
        m_Done = true;
        stack.Clear();
    }

    /// <summary>True when the frame loop should resume this coroutine now.</summary>
    internal bool Ready =>
        !m_Done && Time.frameCount >= resumeFrame && Time.time >= resumeAt && (waitingFor == null || waitingFor.m_Done);

    /// <summary>Runs the coroutine until its next yield (or its end).</summary>
    internal void Advance()
    {
        waitingFor = null;
        while (!m_Done && stack.Count > 0)
        {
            IEnumerator top = stack.Peek();
            bool more;
            try
            {
                more = top.MoveNext();
            }
            catch (Exception e)
            {
                // As in Unity, an exception ends the coroutine and is reported; the game goes on.
                StandInEngine.Report(e, m_Owner, "coroutine");
                Stop();
                return;
            }
            if (!more)
            {
                stack.Pop();
                continue;
            }
            object current = top.Current;
            switch (current)
            {
                case null:
                    resumeFrame = Time.frameCount + 1;
                    return;
                case WaitForSeconds wait:
                    resumeAt = Time.time + wait.m_Seconds;
                    resumeFrame = Time.frameCount + 1;
                    return;
                case Coroutine other:
                    waitingFor = other;
                    resumeFrame = Time.frameCount + 1;
                    return;
                case IEnumerator nested:
                    // A yielded enumerator runs at once as a nested coroutine.
                    stack.Push(nested);
                    continue;
                default:
                    // Anything else (WaitForEndOfFrame, WaitForFixedUpdate, numbers) waits one frame.
                    resumeFrame = Time.frameCount + 1;
                    return;
            }
        }
        m_Done = true;
    }
}
