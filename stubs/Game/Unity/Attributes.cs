// Stand-in for the engine's serialization attributes: SerializeField marks a private field as saved and copied.
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }
}
