// Stand-in for UnityEngine's UnityEngine.Rect: a 2D rectangle from x, y, width and height.
using System;

namespace UnityEngine
{
    public struct Rect : IEquatable<Rect>
    {
        private float m_XMin;
        private float m_YMin;
        private float m_Width;
        private float m_Height;

        public Rect(float x, float y, float width, float height)
        {
            m_XMin = x;
            m_YMin = y;
            m_Width = width;
            m_Height = height;
        }

        public float x
        {
            get => m_XMin;
            set => m_XMin = value;
        }

        public float y
        {
            get => m_YMin;
            set => m_YMin = value;
        }

        public float width
        {
            get => m_Width;
            set => m_Width = value;
        }

        public float height
        {
            get => m_Height;
            set => m_Height = value;
        }

        public Vector2 size => new Vector2(m_Width, m_Height);

        public Vector2 center => new Vector2(m_XMin + m_Width / 2f, m_YMin + m_Height / 2f);

        /// <summary>
        /// In this stub xMin, yMin, xMax and yMax are read-only. In Unity, setting one of them
        /// moves that edge and leaves the opposite edge where it was.
        /// </summary>
        public float xMin => m_XMin;

        public float yMin => m_YMin;

        public float xMax => m_XMin + m_Width;

        public float yMax => m_YMin + m_Height;

        public bool Equals(Rect other) =>
            m_XMin.Equals(other.m_XMin) && m_YMin.Equals(other.m_YMin) && m_Width.Equals(other.m_Width) && m_Height.Equals(other.m_Height);

        public override bool Equals(object other) => other is Rect r && Equals(r);

        public override int GetHashCode() => HashCode.Combine(m_XMin, m_YMin, m_Width, m_Height);

        public override string ToString() => $"(x:{x:F2}, y:{y:F2}, width:{width:F2}, height:{height:F2})";
    }
}
