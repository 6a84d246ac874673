// Stand-in for Unity's UnityEngine.Matrix4x4: real 4x4 matrix math (column vectors, m[row, column]).
namespace UnityEngine
{
    public struct Matrix4x4
    {
        private float[] m;

        private float this[int row, int column] { get => m == null ? 0f : m[row * 4 + column]; set { m ??= Identity(); m[row * 4 + column] = value; } }

        private static float[] Identity() => new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            Matrix4x4 r = new Matrix4x4 { m = Identity() };
            Vector3[] axes = { q * new Vector3(s.x, 0f, 0f), q * new Vector3(0f, s.y, 0f), q * new Vector3(0f, 0f, s.z) };
            for (int c = 0; c < 3; c++) for (int row = 0; row < 3; row++) r[row, c] = axes[c][row];
            for (int row = 0; row < 3; row++) r[row, 3] = pos[row];
            return r;
        }

        public Vector3 lossyScale => new Vector3(Column(0).magnitude, Column(1).magnitude, Column(2).magnitude);
        private Vector3 Column(int c) => new Vector3(this[0, c], this[1, c], this[2, c]);

        public Vector3 MultiplyPoint3x4(Vector3 p)
        {
            Vector3 r = default;
            for (int row = 0; row < 3; row++) r[row] = this[row, 0] * p.x + this[row, 1] * p.y + this[row, 2] * p.z + this[row, 3];
            return r;
        }

        public Matrix4x4 inverse
        {
            get
            {
                float[] a = new float[16], b = Identity();
                for (int i = 0; i < 16; i++) a[i] = this[i / 4, i % 4];
                for (int c = 0; c < 4; c++)
                {
                    int p = c;
                    for (int row = c + 1; row < 4; row++) if (System.Math.Abs(a[row * 4 + c]) > System.Math.Abs(a[p * 4 + c])) p = row;
                    if (a[p * 4 + c] == 0f) return default;
                    for (int k = 0; k < 4; k++)
                    {
                        (a[c * 4 + k], a[p * 4 + k]) = (a[p * 4 + k], a[c * 4 + k]);
                        (b[c * 4 + k], b[p * 4 + k]) = (b[p * 4 + k], b[c * 4 + k]);
                    }
                    float d = a[c * 4 + c];
                    for (int k = 0; k < 4; k++) { a[c * 4 + k] /= d; b[c * 4 + k] /= d; }
                    for (int row = 0; row < 4; row++)
                    {
                        if (row == c) continue;
                        float f = a[row * 4 + c];
                        for (int k = 0; k < 4; k++) { a[row * 4 + k] -= f * a[c * 4 + k]; b[row * 4 + k] -= f * b[c * 4 + k]; }
                    }
                }
                return new Matrix4x4 { m = b };
            }
        }

        public static Matrix4x4 operator *(Matrix4x4 x, Matrix4x4 y)
        {
            Matrix4x4 r = new Matrix4x4 { m = new float[16] };
            for (int row = 0; row < 4; row++)
                for (int c = 0; c < 4; c++)
                    for (int k = 0; k < 4; k++) r.m[row * 4 + c] += x[row, k] * y[k, c];
            return r;
        }
    }
}
