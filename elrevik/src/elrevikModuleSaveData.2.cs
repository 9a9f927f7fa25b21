/*
 * Declares the mod's save-data type, which holds no fields.
 */
namespace Celeste.Mod.elrevik;

public class elrevikModuleSaveData : EverestModuleSaveData
{
}
