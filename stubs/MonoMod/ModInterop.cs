// Stand-in for MonoMod's ModInterop: a type marked [ModExportName] offers its public static methods
// under that name; a type marked [ModImportName] has its static delegate fields filled from the
// export of that name, field by field, by method name. Missing exports leave the fields null.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace MonoMod.ModInterop;

[AttributeUsage(AttributeTargets.Class)]
public class ModExportNameAttribute(string name) : Attribute {
    public string Name { get; } = name;
}

[AttributeUsage(AttributeTargets.Class)]
public class ModImportNameAttribute(string name) : Attribute {
    public string Name { get; } = name;
}

public static class ModInteropManager {
    private static readonly Dictionary<string, Dictionary<string, MethodInfo>> exports = new();

    public static void ModInterop(this Type type) {
        if (type.GetCustomAttribute<ModExportNameAttribute>() is { } export) {
            Dictionary<string, MethodInfo> methods = exports[export.Name] = new();
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Static))
                methods[method.Name] = method;
        }
        if (type.GetCustomAttribute<ModImportNameAttribute>() is { } import
            && exports.TryGetValue(import.Name, out var offered)) {
            foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)) {
                if (typeof(Delegate).IsAssignableFrom(field.FieldType) && offered.TryGetValue(field.Name, out MethodInfo method))
                    field.SetValue(null, Delegate.CreateDelegate(field.FieldType, method));
            }
        }
    }
}
