// Stand-in for the Everest mod loader: modules with their settings, session and save data types,
// logging, and building entities and backdrops from map data by their [CustomEntity] and
// [CustomBackdrop] ids (including "Name = StaticLoader" ids).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Celeste.Mod.Backdrops;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod {
    public abstract class EverestModule {
        public EverestModuleSettings _Settings;
        public EverestModuleSession _Session;
        public EverestModuleSaveData _SaveData;

        public virtual Type SettingsType => null;
        public virtual Type SessionType => null;
        public virtual Type SaveDataType => null;

        public abstract void Load();
        public abstract void Unload();
    }

    public abstract class EverestModuleSettings { }
    public abstract class EverestModuleSession { }
    public abstract class EverestModuleSaveData { }

    public enum LogLevel { Verbose, Debug, Info, Warn, Error }

    /// <summary>Writes a line for each message at or above its tag's level (Info unless set).</summary>
    public static class Logger {
        private static readonly Dictionary<string, LogLevel> levels = new();

        public static void SetLogLevel(string tag, LogLevel level) => levels[tag] = level;

        public static void Log(LogLevel level, string tag, string message) {
            // Messages go only to Engine.Record here, while Everest's Logger writes them to its
            // log file and console.
            if (level >= levels.GetValueOrDefault(tag, LogLevel.Info))
                Engine.Record($"log [{level}] {tag}: {message}");
        }
    }

    public static class Everest {
        private delegate Entity EntityLoader(Level level, LevelData levelData, Vector2 offset, EntityData data);

        public static readonly List<EverestModule> Modules = new();
        private static readonly Dictionary<string, EntityLoader> entityLoaders = new();
        private static readonly Dictionary<string, Type> backdropTypes = new();

        /// <summary>Creates the module, fills its settings, session and save data from their types, reads its
        /// assembly's entities and backdrops, and calls Load.</summary>
        public static T Register<T>() where T : EverestModule, new() {
            T module = new();
            // Settings, session and save data start as fresh instances here and nothing is read
            // from disk, while Everest loads saved settings and save data from files for a
            // registered module.
            if (module.SettingsType != null) module._Settings = (EverestModuleSettings) Activator.CreateInstance(module.SettingsType);
            if (module.SessionType != null) module._Session = (EverestModuleSession) Activator.CreateInstance(module.SessionType);
            if (module.SaveDataType != null) module._SaveData = (EverestModuleSaveData) Activator.CreateInstance(module.SaveDataType);
            foreach (Type type in typeof(T).Assembly.GetTypes()) {
                foreach (CustomEntityAttribute attribute in type.GetCustomAttributes<CustomEntityAttribute>())
                    foreach (string id in attribute.IDs) AddEntityLoader(type, id);
                foreach (CustomBackdropAttribute attribute in type.GetCustomAttributes<CustomBackdropAttribute>())
                    foreach (string id in attribute.IDs) backdropTypes[id.Trim()] = type;
            }
            Modules.Add(module);
            module.Load();
            return module;
        }

        public static void Unregister(EverestModule module) {
            module.Unload();
            Modules.Remove(module);
        }

        private static void AddEntityLoader(Type type, string id) {
            string[] parts = id.Split('=', 2, StringSplitOptions.TrimEntries);
            if (parts.Length == 2) {
                MethodInfo method = type.GetMethod(parts[1], BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                entityLoaders[parts[0]] = (EntityLoader) Delegate.CreateDelegate(typeof(EntityLoader), method);
                return;
            }
            // Only these two constructor shapes are tried, while Everest also tries shorter ones,
            // down to a parameterless constructor.
            ConstructorInfo withId = type.GetConstructor(new[] { typeof(EntityData), typeof(Vector2), typeof(EntityID) });
            ConstructorInfo plain = type.GetConstructor(new[] { typeof(EntityData), typeof(Vector2) });
            entityLoaders[parts[0]] = (level, levelData, offset, data) => (Entity) (withId != null
                ? withId.Invoke(new object[] { data, offset, new EntityID(levelData.Name, data.ID) })
                : plain.Invoke(new object[] { data, offset }));
        }

        public static Entity LoadEntity(Level level, LevelData levelData, Vector2 offset, EntityData data) =>
            entityLoaders.TryGetValue(data.Name, out EntityLoader loader) ? loader(level, levelData, offset, data) : null;

        public static Backdrop LoadBackdrop(BinaryPacker.Element element) =>
            backdropTypes.TryGetValue(element.Name, out Type type) ? (Backdrop) Activator.CreateInstance(type, element) : null;
    }
}

namespace Celeste.Mod.Entities {
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class CustomEntityAttribute(params string[] ids) : Attribute {
        public string[] IDs = ids;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class RegisterStrawberryAttribute(bool tracked, bool blocksCollection) : Attribute;

    /// <summary>A talking character of a map: it has a talker, which does nothing unless replaced.</summary>
    public class CustomNPC : Entity {
        public TalkComponent Talker;
        protected EntityID id;

        public CustomNPC(EntityData data, Vector2 offset, EntityID id) : base(data.Position + offset) {
            this.id = id;
            Add(Talker = new TalkComponent(new Rectangle(-24, -8, 48, 8), new Vector2(0f, -24f), null));
        }

        public Level Level => SceneAs<Level>();
    }
}

namespace Celeste.Mod.Backdrops {
    [AttributeUsage(AttributeTargets.Class)]
    public class CustomBackdropAttribute(params string[] ids) : Attribute {
        public string[] IDs = ids;
    }
}
