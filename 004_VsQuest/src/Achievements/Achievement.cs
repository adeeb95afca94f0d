/*
 * Declares achievement enums: the kinds of reward an achievement can grant, and a seven-step
 * rarity scale from Common (0) up to Archaic (6).
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using ArcanumLib.Gui;
using Vintagestory.API.Server;

namespace VsQuest.Achievements
{
    public enum EnumRewardType
    {
        Item,           
        Command,        
        Title,          
        Experience,     
        RuneCurrency    
    }

    public enum EnumRarity
    {
        Common,
        Uncommon,
        Rare,
        Epic,
        Legendary,
        Mythic,
        Archaic
    }
}
