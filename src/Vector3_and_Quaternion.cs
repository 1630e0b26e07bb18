/*
 * Wraps Unity vectors and quaternions in float arrays for JSON serialization, with implicit
 * conversions both ways.
 */
using Newtonsoft.Json;
using UnityEngine;

[System.Serializable]
public class SerializableVector3
{
    /// <summary>
    /// Json.NET skips this property, so only the array is written; the getter builds a new Vector3
    /// on each read.
    /// </summary>
    [JsonIgnore]
    public Vector3 vector3
    {
        // Reads indices 0 to 2 directly, so the array needs at least three elements.
        get { return new Vector3(vec[0], vec[1], vec[2]); }
        set { vec = new float[] { value.x, value.y, value.z }; }
    }

    /// <summary>
    /// A new instance reads back as (1, 1, 1).
    /// </summary>
    public float[] vec = new float[] {1f, 1f, 1f};
    public static implicit operator Vector3(SerializableVector3 instance) { return instance.vector3; }
    public static implicit operator SerializableVector3(Vector3 _vector3) { return new SerializableVector3{vector3 = _vector3}; }
}

[System.Serializable]
public class SerializableQuaternion
{

    [JsonIgnore]
    public Quaternion quaternion
    {
        get { return new Quaternion(quat[0], quat[1], quat[2], quat[3]); }
        set { quat = new float[] { value.x, value.y, value.z, value.w }; }
    }

    /// <summary>
    /// Stored in x, y, z, w order; the default is the identity rotation.
    /// </summary>
    public float[] quat = new float[] {0f, 0f, 0f, 1f};
    public static implicit operator Quaternion(SerializableQuaternion instance) { return instance.quaternion; }
    public static implicit operator SerializableQuaternion(Quaternion _quaternion) { return new SerializableQuaternion{quaternion = _quaternion}; }

}
