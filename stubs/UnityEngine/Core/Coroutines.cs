// Stand-in for UnityEngine's coroutine and yield instruction types, written from the plug-in's calls.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A running coroutine; yielding it waits until it has finished.</summary>
    public sealed partial class Coroutine
    {
        internal MonoBehaviour m_owner;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal object m_wait;
        internal int m_waitFrame;
        internal double m_resumeAt;
        internal bool m_done;

        internal Coroutine()
        {
        }
    }

    /// <summary>Waits the given seconds of scaled game time.</summary>
    public sealed partial class WaitForSeconds
    {
        internal readonly float m_seconds;

        public WaitForSeconds(float seconds)
        {
            m_seconds = seconds;
        }
    }

    /// <summary>Waits the given seconds of unscaled time.</summary>
    public partial class WaitForSecondsRealtime
    {
        internal readonly float m_seconds;

        public WaitForSecondsRealtime(float time)
        {
            m_seconds = time;
        }
    }

    /// <summary>Waits until the predicate returns true; it is asked once a frame.</summary>
    public sealed partial class WaitUntil
    {
        internal readonly Func<bool> m_predicate;

        public WaitUntil(Func<bool> predicate)
        {
            m_predicate = predicate;
        }
    }
}
