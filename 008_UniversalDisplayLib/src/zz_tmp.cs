namespace Vintagestory.ServerMods { class ZzTmp {} }
namespace Vintagestory.ServerMods.NoObf { class ZzTmp {} }
namespace Vintagestory.API { class ZzTmp {} }
