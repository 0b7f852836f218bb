using System;
using System.Collections.Concurrent;
using System.Reflection;
using PummelPartyMcp.Core;

namespace PummelPartyMcp.Game
{
    /// All member lookups in one place, warn-once on miss, never throwing on a missing optional member.
    /// A game version changing names turns the affected read into a clean "unreadable" outcome plus one
    /// log line instead of a plugin that refuses to start.
    internal static class GameReflection
    {
        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private const BindingFlags AnyStatic = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        // Field lookups per (type, name), misses included.
        private static readonly ConcurrentDictionary<FieldKey, FieldInfo> s_fields =
            new ConcurrentDictionary<FieldKey, FieldInfo>();

        private static readonly ConcurrentDictionary<string, bool> s_warned = new ConcurrentDictionary<string, bool>();

        /// <summary>
        /// Until this is replaced, warnings go to NullPluginLog, yet WarnOnce still marks their
        /// keys, so an early miss is never logged later.
        /// </summary>
        public static IPluginLog Log = NullPluginLog.Instance;

        public static string MissingMessage(Type type, string member)
        {
            return "member " + (type == null ? "?" : type.Name) + "." + member + " not found — game version changed?";
        }

        /// Warn-once, cached FIELD lookup across the whole type chain.
        public static FieldInfo FindField(Type type, string name)
        {
            FieldKey key = new FieldKey(type, name);
            FieldInfo f;
            if (!s_fields.TryGetValue(key, out f))
            {
                f = LookupField(type, name);
                s_fields[key] = f;                          // record misses too — warn-once is a product requirement
            }
            // Every call on a missing member reaches WarnOnce, but only the first one logs.
            if (f == null) WarnOnce(type.FullName + "::" + name, MissingMessage(type, name));
            return f;
        }

        /// Walks the type chain level by level so inherited private fields are found.
        private static FieldInfo LookupField(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                // Lookup is DeclaredOnly at each level, because GetField on a derived type does
                // not return a base class's private fields, so each level is asked in turn.
                FieldInfo f = t.GetField(name, AnyInstance | AnyStatic | BindingFlags.DeclaredOnly);
                if (f != null) return f;
            }
            return null;
        }

        /// Instance property lookup across the type chain; a miss warns once and throws an internal error.
        public static PropertyInfo RequireProperty(Type type, string name)
        {
            // Same level-by-level walk as for fields; static properties are not matched.
            for (Type t = type; t != null; t = t.BaseType)
            {
                PropertyInfo p = t.GetProperty(name, AnyInstance | BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic);
                if (p != null) return p;
            }
            // A null type gives a key and message without a type name instead of throwing.
            WarnOnce((type == null ? null : type.FullName) + "::" + name, MissingMessage(type, name));
            throw RpcException.Internal(MissingMessage(type, name));
        }

        /// Reads a field of the instance's runtime type; a missing member is an internal error.
        public static object GetField(object instance, string name)
        {
            if (instance == null) throw new ArgumentNullException("instance");
            // Uses the runtime type, so fields declared on a derived type are found.
            FieldInfo f = RequireField(instance.GetType(), name);
            return f.GetValue(instance);
        }

        /// A missing member is an internal error naming the member.
        public static FieldInfo RequireField(Type type, string name)
        {
            FieldInfo f = FindField(type, name);
            if (f == null) throw RpcException.Internal(MissingMessage(type, name));
            return f;
        }

        public static object GetStaticField(Type type, string name)
        {
            return RequireField(type, name).GetValue(null);
        }

        /// Looks up a type in the game assembly; a miss warns once.
        public static Type FindGameType(string fullName)
        {
            // The game assembly is taken to be the one that defines EditorSystem.
            Type t = typeof(EditorSystem).Assembly.GetType(fullName, throwOnError: false);
            if (t == null) WarnOnce("type::" + fullName, "type " + fullName + " not found — game version changed?");
            return t;
        }

        /// Logs a warning once per key.
        public static void WarnOnce(string key, string message)
        {
            // TryAdd is atomic, so concurrent callers with the same key log only once.
            if (s_warned.TryAdd(key, true)) Log.Warning(message);
        }

        private struct FieldKey : IEquatable<FieldKey>
        {
            private readonly Type m_type; private readonly string m_name;
            public FieldKey(Type type, string name) { m_type = type; m_name = name; }
            /// <summary>
            /// Type instances are unique per loaded type, so reference equality is enough; names
            /// compare ordinally and case-sensitively.
            /// </summary>
            public bool Equals(FieldKey other) { return ReferenceEquals(m_type, other.m_type) && string.Equals(m_name, other.m_name, StringComparison.Ordinal); }
            public override bool Equals(object obj) { return obj is FieldKey && Equals((FieldKey)obj); }
            /// <summary>
            /// The multiplier 397 spreads the type hash before the name hash is mixed in.
            /// </summary>
            public override int GetHashCode() { return (m_type == null ? 0 : m_type.GetHashCode() * 397) ^ (m_name == null ? 0 : m_name.GetHashCode()); }
        }
    }
}
