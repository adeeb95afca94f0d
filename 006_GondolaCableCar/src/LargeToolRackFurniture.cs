/*
 * Keeps a three-slot tool rack module inside a TreeAttribute: a "largeRack" subtree with the rack
 * code, a JSON appearance string and a revision, and a "largeRackTools" subtree of stacks keyed by
 * slot number. SetTools writes the stacks and a JSON list of Visual records in one step.
 * TryVisuals parses that JSON back under strict size, shape and character limits, and DisplayTool
 * rebuilds a display stack from one Visual. The module subtree must exist, for example from
 * Descriptor, before SetTools runs. The last helpers give rack and tool boxes and map a wall cell
 * and slot to an interaction index.
 */
using System; using System.Collections.Generic; using System.IO; using System.Collections.Immutable; using System.Linq; using System.Text.Json; using Vintagestory.API.Common; using Vintagestory.API.Datastructures; using Vintagestory.API.MathTools; using Vintagestory.API.Server; using Vintagestory.GameContent;
namespace GondolaCableCar;
internal static class LargeToolRackFurniture
{
    internal const string StateKey="largeRack";
    internal const string ToolsKey="largeRackTools";
    internal const int Slots=3;
    internal sealed record Visual(int Slot,int Kind,string Code,SortedDictionary<string,string> Appearance);
    /// <summary>
    /// Only a game-domain block whose runtime type is exactly BlockToolRack counts, so subclasses
    /// fail, as does the gold rack item.
    /// </summary>
    internal static bool IsRack(ItemStack? stack)=>stack is not null && stack.StackSize>0 && (stack.Block?.GetType()==typeof(BlockToolRack) && stack.Block.Code?.Domain=="game" || stack.Item?.Code?.ToString()=="gondolacablecar:toolrack-gold");
    internal static bool ValidCode(string? code)=>code is "game:toolrack-north" or "gondolacablecar:toolrack-gold";
    /// <summary>
    /// Any stack without a block, including any item, maps to the gold rack code.
    /// </summary>
    internal static string Code(ItemStack stack)=>stack.Block==null?"gondolacablecar:toolrack-gold":"game:toolrack-north";
    internal static TreeAttribute Descriptor(string code,string tools="[]",long revision=0)
    {var attr=new TreeAttribute();attr.SetString("code",code);attr.SetString("appearance",tools);attr.SetLong("revision",revision);return attr;}
    internal static ItemStack? DisplayRack(ICoreAPI api,string code)=>code=="game:toolrack-north"?api.World.GetBlock(new AssetLocation(code)) is BlockToolRack block?new ItemStack(block):null:code=="gondolacablecar:toolrack-gold" && api.World.GetItem(new AssetLocation(code))is Item item?new ItemStack(item):null;
    internal static bool Tool(ItemStack? stack)=>stack is not null && stack.StackSize>0 && stack.Collectible is not IHeldBag && stack.Collectible.GetCollectibleInterface<IHeldBag>()==null && GondolaCabinModules.IsAttachableCategory(stack,"toolholding");
    /// <summary>
    /// A clone is returned, so callers cannot change the stored stack. A stored stack that will not
    /// resolve, has a size other than 1, or is not a tool throws rather than returning null.
    /// </summary>
    internal static ItemStack? GetTool(TreeAttribute state,int slot,IWorldAccessor world)
    {if(slot<0 || slot>=Slots)return null;var stack=state.GetTreeAttribute(ToolsKey)?.GetItemstack(slot.ToString())?.Clone();if(stack==null)return null;if(!stack.ResolveBlockOrItem(world)||stack.StackSize!=1 || !Tool(stack))throw new InvalidDataException("Large rack tool cannot be resolved safely.");return stack;}
    internal static bool Empty(TreeAttribute state)=>state.GetTreeAttribute(ToolsKey)is not {Count:>0};
    /// <summary>
    /// A missing revision reads as -1 and fails. Slot keys must be canonical: "01" parses to 1, but
    /// 1.ToString() is "1", so it is rejected. Without a tools subtree, any other attribute under
    /// ToolsKey also fails.
    /// </summary>
    internal static bool ValidPrivate(TreeAttribute state)
    {var module=state.GetTreeAttribute(StateKey);if(module==null || !ValidCode(module.GetString("code")) || module.GetLong("revision",-1)<0 || !TryVisuals(module.GetString("appearance"),out _))return false;var tools=state.GetTreeAttribute(ToolsKey);if(tools!=null)return tools.Count<=Slots && tools.All(p=>int.TryParse(p.Key,out var slot)&&slot>=0&&slot<Slots&&p.Key==slot.ToString()&&p.Value is ItemstackAttribute{value.StackSize:1});return !state.HasAttribute(ToolsKey);}
    /// <summary>
    /// Null slots are skipped, so only occupied slots get keys. Appearance keys are the fixed names
    /// plus the collectible's variant group names (tokens of up to 32 characters), sorted ordinally
    /// and capped at 16. Only string attribute values that pass Token are copied.
    /// </summary>
    internal static void SetTools(TreeAttribute state,ItemStack?[] slots,long revision)
    {var tools=new TreeAttribute();var visuals=new List<Visual>();for(int i=0;i<slots.Length;i++)if(slots[i] is {}stack){tools.SetItemstack(i.ToString(),stack.Clone());var appearance=new SortedDictionary<string,string>(StringComparer.Ordinal);var keys=new HashSet<string>{"wood","metal","color","pattern","decoration","material","type"};if(stack.Collectible.Attributes?["variantGroups"].AsObject<Dictionary<string,string[]>>()is {}groups)foreach(var key in groups.Keys)if(Token(key,32))keys.Add(key);foreach(var key in keys.Order(StringComparer.Ordinal).Take(16))if(stack.Attributes[key]is StringAttribute{value:{}value}attribute && Token(value))appearance[key]=value;visuals.Add(new(i,(int)stack.Class,stack.Collectible.Code.ToString()!,appearance));}
    // The old tools subtree is replaced wholesale, and the module subtree must already exist.
    state[ToolsKey]=tools;var module=state.GetTreeAttribute(StateKey)!;module.SetString("appearance",JsonSerializer.Serialize(visuals));module.SetLong("revision",revision);}
    /// <summary>
    /// Returns false for input over 8192 characters, nesting deeper than 4, or more entries than
    /// capacity. It also fails on any entry with other than exactly four properties, a repeated
    /// slot, a Kind not defined in EnumItemClass, a bad Code, over 16 appearance pairs or a
    /// non-token pair. Malformed JSON also fails. On failure the result stays empty.
    /// </summary>
    internal static bool TryVisuals(string? json,out IReadOnlyList<Visual> result,int capacity=Slots)
    {result=Array.Empty<Visual>();if(json==null || json.Length>8192)return false;try{using var document=JsonDocument.Parse(json,new JsonDocumentOptions{MaxDepth=4});if(document.RootElement.ValueKind!=JsonValueKind.Array || document.RootElement.GetArrayLength()>capacity)return false;var builder=new List<Visual>();var slots=new HashSet<int>();foreach(var visual in document.RootElement.EnumerateArray()){if(visual.ValueKind!=JsonValueKind.Object || visual.EnumerateObject().Count()!=4 || !visual.TryGetProperty("Slot",out var s) || s.ValueKind!=JsonValueKind.Number || !s.TryGetInt32(out var slot) || slot<0 || slot>=capacity || !slots.Add(slot) || !visual.TryGetProperty("Kind",out var k) || k.ValueKind!=JsonValueKind.Number || !k.TryGetInt32(out var kind) || !Enum.IsDefined(typeof(EnumItemClass),kind) || !visual.TryGetProperty("Code",out var c) || c.ValueKind!=JsonValueKind.String || !AssetCode(c.GetString()) || !visual.TryGetProperty("Appearance",out var appearance) || appearance.ValueKind!=JsonValueKind.Object || appearance.EnumerateObject().Count()>16)return false;var map=new SortedDictionary<string,string>(StringComparer.Ordinal);foreach(var values in appearance.EnumerateObject())if(Token(values.Name,32) && values.Value.ValueKind==JsonValueKind.String && Token(values.Value.GetString())&&map.TryAdd(values.Name,values.Value.GetString()!))continue;else return false;builder.Add(new(slot,kind,c.GetString()!,map));}result=builder;return true;}catch(JsonException){return false;}}
    /// <summary>
    /// Any Kind other than Item is looked up as a block and needs Id above 0. With table set,
    /// acceptance uses LargeTableFurniture.Placeable instead of Tool.
    /// </summary>
    internal static ItemStack? DisplayTool(ICoreAPI api,Visual visual,bool table=false){var code=new AssetLocation(visual.Code);ItemStack? stack=visual.Kind!=(int)EnumItemClass.Item?api.World.GetBlock(code) is {Id:>0} block?new ItemStack(block):null:api.World.GetItem(code) is {}item?new ItemStack(item):null;if(!(table?LargeTableFurniture.Placeable(stack):Tool(stack)))return null;foreach(var values in visual.Appearance)stack!.Attributes.SetString(values.Key,values.Value);return stack;}
    /// <summary>
    /// Accepts only lowercase ASCII letters, digits, underscore and hyphen, with max 64 by default.
    /// </summary>
    private static bool Token(string? value,int max=64)=>value is {Length:>0} && value.Length<=max && value.All(c=>c is >='a' and <='z' or >='0' and <='9' or '_' or '-');
    /// <summary>
    /// Needs exactly one colon, as in "domain:path", and may also contain slashes.
    /// </summary>
    private static bool AssetCode(string? value)=>value is {Length:>0} && value.Length<=128 && value.Count(c=>c==':')==1 && value.All(c=>c is >='a' and <='z' or >='0' and <='9' or ':' or '_' or '-' or '/');
    internal static Cuboidf BodyBox=>new(0,.54f,0,1,.8f,.15f);
    /// <summary>
    /// Each slot is 0.25 wide and steps 0.3 along x: slot 0 spans 0.05 to 0.3 and slot 2 spans 0.65
    /// to 0.9. The box reaches below the block to -0.65.
    /// </summary>
    internal static Cuboidf ToolBox(int slot)=>new(.05f+slot*.3f,-.65f,.075f,.3f+slot*.3f,.82f,.35f);
    /// <summary>
    /// A fixture index of 4100 with slot 2 gives 8192 + 4 * 3 + 2 = 8206.
    /// </summary>
    internal static int ToolIndex(LargeHouseCell cell,int slot)=>8192+(LargeHouseWallFixtures.Index(cell)-4096)*3+slot;
    /// <summary>
    /// Subtracts the slot-0 index, so 8206 gives slot 2. The out value is set even when the cell
    /// cannot mount or the result falls outside 0 to 2.
    /// </summary>
    internal static bool TrySlot(int index,LargeHouseCell cell,out int slot){slot=index-ToolIndex(cell,0);return LargeHouseWallFixtures.CanMount(cell)&&slot is >=0 and <Slots;}
}
