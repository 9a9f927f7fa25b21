/*
 * Empty session type registered as the module's SessionType.
 */
namespace Celeste.Mod.elrevik;

public class elrevikModuleSession : EverestModuleSession {
}
