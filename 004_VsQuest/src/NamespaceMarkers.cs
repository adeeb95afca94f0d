// Namespaces of this mod that its files name in a using and whose types are not in this repository:
// each is declared here, so those using lines stand.
namespace VSQuest { }
namespace VSQuest.Gui.FactionReputation { }
namespace VsQuest.AI.Companion { }
namespace VsQuest.Alchemy { }
namespace VsQuest.Client.Gui { }
namespace VsQuest.Config { }
namespace VsQuest.Core { }
namespace VsQuest.Entities.Behavior { }
namespace VsQuest.Game { }
namespace VsQuest.Gui.Assets { }
namespace VsQuest.Gui.Components.Store { }
namespace VsQuest.Gui.Minimap { }
namespace VsQuest.Gui.PlayerProfile.Overview { }
namespace VsQuest.Gui.ProgressionParts { }
namespace VsQuest.Gui.Screen { }
namespace VsQuest.Gui.Shared { }
namespace VsQuest.Gui.Util { }
namespace VsQuest.Gui.Widgets { }
namespace VsQuest.Helpers { }
namespace VsQuest.Hud { }
namespace VsQuest.Items { }
namespace VsQuest.Network { }
namespace VsQuest.NetworkMessages { }
namespace VsQuest.Notes { }
namespace VsQuest.Properties { }
namespace VsQuest.Quests { }
namespace VsQuest.Quests.Defs { }
namespace VsQuest.Systems.Actions { }
namespace VsQuest.Systems.Bounty { }
namespace VsQuest.Systems.Client { }
namespace VsQuest.Systems.Core { }
namespace VsQuest.Systems.Currencies { }
namespace VsQuest.Systems.Immersion { }
namespace VsQuest.Systems.PlayerSettings { }
namespace VsQuest.Systems.Rewards { }
namespace VsQuest.Systems.Runes { }
namespace VsQuest.Unlock { }
namespace VsQuest.Unlock.Rewards { }
namespace VsQuest.Utils.Systems.Trace { }
// Named in 001's using lines too: a marker type carries each into the assembly, where another part sees it.
namespace VsQuest.Gui.Common { internal static class NamespaceMarker { } }
namespace VsQuest.Gui.Data { internal static class NamespaceMarker { } }
namespace VsQuest.Gui.State { internal static class NamespaceMarker { } }
