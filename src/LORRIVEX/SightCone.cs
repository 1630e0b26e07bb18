/*
 * Holds a view cone's settings and a precomputed set of whole-unit ground offsets inside it, split
 * into near and far lists by distance from the origin. RebuildSamplePoints fills a disc of
 * sourceRadius, scatters random points over the cone's sector, rounds and dedupes them, sorts by
 * distance and splits by nearPercent. It refuses to run in play mode; DrawGizmos shows both lists
 * around a given center.
 */
using System;
using System.Linq;
using LORRIVEX;
using UnityEngine;

namespace LORRIVEX {
[CreateAssetMenu(fileName = "SightCone", menuName = "LORRIVEX/SightCone")]
public class SightCone : ScriptableObject {
    private const float POINT_DENSITY = 8f; // points per square unit

    [SerializeField, Range(0, 360f)] private float fov = 80f; // degrees
    [SerializeField, Range(0, 24)] private float radius = 10f;
    [SerializeField, Range(0, 24)] private float sourceRadius = 2f;
    [SerializeField, Range(0, 1)] private float nearPercent = 0.5f;

    [SerializeField] public Vector3[] nearSamplePoints = Array.Empty<Vector3>();
    [SerializeField] public Vector3[] farSamplePoints = Array.Empty<Vector3>();

    public float Radius => radius;
    public float SourceRadius => sourceRadius;
    /// <summary>
    /// For example fov 80 gives cos 40°, about 0.766.
    /// </summary>
    public float CosHalfFov => Mathf.Cos(Mathf.Deg2Rad * fov * 0.5f);

    public void RebuildSamplePoints() {
        if (Application.isPlaying) {
            Debug.LogError("RebuildSamplePoints should only be called in the editor, not at runtime.");
            return;
        }

        // Sector area; fov 80 and radius 10 give about 69.8, so about 559 random points before
        // rounding and deduplication.
        float area = fov / 360f * Mathf.PI * radius * radius;
        int numSamplePoints = Mathf.Max(1, Mathf.RoundToInt(POINT_DENSITY * area));
        var tempSamplePoints = new System.Collections.Generic.HashSet<Vector3>();

        // Add circular sourceRadius area points
        int sourceRadiusInt = Mathf.CeilToInt(sourceRadius);
        float sourceRadiusSq = sourceRadius * sourceRadius;
        for (int dx = -sourceRadiusInt; dx <= sourceRadiusInt; dx++) {
            for (int dz = -sourceRadiusInt; dz <= sourceRadiusInt; dz++) {
                if (dx * dx + dz * dz <= sourceRadiusSq) {
                    tempSamplePoints.Add(new Vector3(dx, 0, dz));
                }
            }
        }

        // Seeded from the clock, so each rebuild yields a different set.
        var rng = new System.Random(DateTime.Now.GetHashCode());

        for (int i = 0; i < numSamplePoints; i++) {
            float angle = (float)(rng.NextDouble() * fov - fov * 0.5f) * Mathf.Deg2Rad;
            // The square root spreads points evenly over the area instead of crowding the centre;
            // angle is measured from +z, with x taken from its sine.
            float dist = (float)Math.Sqrt(rng.NextDouble()) * radius;

            float x = Mathf.Sin(angle) * dist;
            float z = Mathf.Cos(angle) * dist;

            x = Mathf.Round(x);
            z = Mathf.Round(z);
            tempSamplePoints.Add(new Vector3(x, 0, z));
        }

        var pts = tempSamplePoints.ToArray();

        Array.Sort(pts, (a, b) => {
            float d1 = a.sqrMagnitude;
            float d2 = b.sqrMagnitude;
            return d1.CompareTo(d2);
        });

        // For example 300 points and nearPercent 0.5 give 150 near and 150 far.
        int nearCount = Mathf.RoundToInt(pts.Length * Mathf.Clamp01(nearPercent));

        nearSamplePoints = new Vector3[nearCount];
        farSamplePoints = new Vector3[pts.Length - nearCount];

        Array.Copy(pts, 0, nearSamplePoints, 0, nearSamplePoints.Length);
        Array.Copy(pts, nearSamplePoints.Length, farSamplePoints, 0, farSamplePoints.Length);
    }

    public void DrawGizmos(Vector3 center) {
        Gizmos.color = Color.cyan;
        DrawPointGizmos(center, nearSamplePoints);

        Gizmos.color = Color.yellow;
        DrawPointGizmos(center, farSamplePoints);
    }

    private static void DrawPointGizmos(Vector3 center, Vector3[] points) {
        if (points == null) {
            return;
        }

        foreach (var p in points) {
            Gizmos.DrawCube(center + p, Vector3.one * 0.25f);
        }
    }
}
}
