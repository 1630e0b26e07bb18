/*
 * Holds per-vertex position, normal and tangent offsets as three parallel arrays.
 */
using UnityEngine;

public class ShapeKey
{
    public Vector3[] deltaVertices;
    public Vector3[] deltaNormals;
    public Vector3[] deltaTangents;

    public ShapeKey(int size)
    {
        // Each array gets size entries, all starting at zero.
        deltaVertices = new Vector3[size];
        deltaNormals = new Vector3[size];
        deltaTangents = new Vector3[size];
    }
}
