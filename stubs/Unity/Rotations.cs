// Stand-in for UnityEngine's Quaternion and Matrix4x4; the algebra hands on to System.Numerics.
using System;
using Num = System.Numerics;

namespace UnityEngine
{
    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        internal Quaternion(Num.Quaternion q) : this(q.X, q.Y, q.Z, q.W)
        {
        }

        internal Num.Quaternion N => w == 0f && x == 0f && y == 0f && z == 0f ? Num.Quaternion.Identity : new Num.Quaternion(x, y, z, w);

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            if (axis.sqrMagnitude < 1e-10f) return identity;
            return new Quaternion(Num.Quaternion.CreateFromAxisAngle(axis.normalized.N, angle * Mathf.Deg2Rad));
        }

        // z, then x, then y, as Unity applies them
        public static Quaternion Euler(float x, float y, float z) => AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

        public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);

        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            if (forward.sqrMagnitude < 1e-10f) return identity;
            Vector3 f = forward.normalized;
            Vector3 r = Vector3.Cross(upwards, f);
            if (r.sqrMagnitude < 1e-10f) r = Vector3.Cross(Mathf.Abs(f.y) < 0.9f ? Vector3.up : Vector3.forward, f);
            r = r.normalized;
            Vector3 u = Vector3.Cross(f, r);
            var m = new Num.Matrix4x4(r.x, r.y, r.z, 0f, u.x, u.y, u.z, 0f, f.x, f.y, f.z, 0f, 0f, 0f, 0f, 1f);
            return new Quaternion(Num.Quaternion.Normalize(Num.Quaternion.CreateFromRotationMatrix(m)));
        }

        public static Quaternion Inverse(Quaternion q) => new Quaternion(Num.Quaternion.Inverse(q.N));

        public static float Dot(Quaternion a, Quaternion b) => Num.Quaternion.Dot(a.N, b.N);

        public static float Angle(Quaternion a, Quaternion b)
        {
            float dot = Math.Min(Math.Abs(Dot(a, b)), 1f);
            return dot > 0.999999f ? 0f : (float)Math.Acos(dot) * 2f * Mathf.Rad2Deg;
        }

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => new Quaternion(Num.Quaternion.Slerp(a.N, b.N, Mathf.Clamp01(t)));

        public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegreesDelta)
        {
            float angle = Angle(from, to);
            // A negative maxDegreesDelta gives from unchanged here, because Slerp clamps t to
            // 0..1. Unity's RotateTowards instead turns away from to until it reaches the opposite
            // rotation.
            return angle == 0f ? to : Slerp(from, to, Math.Min(1f, maxDegreesDelta / angle));
        }

        // y, x and z in degrees, the inverse of Euler
        public Vector3 eulerAngles
        {
            get
            {
                Vector3 right = this * Vector3.right;
                Vector3 up = this * Vector3.up;
                Vector3 forward = this * Vector3.forward;
                float pitch = (float)Math.Asin(Mathf.Clamp(-forward.y, -1f, 1f));
                float yaw = (float)Math.Atan2(forward.x, forward.z);
                float roll = (float)Math.Atan2(right.y, up.y);
                return new Vector3(Mathf.Repeat(pitch * Mathf.Rad2Deg, 360f), Mathf.Repeat(yaw * Mathf.Rad2Deg, 360f), Mathf.Repeat(roll * Mathf.Rad2Deg, 360f));
            }
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(Num.Quaternion.Concatenate(b.N, a.N));
        public static Vector3 operator *(Quaternion q, Vector3 v) => new Vector3(Num.Vector3.Transform(v.N, q.N));
        public override string ToString() => eulerAngles.ToString();
    }

    public struct Matrix4x4
    {
        // row-major: mRC is row R, column C; points are columns, as in Unity
        private Num.Matrix4x4 rows;

        public Matrix4x4(Vector4 column0, Vector4 column1, Vector4 column2, Vector4 column3)
        {
            rows = new Num.Matrix4x4(
                column0.x, column1.x, column2.x, column3.x,
                column0.y, column1.y, column2.y, column3.y,
                column0.z, column1.z, column2.z, column3.z,
                column0.w, column1.w, column2.w, column3.w);
        }

        private Matrix4x4(Num.Matrix4x4 rows)
        {
            this.rows = rows;
        }

        public float determinant => rows.GetDeterminant();

        public Matrix4x4 inverse => Num.Matrix4x4.Invert(rows, out Num.Matrix4x4 result) ? new Matrix4x4(result) : new Matrix4x4(new Num.Matrix4x4());

        public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(
            rows.M11 * p.x + rows.M12 * p.y + rows.M13 * p.z + rows.M14,
            rows.M21 * p.x + rows.M22 * p.y + rows.M23 * p.z + rows.M24,
            rows.M31 * p.x + rows.M32 * p.y + rows.M33 * p.z + rows.M34);
    }
}
