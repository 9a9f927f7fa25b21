/*
 * Empty save data type registered as the module's SaveDataType.
 */
using Celeste;
using Celeste.Mod.elrevik;
using Monocle;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Celeste.Mod.elrevik;

public class elrevikModuleSaveData : EverestModuleSaveData {
}
