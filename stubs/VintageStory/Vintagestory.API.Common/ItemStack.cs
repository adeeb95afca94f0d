// Stand-in of the game's type Vintagestory.API.Common.ItemStack: a stack of one block or item with its attributes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace Vintagestory.API.Common
{
    public class ItemStack : IItemStack
    {
        CollectibleObject IItemStack.Collectible => Collectible;
        int IItemStack.StackSize => StackSize;
        ITreeAttribute IItemStack.Attributes => Attributes;
        public JsonObject ItemAttributes => Collectible?.Attributes;
        public EnumItemClass Class;
        public int Id;
        public int StackSize = 1;
        // The game keeps the collectible in the private fields item and block (a patch may set them).
        private Item item;
        private Block block;
        public CollectibleObject Collectible
        {
            get => Class == EnumItemClass.Block ? block : item;
            set { item = value as Item; block = value as Block; if (value != null) Class = value.ItemClass; }
        }
        public ITreeAttribute Attributes = new TreeAttribute();
        public ITreeAttribute TempAttributes = new TreeAttribute();
        public Block Block => Collectible as Block;
        public Item Item => Collectible as Item;
        internal string CodeForResolve;
        public ItemStack() { }
        public ItemStack(CollectibleObject collectible, int stacksize = 1)
        {
            Collectible = collectible; Class = collectible.ItemClass; Id = collectible.Id; StackSize = stacksize;
        }
        public ItemStack(Block block, int stacksize = 1) : this((CollectibleObject)block, stacksize) { }
        public ItemStack(Item item, int stacksize = 1) : this((CollectibleObject)item, stacksize) { }
        public int ItemAttributesHash => Attributes.ToJsonToken().GetHashCode();
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public string GetName() => Collectible?.GetHeldItemName(this);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual bool ResolveBlockOrItem(IWorldAccessor resolver)
        {
            // A code read from bytes is resolved first, otherwise the id. The game's stack
            // resolves by class and id alone.
            CollectibleObject c = CodeForResolve != null
                ? (Class == EnumItemClass.Block ? resolver.GetBlock(new AssetLocation(CodeForResolve)) : resolver.GetItem(new AssetLocation(CodeForResolve)))
                : (Class == EnumItemClass.Block ? resolver.GetBlock(Id) : resolver.GetItem(Id));
            if (c == null) return false;
            // Resolved, the stack goes by its id from here on, as in the game (a patch may re-point it).
            Collectible = c; Id = c.Id; CodeForResolve = null;
            return true;
        }
        public ItemStack Clone()
        {
            var s = (ItemStack)MemberwiseClone();
            s.Attributes = Attributes.Clone(); s.TempAttributes = TempAttributes.Clone();
            return s;
        }
        public ItemStack GetEmptyClone() { var s = Clone(); s.StackSize = 0; return s; }
        public bool Equals(IWorldAccessor worldForResolve, ItemStack other, params string[] ignoreAttributeSubTrees)
        {
            if (other == null || other.Class != Class || other.Collectible?.Code != Collectible?.Code) return false;
            var a = (TreeAttribute)Attributes.Clone(); var b = (TreeAttribute)other.Attributes.Clone();
            foreach (var k in ignoreAttributeSubTrees ?? Array.Empty<string>()) { a.RemoveAttribute(k); b.RemoveAttribute(k); }
            return a.ToJsonToken() == b.ToJsonToken();
        }
        public bool Satisfies(ItemStack other) => other != null && other.Collectible?.Code == Collectible?.Code;
        public byte[] ToBytes()
        {
            using var ms = new MemoryStream(); using var w = new BinaryWriter(ms);
            ToBytes(w); return ms.ToArray();
        }
        public void ToBytes(BinaryWriter w)
        {
            // The collectible's code is also written between the stack size and the attributes, so
            // these bytes differ from the game's, which holds only class, id, size and attributes.
            w.Write((int)Class); w.Write(Id); w.Write(StackSize); w.Write(Collectible?.Code?.ToString() ?? CodeForResolve ?? "");
            ((TreeAttribute)Attributes).ToBytes(w);
        }
        public static ItemStack FromBytes(byte[] data)
        {
            using var r = new BinaryReader(new MemoryStream(data));
            var s = new ItemStack(); s.FromBytes(r); return s;
        }
        public void FromBytes(BinaryReader r)
        {
            Class = (EnumItemClass)r.ReadInt32(); Id = r.ReadInt32(); StackSize = r.ReadInt32();
            string code = r.ReadString(); CodeForResolve = code.Length > 0 ? code : null;
            var t = new TreeAttribute(); t.FromBytes(r); Attributes = t;
        }
        public ItemStack(byte[] data) { using var r = new BinaryReader(new MemoryStream(data)); FromBytes(r); }
        public ItemStack(BinaryReader reader) { FromBytes(reader); }
        public ItemStack(int id, EnumItemClass itemClass, int stacksize, TreeAttribute stackAttributes, IWorldAccessor resolver)
        {
            Id = id; Class = itemClass; StackSize = stacksize;
            if (stackAttributes != null) Attributes = stackAttributes;
            Collectible = itemClass == EnumItemClass.Block ? resolver.GetBlock(id) : resolver.GetItem(id);
        }
        /// <summary>Maps an id saved under old mappings to the id of the same code in this world; false when the code is unknown here.</summary>
        public bool FixMapping(Dictionary<int, AssetLocation> oldBlockMapping, Dictionary<int, AssetLocation> oldItemMapping, IWorldAccessor worldForNewMapping)
        {
            var map = Class == EnumItemClass.Block ? oldBlockMapping : oldItemMapping;
            if (map == null || !map.TryGetValue(Id, out var code)) return false;
            CollectibleObject c = Class == EnumItemClass.Block ? worldForNewMapping.GetBlock(code) : worldForNewMapping.GetItem(code);
            if (c == null) return false;
            Collectible = c; Id = c.Id;
            return true;
        }
        public override string ToString() => StackSize + "x " + (Collectible?.Code?.ToString() ?? CodeForResolve);
    }
}
