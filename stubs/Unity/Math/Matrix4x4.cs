// Stand-in for the Unity engine: 4x4 transform matrices (real TRS; GUI.matrix holds one).
namespace UnityEngine;

public struct Matrix4x4
{
    // m<row><column>
    public float m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33;

    public static Matrix4x4 identity => new Matrix4x4 { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f };

    public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
    {
        var r = q * Vector3.right;
        var u = q * Vector3.up;
        var f = q * Vector3.forward;
        return new Matrix4x4
        {
            m00 = r.x * s.x, m01 = u.x * s.y, m02 = f.x * s.z, m03 = pos.x,
            m10 = r.y * s.x, m11 = u.y * s.y, m12 = f.y * s.z, m13 = pos.y,
            m20 = r.z * s.x, m21 = u.z * s.y, m22 = f.z * s.z, m23 = pos.z,
            m33 = 1f
        };
    }
}
