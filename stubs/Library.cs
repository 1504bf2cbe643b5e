// Stand-in for the game's TaleWorlds.Library, TaleWorlds.Localization and TaleWorlds.Engine,
// which can't be had here: only what the module and its host side call.
using System.Collections.Generic;

namespace TaleWorlds.Library
{
    public static class BasePath
    {
        /// <summary>The game's root folder; the host sets it.</summary>
        public static string Name { get; set; }
    }

    public class MBReadOnlyList<T> : List<T>
    {
        public MBReadOnlyList(IEnumerable<T> items) : base(items) { }
    }

    public struct Vec3
    {
        public float x, y, z, w;

        public Vec3(float x, float y, float z, float w = -1f)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public override string ToString() => $"({x:0.0}, {y:0.0}, {z:0.0})";
    }

    public struct Mat3
    {
        public Vec3 s, f, u;

        public static Mat3 Identity => new Mat3 { s = new Vec3(1f, 0f, 0f), f = new Vec3(0f, 1f, 0f), u = new Vec3(0f, 0f, 1f) };
    }

    public struct MatrixFrame
    {
        public Mat3 rotation;
        public Vec3 origin;

        public MatrixFrame(Mat3 rotation, Vec3 origin)
        {
            this.rotation = rotation;
            this.origin = origin;
        }
    }
}

namespace TaleWorlds.Localization
{
    public class TextObject
    {
        private readonly string _value;

        public TextObject(string value) => _value = value;

        public bool Contains(string text) => _value.Contains(text);

        public override string ToString() => _value;
    }
}

namespace TaleWorlds.Engine
{
    using TaleWorlds.Library;

    /// <summary>An object placed in the scene; the host reads back where it stands and whether it is gone.</summary>
    public class GameEntity
    {
        public GameEntity(Vec3 position) => Position = position;

        public Vec3 Position { get; private set; }

        public bool IsRemoved { get; private set; }

        public void SetLocalPosition(Vec3 position) => Position = position;

        public void Remove(int removeReason) => IsRemoved = true;
    }
}
