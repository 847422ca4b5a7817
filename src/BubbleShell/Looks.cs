/*
 * Each LateUpdate call either drops every record when out of a world or runs the head pass and
 * then the body pass. Both passes store the localScale a transform had before it was first scaled,
 * and always multiply that stored value by the size. This keeps a size of 2 at exactly twice
 * normal instead of doubling again every frame. When a size is back at 1, the pass writes the
 * stored scales back once and empties its records.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BubbleShell
{
    /// <summary>
    /// Head and body size, driven from the console. Heads are scaled on every player found,
    /// the body only on your own character. Everything is put back the moment the setting is
    /// back at its normal size; leaving a world just forgets what was scaled.
    /// </summary>
    internal static class Looks
    {
        public static float HeadSize = 1f;
        public static float BodySize = 1f;

        /// <summary>
        /// Maps each head transform to its scale from before any scaling. Restoring at size 1 reads
        /// the scales from here.
        /// </summary>
        private static readonly Dictionary<Transform, Vector3> Heads = new Dictionary<Transform, Vector3>();
        /// <summary>
        /// The heads found by the most recent scan. These are the transforms scaled each frame
        /// between scans.
        /// </summary>
        private static readonly List<Transform> HeadBones = new List<Transform>();
        private static float _nextScan;
        private static Transform _body;
        private static Vector3 _bodyScale;

        public static void LateUpdate()
        {
            // Records are dropped without writing any scales back.
            if (!Game.InWorld)
            {
                Heads.Clear();
                HeadBones.Clear();
                _body = null;
                return;
            }
            UpdateHeads();
            UpdateBody();
        }

        private static void UpdateHeads()
        {
            if (Mathf.Approximately(HeadSize, 1f))
            {
                if (Heads.Count > 0)
                {
                    foreach (KeyValuePair<Transform, Vector3> pair in Heads)
                    {
                        // Transforms destroyed since they were stored compare equal to null in
                        // Unity and are skipped.
                        if (pair.Key != null)
                        {
                            pair.Key.localScale = pair.Value;
                        }
                    }
                    Heads.Clear();
                    HeadBones.Clear();
                }
                return;
            }

            // Scans at most once per second of unscaled time, so scanning continues while
            // Time.timeScale is zero. A player who appears between scans keeps a normal head until
            // the next scan.
            if (Time.unscaledTime >= _nextScan)
            {
                _nextScan = Time.unscaledTime + 1f;
                HeadBones.Clear();
                foreach (PlayerController player in Object.FindObjectsByType<PlayerController>(FindObjectsSortMode.None))
                {
                    Transform head = Game.Head(player);
                    if (head != null)
                    {
                        HeadBones.Add(head);
                    }
                }
            }

            foreach (Transform head in HeadBones)
            {
                if (head == null)
                {
                    continue;
                }
                Vector3 normal;
                // The scale is captured only on first sight. For example, a stored (1,1,1) with
                // HeadSize 1.5 gives (1.5,1.5,1.5) every frame.
                if (!Heads.TryGetValue(head, out normal))
                {
                    normal = head.localScale;
                    Heads[head] = normal;
                }
                head.localScale = normal * HeadSize;
            }
        }

        private static void UpdateBody()
        {
            if (Mathf.Approximately(BodySize, 1f))
            {
                if (_body != null)
                {
                    _body.localScale = _bodyScale;
                    _body = null;
                }
                return;
            }
            Transform body = Game.ArmatureParent(Game.MyPlayer);
            if (body == null)
            {
                return;
            }
            // A different transform, such as after the character is replaced, becomes the new
            // base. Its current scale is taken as normal.
            if (body != _body)
            {
                _body = body;
                _bodyScale = body.localScale;
            }
            body.localScale = _bodyScale * BodySize;
        }
    }
}
