// Stand-in for the Rysy editor's LonnEntity base class; the plug-in only derives from it.
namespace Rysy.LuaSupport;

public abstract class LonnEntity {
}
