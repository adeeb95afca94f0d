// Namespaces of this mod that its files name in a using and whose types are not in this repository:
// each is declared here, so those using lines stand.
namespace zenvonix.Modules.PlayerListTab.Nametag { }
namespace zenvonix.Modules.StartContent { }
namespace zenvonix.Modules.WorldBorder { }
