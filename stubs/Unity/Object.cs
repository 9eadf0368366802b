// Stand-in for Unity's UnityEngine.Object, the base of every engine object.
namespace UnityEngine
{
    public class Object
    {
        // Set by the frame loop when a Destroy takes effect; a destroyed object compares equal to null.
        internal bool destroyed;

        public string name { get; set; }

        public static void Destroy(Object obj)
        {
            UnityStandIn.Engine.QueueDestroy(obj);
        }

        // There are no scenes, so nothing is unloaded.
        public static void DontDestroyOnLoad(Object target)
        {
        }

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = IsNull(x), yNull = IsNull(y);
            if (xNull || yNull)
                return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => !IsNull(exists);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;

        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
    }
}
