/*
 * Reads and writes fields and calls methods by name on objects whose members are not public. Field
 * walks from the object's runtime type up through its base types and caches the result per type
 * and name, including a miss. Set, Get and Has build on Field, while Call searches the methods
 * afresh each time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace AGDKit
{
    /// <summary>
    /// Reflection helpers for non-public members, walking the type hierarchy.
    /// Field lookups are cached; Call looks the method up on every use.
    /// </summary>
    public static class Reflect
    {
        const BindingFlags F = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        static readonly Dictionary<KeyValuePair<Type, string>, FieldInfo> FieldCache =
            new Dictionary<KeyValuePair<Type, string>, FieldInfo>();

        static FieldInfo Field(Type type, string name)
        {
            var key = new KeyValuePair<Type, string>(type, name);
            if (FieldCache.TryGetValue(key, out var f)) return f;
            // Searching each level with DeclaredOnly finds private fields of base classes, which a
            // plain GetField on the derived type does not return.
            for (Type t = type; t != null && f == null; t = t.BaseType) f = t.GetField(name, F | BindingFlags.DeclaredOnly);
            // A null result is cached too, so a missing field is searched for only once per type.
            FieldCache[key] = f;
            return f;
        }

        public static bool Has(object o, string field) { return o != null && Field(o.GetType(), field) != null; }

        public static void Set(object o, string field, object value)
        {
            var f = Field(o.GetType(), field);
            if (f == null) { Kit.Warn("no field " + o.GetType().Name + "." + field); return; }
            // A value of another type is converted first, so an int 3 passed for a float field
            // becomes 3f. A conversion that fails throws.
            if (value != null && !f.FieldType.IsInstanceOfType(value)) value = Convert.ChangeType(value, f.FieldType);
            f.SetValue(o, value);
        }

        public static T Get<T>(object o, string field)
        {
            var f = o == null ? null : Field(o.GetType(), field);
            // A missing field or a null object gives default(T). A T that does not match the
            // field's value throws on the cast.
            return f == null ? default(T) : (T)f.GetValue(o);
        }

        public static object Call(object o, string method, params object[] args)
        {
            for (var t = o.GetType(); t != null; t = t.BaseType)
            {
                // Methods are matched by name and argument count only, so the first match on the
                // most derived type wins. A null o throws.
                var m = t.GetMethods(F | BindingFlags.DeclaredOnly).FirstOrDefault(x => x.Name == method && x.GetParameters().Length == args.Length);
                if (m != null) return m.Invoke(o, args);
            }
            throw new MissingMethodException(o.GetType().Name, method);
        }
    }
}
