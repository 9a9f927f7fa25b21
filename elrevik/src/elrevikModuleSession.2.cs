/*
 * Declares the mod's per-session data type, which holds no fields.
 */
namespace Celeste.Mod.elrevik;

public class elrevikModuleSession : EverestModuleSession
{
}
