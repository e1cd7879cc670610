// Stand-in for the game's Zorro library: optional values, singletons, binary serialisation and setting modes.
using System.IO;
using UnityEngine;

namespace Zorro.Core
{
    public readonly struct Optionable<T>
    {
        private readonly T _value;

        private Optionable(T value)
        {
            _value = value;
            IsSome = true;
        }

        public bool IsSome { get; }
        public bool IsNone => !IsSome;
        public T Value => _value;

        public static Optionable<T> None => default;
        public static Optionable<T> Some(T value) => new Optionable<T>(value);

        public override string ToString() => IsSome ? "Some(" + _value + ")" : "None";
    }

    // Instance is the object that woke last, or whichever object of the type is found.
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        private static T _instance;

        public static T Instance
        {
            get
            {
                if (_instance == null) _instance = FindAnyObjectByType<T>(FindObjectsInactive.Exclude);
                return _instance;
            }
            set => _instance = value;
        }

        protected virtual void Awake()
        {
            _instance = (T)this;
        }
    }
}

namespace Zorro.Core.Serizalization
{
    public interface IBinarySerializable
    {
        void Serialize(BinaryWriter writer) { }

        void Deserialize(BinaryReader reader) { }

        // The value's own serialisation when it has one, else its text.
        static byte[] ToManagedArray<T>(T value)
        {
            using var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream))
            {
                if (value is IBinarySerializable serializable) serializable.Serialize(writer);
                else writer.Write(value?.ToString() ?? "");
            }
            return stream.ToArray();
        }
    }
}

namespace Zorro.Settings
{
    public enum OffOnMode { OFF, ON }
}
