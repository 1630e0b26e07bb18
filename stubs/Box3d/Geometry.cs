// Stand-in for Box3d: the geometry behind PhysicsWorld's queries, in a shape's own frame.
// Rays report where they enter a shape, with the outward normal; a ray that starts inside a shape does not report it.
// Written from the game's calls; not the library's code.
using System;
using Unity.Mathematics;

namespace Box3d
{
    internal static class Geometry
    {
        public static float3 Rotate(quaternion q, float3 v)
        {
            float3 u = new float3(q.value.x, q.value.y, q.value.z);
            float3 t = 2f * math.cross(u, v);
            return v + q.value.w * t + math.cross(u, t);
        }

        // Ray o + f * d, f in [0, 1], against the box |p| <= h (centered at the origin).
        public static bool RayBox(float3 o, float3 d, float3 h, out float fraction, out float3 normal)
        {
            fraction = 0f;
            normal = float3.zero;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int enterAxis = -1;
            float enterSign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f)
                {
                    if (Math.Abs(o[i]) > h[i])
                        return false;
                    continue;
                }
                float t1 = (-h[i] - o[i]) / d[i];
                float t2 = (h[i] - o[i]) / d[i];
                if (t1 > t2)
                    (t1, t2) = (t2, t1);
                if (t1 > enter)
                {
                    enter = t1;
                    enterAxis = i;
                    enterSign = d[i] > 0f ? -1f : 1f;
                }
                exit = Math.Min(exit, t2);
                if (enter > exit)
                    return false;
            }
            if (enterAxis < 0 || enter < 0f || enter > 1f)
                return false;
            fraction = enter;
            normal[enterAxis] = enterSign;
            return true;
        }

        // Ray o + f * d, f in [0, 1], against the capsule around segment a-b with radius r.
        public static bool RayCapsule(float3 o, float3 d, float3 a, float3 b, float r, out float fraction, out float3 normal)
        {
            fraction = 0f;
            normal = float3.zero;
            if (PointToSegmentDistance(o, a, b) < r)
                return false;

            // The first entry into a union of convex parts is the earliest entry into any of them.
            float best = float.PositiveInfinity;
            if (RaySphere(o, d, a, r, out float f) && f < best)
            {
                best = f;
                normal = (o + d * f - a) / r;
            }
            if (RaySphere(o, d, b, r, out f) && f < best)
            {
                best = f;
                normal = (o + d * f - b) / r;
            }
            float length = math.length(b - a);
            if (length > 1e-6f)
            {
                float3 u = (b - a) / length;
                float3 m = o - a;
                float3 mPerp = m - u * math.dot(m, u);
                float3 dPerp = d - u * math.dot(d, u);
                float qa = math.dot(dPerp, dPerp), qb = math.dot(mPerp, dPerp), qc = math.dot(mPerp, mPerp) - r * r;
                float disc = qb * qb - qa * qc;
                if (qa > 1e-12f && disc >= 0f)
                {
                    f = (-qb - math.sqrt(disc)) / qa;
                    float along = math.dot(m + d * f, u);
                    if (f >= 0f && f <= 1f && along >= 0f && along <= length && f < best)
                    {
                        best = f;
                        normal = math.normalizesafe(mPerp + dPerp * f);
                    }
                }
            }
            if (float.IsPositiveInfinity(best))
                return false;
            fraction = best;
            return true;
        }

        // Ray o + f * d, f in [0, 1], entering the sphere at c with radius r from outside.
        private static bool RaySphere(float3 o, float3 d, float3 c, float r, out float fraction)
        {
            fraction = 0f;
            float3 m = o - c;
            float qa = math.dot(d, d), qb = math.dot(m, d), qc = math.dot(m, m) - r * r;
            float disc = qb * qb - qa * qc;
            if (qa < 1e-12f || disc < 0f)
                return false;
            fraction = (-qb - math.sqrt(disc)) / qa;
            return fraction >= 0f && fraction <= 1f;
        }

        public static float PointToBoxDistance(float3 p, float3 h)
        {
            return math.length(math.max(new float3(Math.Abs(p.x), Math.Abs(p.y), Math.Abs(p.z)) - h, float3.zero));
        }

        public static float PointToSegmentDistance(float3 p, float3 a, float3 b)
        {
            float3 ab = b - a;
            float lengthSq = math.dot(ab, ab);
            float s = lengthSq > 1e-12f ? math.clamp(math.dot(p - a, ab) / lengthSq, 0f, 1f) : 0f;
            return math.length(p - (a + ab * s));
        }

        // Segment p-q to the box |x| <= h.
        public static float SegmentToBoxDistance(float3 p, float3 q, float3 h)
        {
            return MinAlongSegment(p, q, x => PointToBoxDistance(x, h));
        }

        public static float SegmentToSegmentDistance(float3 p, float3 q, float3 a, float3 b)
        {
            return MinAlongSegment(p, q, x => PointToSegmentDistance(x, a, b));
        }

        // The distance to a convex set is convex along a segment, so a ternary search finds its minimum.
        private static float MinAlongSegment(float3 p, float3 q, Func<float3, float> distance)
        {
            if (math.lengthsq(q - p) < 1e-12f)
                return distance(p);
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 60; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (distance(p + (q - p) * m1) <= distance(p + (q - p) * m2))
                    hi = m2;
                else
                    lo = m1;
            }
            return Math.Min(distance(p + (q - p) * lo), Math.Min(distance(p), distance(q)));
        }
    }
}
