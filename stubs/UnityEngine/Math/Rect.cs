// Stand-in for Unity's Rect: an axis-aligned 2D rectangle (position + size) with min/max edges.
using System;
using System.Globalization;

namespace UnityEngine
{
    [Serializable]
    public struct Rect : IEquatable<Rect>
    {
        private float m_XMin;
        private float m_YMin;
        private float m_Width;
        private float m_Height;

        public Rect(float x, float y, float width, float height) { m_XMin = x; m_YMin = y; m_Width = width; m_Height = height; }
        public Rect(Vector2 position, Vector2 size) { m_XMin = position.x; m_YMin = position.y; m_Width = size.x; m_Height = size.y; }

        public float x { get => m_XMin; set => m_XMin = value; }
        public float y { get => m_YMin; set => m_YMin = value; }
        public float width { get => m_Width; set => m_Width = value; }
        public float height { get => m_Height; set => m_Height = value; }

        public Vector2 position
        {
            get => new Vector2(m_XMin, m_YMin);
            set { m_XMin = value.x; m_YMin = value.y; }
        }

        public Vector2 size
        {
            get => new Vector2(m_Width, m_Height);
            set { m_Width = value.x; m_Height = value.y; }
        }

        public Vector2 center => new Vector2(m_XMin + m_Width * 0.5f, m_YMin + m_Height * 0.5f);

        /// <summary>
        /// Read-only here, whereas Unity's xMin, yMin, xMax and yMax also have setters.
        /// </summary>
        public float xMin => m_XMin;
        public float yMin => m_YMin;
        public float xMax => m_XMin + m_Width;
        public float yMax => m_YMin + m_Height;

        /// <summary>True when the point lies inside (min edges inclusive, max edges exclusive); negative sizes count too.</summary>
        public bool Contains(Vector2 point)
        {
            // Unity's Contains(point) compares against xMin and xMax as stored, so a negative
            // width or height makes it false there; this stub always orders the edges first.
            float x0 = Math.Min(m_XMin, m_XMin + m_Width), x1 = Math.Max(m_XMin, m_XMin + m_Width);
            float y0 = Math.Min(m_YMin, m_YMin + m_Height), y1 = Math.Max(m_YMin, m_YMin + m_Height);
            return point.x >= x0 && point.x < x1 && point.y >= y0 && point.y < y1;
        }

        public static bool operator ==(Rect a, Rect b) => a.Equals(b);
        public static bool operator !=(Rect a, Rect b) => !a.Equals(b);

        public bool Equals(Rect other) =>
            m_XMin.Equals(other.m_XMin) && m_YMin.Equals(other.m_YMin) && m_Width.Equals(other.m_Width) && m_Height.Equals(other.m_Height);
        public override bool Equals(object other) => other is Rect r && Equals(r);
        public override int GetHashCode() =>
            m_XMin.GetHashCode() ^ (m_Width.GetHashCode() << 2) ^ (m_YMin.GetHashCode() >> 2) ^ (m_Height.GetHashCode() >> 1);

        public override string ToString() =>
            "(x:" + m_XMin.ToString("F2", CultureInfo.InvariantCulture) + ", y:" + m_YMin.ToString("F2", CultureInfo.InvariantCulture) +
            ", width:" + m_Width.ToString("F2", CultureInfo.InvariantCulture) + ", height:" + m_Height.ToString("F2", CultureInfo.InvariantCulture) + ")";
    }
}
