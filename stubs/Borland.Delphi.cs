// Stand-in for the Delphi for .NET runtime (Borland.Delphi), which no package registry serves:
// only the members that src/csNetDownloadTrial.cs calls, each working by reflection over the classes it is handed.
using System;
using System.Reflection;

namespace Borland.Delphi
{
    public class TUnitName : Attribute
    {
        public readonly string UnitName;
        public TUnitName(string unitName) { UnitName = unitName; }
    }

    public class TMethod : Attribute
    {
        public readonly uint Kind;
        public TMethod(uint kind) { Kind = kind; }
    }

    public class TAliasType : Attribute
    {
        public readonly Type AliasType;
        public TAliasType(Type aliasType) { AliasType = aliasType; }
    }

    /// <summary>A class reference: the base of every nested Meta class, holding the handle of its type.</summary>
    public class TClass
    {
        protected internal RuntimeTypeHandle FInstanceTypeHandle;
    }

    public static class TObjectHelper
    {
        // The class reference of a type: its Meta.Instance where it has one, else a TClass for that type.
        private static TClass ClassOf(Type type)
        {
            if (type == null) return null;
            FieldInfo instance = type.GetNestedType("Meta")?.GetField("Instance");
            return instance?.GetValue(null) as TClass ?? new TClass { FInstanceTypeHandle = type.TypeHandle };
        }

        public static void Free(object obj) { (obj as IDisposable)?.Dispose(); }

        public static TClass ClassType(object obj) { return ClassOf(obj.GetType()); }

        public static Type ClassInfo(TClass cls) { return Type.GetTypeFromHandle(cls.FInstanceTypeHandle); }

        public static string ClassName(TClass cls) { return ClassInfo(cls).Name; }

        public static bool ClassNameIs(TClass cls, string name)
        {
            return string.Equals(ClassName(cls), name, StringComparison.OrdinalIgnoreCase);
        }

        public static TClass ClassParent(TClass cls) { return ClassOf(ClassInfo(cls).BaseType); }

        public static bool InheritsFrom(TClass cls, TClass other)
        {
            return other != null && ClassInfo(other).IsAssignableFrom(ClassInfo(cls));
        }

        public static MemberInfo MethodAddress(TClass cls, string name)
        {
            return Array.Find(ClassInfo(cls).GetMethods(), m => m.Name == name);
        }

        public static string MethodName(TClass cls, MemberInfo code) { return code == null ? "" : code.Name; }

        public static object FieldAddress(object obj, string name)
        {
            FieldInfo field = obj.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return field?.GetValue(obj);
        }

        // No class here declares a message handler, so every message goes to the default handler, which leaves it as it is.
        public static void Dispatch(object obj, ref object message) { }
    }
}

namespace Borland.Delphi.Units
{
    public class System
    {
        /// <summary>The exception that the running except block handles.</summary>
        public static object ExceptObject;

        /// <summary>Ordinal compare; a null string is Delphi's nil string, ''.</summary>
        public static int WStrCmp(string left, string right)
        {
            return string.CompareOrdinal(left ?? "", right ?? "");
        }
    }
}
