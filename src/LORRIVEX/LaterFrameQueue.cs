using System;
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// Stands in for a GPU readback: a callback queued on one frame runs at the first <see cref="RunDue"/> of a later frame.
    /// Those queued during this frame, or by the callbacks that run, wait.
    /// </summary>
    public class LaterFrameQueue
    {
        private readonly List<(int frame, Action callback)> _pending = new List<(int, Action)>();

        public void Add(Action callback)
        {
            _pending.Add((Time.frameCount, callback));
        }

        public void RunDue()
        {
            int ready = 0;
            while (ready < _pending.Count && _pending[ready].frame < Time.frameCount)
            {
                ready++;
            }

            var due = _pending.GetRange(0, ready);
            _pending.RemoveRange(0, ready);
            foreach (var pending in due)
            {
                pending.callback();
            }
        }
    }
}
