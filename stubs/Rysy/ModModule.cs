// Stand-in for the Rysy editor's ModModule base class and the bit of mod loading a host needs.
using System;
using System.Linq;
using System.Reflection;
using Rysy.Helpers;

namespace Rysy.Mods;

public abstract class ModModule {
	public virtual void Load() {
	}
}

public static class ModLoader {
	// Creates the assembly's ModModule subclass and calls its Load.
	public static ModModule LoadModule(Assembly assembly) {
		Type type = assembly.GetTypes().Single(t => t.IsSubclassOf(typeof(ModModule)) && !t.IsAbstract);
		var module = (ModModule)Activator.CreateInstance(type);
		module.Load();
		return module;
	}

	// Calls the static GetFields of the class whose [CustomEntity] holds the id; null if there is none.
	public static FieldList GetFields(Assembly assembly, string entityId) {
		Type type = assembly.GetTypes().FirstOrDefault(t =>
			t.GetCustomAttribute<CustomEntityAttribute>()?.Ids.Contains(entityId) == true);
		MethodInfo getFields = type?.GetMethod("GetFields", BindingFlags.Public | BindingFlags.Static, Type.EmptyTypes);
		return (FieldList)getFields?.Invoke(null, null);
	}
}
