// Stand-in for ScriptHookVDotNet v3's GTA.Math.Vector3.
namespace GTA.Math
{
    /// <summary>
    /// Only Length and scaling, fewer than SHVDN's Vector3.
    /// </summary>
    public struct Vector3
    {
        public float X, Y, Z;

        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

        public float Length() => (float)System.Math.Sqrt(X * X + Y * Y + Z * Z);

        public static Vector3 operator *(Vector3 left, float scale) => new Vector3(left.X * scale, left.Y * scale, left.Z * scale);
    }
}
