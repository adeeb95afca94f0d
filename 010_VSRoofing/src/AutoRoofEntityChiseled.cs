/*
 * Lets a roof block hold chiseled voxel fill on top of its generated roof shape, and turns it back
 * into a plain roof entity once the voxels are gone. All roof-specific state sits in a shared
 * AutoRoofData object that can move between entities; only the entity named as its Owner disposes
 * the roof meshes. Interactions with fill blocks, daub, wattle and the wrench add or swap entries
 * in BlockIds, the materials the voxels use. Voxel edits from detailing mode run on the client,
 * are sent to the server as packet 1010, and are applied there through the same UpdateVoxel path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace VSRoofing
{
	public class AutoRoofEntityChiseled : BlockEntityChisel, IRotatable, IAutoRoofEntity
	{
		/// <summary>
		/// Replaced as a whole by AttachRoofData when roof data is handed over from another entity,
		/// so it should not be cached across a downgrade or upgrade.
		/// </summary>
		public AutoRoofData RoofData { get; private set; }

		/// <summary>
		/// Starts with fresh roof data owned by this entity, so Owner checks pass until the data is
		/// handed on.
		/// </summary>
		public AutoRoofEntityChiseled()
		{
			RoofData = new AutoRoofData { Owner = this };
		}

		/// <summary>
		/// Takes over roof data that another entity owned and claims ownership, so this entity now
		/// disposes its meshes.
		/// </summary>
		internal void AttachRoofData(AutoRoofData data)
		{
			RoofData = data;
			RoofData.Owner = this;
		}

		/// <summary>
		/// True only for a non-empty "cuboids" int array; a missing key, another attribute type or
		/// an empty array all yield false, because null &gt; 0 is false.
		/// </summary>
		public static bool HasChiselData(ITreeAttribute tree)
		{
			return (tree["cuboids"] as IntArrayAttribute)?.value?.Length > 0;
		}

		/// <summary>
		/// Swaps a chiseled entity for a basic one at the same position while keeping its roof
		/// data. If the entity there is not chiseled, it only places fallbackBlock when the
		/// position holds block id 0, then returns whatever AutoRoofEntity exists, which may be
		/// null.
		/// </summary>
		public static AutoRoofEntity DowngradeToBasic(IWorldAccessor world, BlockPos pos, Block fallbackBlock = null)
		{
			if (world.BlockAccessor.GetBlockEntity(pos) is not AutoRoofEntityChiseled chiseled)
			{
				if (fallbackBlock != null && world.BlockAccessor.GetBlock(pos).Id == 0)
				{
					world.BlockAccessor.SetBlock(fallbackBlock.BlockId, pos);
				}

				return world.BlockAccessor.GetBlockEntity(pos) as AutoRoofEntity;
			}

			var data = chiseled.RoofData;
			// Clearing Owner first makes the old entity's OnBlockRemoved and OnBlockUnloaded skip
			// disposing the roof meshes the new entity keeps using.
			data.Owner = null;

			world.BlockAccessor.SpawnBlockEntity("vsroofing.AutoRoofEntityBasic", pos);
			var basic = world.BlockAccessor.GetBlockEntity(pos) as AutoRoofEntity;
			basic?.AttachRoofData(data);

			// Runs after the data is attached, so the block variant matches the now unchiseled
			// state.
			data.SyncTypeVariant();
			return basic;
		}

		/// <summary>
		/// Pick-block data always carries the roof data; "Fill" is added only when voxels exist, so
		/// picking an unchiseled roof carries no fill materials.
		/// </summary>
		public void ToPickBlockAttributes(ITreeAttribute tree)
		{
			RoofData.ToPickBlockAttributes(tree);

			// Nur voxels, wenn wirklich gechiselt
			if (VoxelCuboids.Count > 0)
			{
				tree["Fill"] = new IntArrayAttribute(BlockIds);
			}
		}

		/// <summary>
		/// Wrench cycle order: ns goes to we, we to ud, and ud wraps back to ns.
		/// </summary>
		static string[] OrientationStates = new string[] { "ns", "we", "ud" }; // bei orientation geht lie nicht, wegen zuerst normalen rotation rotiert und dann ud nach unten, statt eben ud drehen

		// Override OnBlockPlaced to handle non-chisel cases

		public override void OnBlockPlaced(ItemStack byItemStack = null)
		{
			// Roof data sees the placing stack before the chisel base handles placement.
			RoofData.OnBlockPlaced(byItemStack);
			base.OnBlockPlaced(byItemStack);
		}

		public override void OnPlacementBySchematic(ICoreServerAPI api, IBlockAccessor blockAccessor,
			BlockPos pos, Dictionary<int, Dictionary<int, int>> replaceBlocks, int centerrockblockid,
			Block layerBlock, bool resolveImports)
		{
			base.OnPlacementBySchematic(api, blockAccessor, pos, replaceBlocks, centerrockblockid, layerBlock, resolveImports);
			RoofData.OnPlacementBySchematic();
		}

		public override void OnBlockRemoved()
		{
			base.OnBlockRemoved();
			// Skipped after a downgrade, when the roof meshes belong to the new basic entity.
			if (RoofData.Owner == this)
			{
				RoofData.RoofMesh?.Dispose();
				RoofData.FenceConnectMesh?.Dispose();
			}
			Mesh?.Dispose();
		}

		public override void HistoryStateRestore()
		{
			base.HistoryStateRestore();
		}

		public override void Initialize(ICoreAPI api)
		{
			base.Initialize(api);
			RoofData.Initialize();
		}

		public override void OnBlockUnloaded()
		{
			base.OnBlockUnloaded();
			if (RoofData.Owner == this)
			{
				RoofData.RoofMesh?.Dispose();
				RoofData.FenceConnectMesh?.Dispose();
				RoofData.PlantMesh?.Dispose();
			}
			Mesh?.Dispose();
		}

		/// <summary>
		/// The light absorption taken before the base load lets RoofData report a change caused by
		/// the loaded voxels or materials; roof data is read only after that.
		/// </summary>
		public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
		{
			var prevLA = RoofData.LightAbsorption;
			base.FromTreeAttributes(tree, worldAccessForResolve);
			RoofData.MarkLightAbsorptionChanged(prevLA);
			RoofData.FromTreeAttributes(tree, worldAccessForResolve);
		}

		public override void ToTreeAttributes(ITreeAttribute tree)
		{
			base.ToTreeAttributes(tree);
			RoofData.ToTreeAttributes(tree);
		}

		// Add roof mesh to tesselation (voxel mesh is tesselated by base.OnTesselation)
		public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator)
		{
			// No frame or a block that is not a RoofBlock yields no mesh at all; the method
			// returns true in every case.
			if (RoofData.Frame == null || Block is not RoofBlock) return true;

			// The voxel mesh is built only when fill materials exist; roof meshes are added either
			// way.
			if (BlockIds != null && BlockIds.Length > 0)
			{
				base.OnTesselation(mesher, tessThreadTesselator);
			}

			RoofData.AddRoofMeshes(mesher, tessThreadTesselator);

			return true;
		}

		/// <summary>
		/// Fills a roof with one block. With no voxels yet it enables chiselling using that block
		/// as the only material; otherwise it adds the block as another material and refuses once
		/// AddMaterial reports the list full. In survival one item leaves the active hotbar slot.
		/// Returns false for invalid material.
		/// </summary>
		public bool OnAddFillInteraction(IPlayer byPlayer, Block block)
		{
			if (VoxelCuboids.Count == 0)
			{
				if (RoofData.IsValidFillMaterial(block))
				{
					EnableChisel(block);
					if (byPlayer != null && byPlayer.WorldData.CurrentGameMode == EnumGameMode.Survival)
					{
						byPlayer.InventoryManager.ActiveHotbarSlot?.TakeOut(1);
						byPlayer.InventoryManager.ActiveHotbarSlot?.MarkDirty();
					}
					MarkDirty(true, byPlayer);
					return true;
				}
			}
			else if (RoofData.IsValidFillMaterial(block))
			{
				AddMaterial(block, out bool isFull, false);
				if (!isFull)
				{
					if (byPlayer != null && byPlayer.WorldData.CurrentGameMode == EnumGameMode.Survival)
					{
						byPlayer.InventoryManager.ActiveHotbarSlot?.TakeOut(1);
						byPlayer.InventoryManager.ActiveHotbarSlot?.MarkDirty();
					}
					MarkDirty(false);
					return true;
				}
			}
			return false;
		}

		public bool OnBlockWattleFenceInteraction(IWorldAccessor world, IPlayer byPlayer)
		{
			Block block = null;
			ItemSlot daubslot = null;

			// Returning false from the callback stops the walk, so the first daubraw stack with at
			// least 6 items sets both the target block and the slot to take daub from.
			byPlayer.Entity.WalkInventory(slot =>
			{
				if (slot.Empty) return true;
				// The daub colour picks the block, e.g. a "daubraw" item with color "red" gives
				// code "daub-red-wattle".
				if (slot.Itemstack?.Collectible?.Code?.Path.StartsWithFast("daubraw") == true && slot.Itemstack.StackSize >= 6)
				{
					var color = slot.Itemstack.Collectible.Variant["color"];
					block = world.GetBlock(new AssetLocation("daub-" + color + "-wattle"));
					daubslot = slot;
					return false;
				}
				return true;   // weiter suchen
			});

			// Both checks show an error only on the client; the server just returns false.
			if (block == null)
			{
				(Api as ICoreClientAPI)?.TriggerIngameError(this, "missing-daub", Lang.Get("vsroofing:missing-daub"));
				return false;
			}

			// A material already in BlockIds would be a duplicate entry, so the interaction is
			// refused.
			if (BlockIds != null && BlockIds.Contains(block.Id))
			{
				(Api as ICoreClientAPI)?.TriggerIngameError(this, "duplicate-daub", Lang.Get("vsroofing:duplicate-daub"));
				return false;
			}


			// Survival use takes one item from the active hotbar slot and six daub from the slot
			// found above, in both branches.
			if (VoxelCuboids.Count == 0)
			{
				EnableChisel(block);
				if (byPlayer != null && byPlayer.WorldData.CurrentGameMode == EnumGameMode.Survival)
				{
					byPlayer.InventoryManager.ActiveHotbarSlot?.TakeOut(1);
					byPlayer.InventoryManager.ActiveHotbarSlot?.MarkDirty();
					daubslot?.TakeOut(6);
					daubslot?.MarkDirty();
				}
				MarkDirty(true, byPlayer);
				return true;
			}
			else
			{
				AddMaterial(block, out bool isFull, false);
				if (!isFull)
				{
					if (byPlayer != null && byPlayer.WorldData.CurrentGameMode == EnumGameMode.Survival)
					{
						byPlayer.InventoryManager.ActiveHotbarSlot?.TakeOut(1);
						byPlayer.InventoryManager.ActiveHotbarSlot?.MarkDirty();
						daubslot?.TakeOut(6);
						daubslot?.MarkDirty();
					}
					MarkDirty(false);
					return true;
				}
				return false;
			}
		}


		/// <summary>
		/// Turns the first daub material of the same colour as the held daubraw into the next
		/// stage: wattle becomes cracked, cracked becomes normal, and other types become wattle;
		/// normal daub and other colours are skipped. The material entry is replaced in place, so
		/// every voxel using it changes with it.
		/// </summary>
		public bool OnDaubInteraction(IWorldAccessor world, IPlayer byPlayer, Item daubraw)
		{
			// nur wenn der Block schon voxel hat, dann kann man umdaubn mit gleichem rohstoff, das ist nur so mini rechnung...
			// zu viel unnötiger Aufwand
			if (VoxelCuboids.Count == 0) return false;

			// Daub-Block zum verwendeten Rohstoff finden
			Block daubblock = null;
			int foundindex = 0;

			for (int i = 0; i < this.BlockIds.Length; i++)
			{
				var block = world.GetBlock(BlockIds[i]);

				if (block.Code.Path.StartsWith("daub"))
				{
					var type = block.Variant["type"];
					var color = block.Variant["color"];

					if (type == "normal" || color != daubraw.Variant["color"]) continue;

					var name = type switch
					{
						"wattle" => "-cracked",
						"cracked" => "-normal",
						_ => "-wattle"
					};
					daubblock = world.GetBlock(new AssetLocation("daub-" + color + name));
					foundindex = i;
					break;
				}
			}

			if (daubblock == null)
			{
				return false;
			}

			// Refused when the next stage is already a material, since replacing would leave two
			// equal entries.
			if (BlockIds.Contains(daubblock.Id)) return false;

			var prevLA = RoofData.LightAbsorption;
			// Light absorption is read before the swap so RoofData can report a change caused by
			// the new material.
			BlockIds[foundindex] = daubblock.Id;
			RoofData.MarkLightAbsorptionChanged(prevLA);

			if (byPlayer != null && byPlayer.WorldData.CurrentGameMode == EnumGameMode.Survival)
			{
				byPlayer.InventoryManager.ActiveHotbarSlot?.TakeOut(1);
				byPlayer.InventoryManager.ActiveHotbarSlot?.MarkDirty();
			}
			MarkDirty(true, byPlayer);
			return true;
		}

		/// <summary>
		/// Advances every material that has an "orientation" variant, or else a "rotation" variant,
		/// one step through OrientationStates. Materials whose state is not in the list, or whose
		/// new code resolves to no block, stay as they are; true only if at least one changed.
		/// </summary>
		public bool OnWrenchInteraction(IPlayer byPlayer)
		{
			if (VoxelCuboids.Count > 0)
			{
				bool changed = false;
				for (int i = 0; i < this.BlockIds.Length; i++)
				{
					bool usesRotationState = false;
					var block = Api.World.BlockAccessor.GetBlock(BlockIds[i]);
					var currentState = block.Variant["orientation"];
					if (currentState == null)
					{
						currentState = block.Variant["rotation"];
						usesRotationState = true;
					}

					if (currentState != null)
					{
						var stateIndex = Array.IndexOf(OrientationStates, currentState);
						if (stateIndex >= 0)
						{
							// Wraps at the end, e.g. "ud" at index 2 gives 3, which is the length,
							// so it resets to 0 and "ns".
							int nextState = stateIndex + 1;
							if (nextState >= OrientationStates.Length) nextState = 0;

							AssetLocation newCode = block.CodeWithVariant(usesRotationState ? "rotation" : "orientation", OrientationStates[nextState]);
							Block newBlock = Api.World.BlockAccessor.GetBlock(newCode);
							if (newBlock != null)
							{
								BlockIds[i] = newBlock.Id;
								changed = true;
							}
						}
					}
				}
				if (changed)
				{
					MarkDirty(true, byPlayer);
					return true;
				}
			}

			return false;
		}

		#region Chisel stuff

		// Erzeugt VoxelCuboids passend zu RoofData.GenerateChiselBoxes(...)
		private void RebuildVoxelCuboidsFromChiselBoxes()
		{
			// Appends to VoxelCuboids without clearing, so callers must clear first or start
			// empty. Each roof chisel box becomes one cuboid on the 16-step grid, e.g. X1 0.5
			// becomes 8, all with material index 0, the first entry of BlockIds.
			var boxes = RoofData.GenerateChiselBoxes();
			foreach (var box in boxes)
			{
				// Cuboidf sind im 0..1-Bereich → auf 16er-Raster runden
				// BlockEntityMicroBlock.ToUint nimmt die 6 Bounds als ints und packt sie in uint.
				uint vc = BlockEntityMicroBlock.ToUint(
					(int)MathF.Round(16f * box.X1),
					(int)MathF.Round(16f * box.Y1),
					(int)MathF.Round(16f * box.Z1),
					(int)MathF.Round(16f * box.X2),
					(int)MathF.Round(16f * box.Y2),
					(int)MathF.Round(16f * box.Z2),
					0
				);
				VoxelCuboids.Add(vc);
			}
		}

		/// <summary>
		/// Resets the material list to exactly fillBlocks, then builds voxels from the roof's
		/// chisel boxes. Callers here invoke it only when VoxelCuboids is empty, because the
		/// rebuild appends.
		/// </summary>
		public void EnableChisel(params Block[] fillBlocks)
		{
			var prevLA = RoofData.LightAbsorption;

			BlockIds = Array.Empty<int>();
			AvailMaterialQuantities = Array.Empty<ushort>();

			foreach (var block in fillBlocks)
			{
				AddMaterial(block, out _, false);
			}

			// Chiselstruktur direkt mit Chisel-kompatibler Logik aufbauen
			RebuildVoxelCuboidsFromChiselBoxes();

			// Blockname für Chiselzugriff
			BlockName = "Fill";

			RebuildCuboidList();
			selectionBoxesVoxels = null;         // wird regeneriert
			RoofData.SyncTypeVariant();
			RoofData.MarkLightAbsorptionChanged(prevLA);
		}
		/// <summary>
		/// Rebuilds the voxel shape from the current roof geometry while keeping the materials,
		/// discarding any hand-made voxel edits.
		/// </summary>
		public void ReconfigureChisel()
		{
			var prevLA = RoofData.LightAbsorption;
			VoxelCuboids.Clear();

			RebuildVoxelCuboidsFromChiselBoxes();

			RebuildCuboidList();
			RoofData.MarkLightAbsorptionChanged(prevLA);
			selectionBoxesVoxels = null;

			if (Api.Side == EnumAppSide.Client)
			{
				MarkMeshDirty();
			}

			MarkDirty(true);
		}
		/// <summary>
		/// Clears voxels and materials, then hands the roof data to a basic entity. Light
		/// absorption is reported afterwards on the same data object, which by then is owned by the
		/// new entity.
		/// </summary>
		public void RemoveChisel()
		{
			var prevLA = RoofData.LightAbsorption;
			VoxelCuboids.Clear();
			RebuildCuboidList();
			BlockIds = Array.Empty<int>();
			selectionBoxesVoxels = Array.Empty<Cuboidf>();
			AvailMaterialQuantities = Array.Empty<ushort>();

			if (Api.Side == EnumAppSide.Client)
			{
				MarkMeshDirty();
				BlockEntityMicroBlock.UpdateNeighbors(this);
			}

			MarkDirty(true);

			DowngradeToBasic(Api.World, Pos, Block);
			RoofData.MarkLightAbsorptionChanged(prevLA);
		}

		public override void OnReceivedClientPacket(IPlayer player, int packetid, byte[] data)
		{
			// Fields are read in this order: three ints for the voxel, a bool for break, an Int16
			// face index and a byte material index; the client must write them in the same order.
			if (packetid == 1010)
			{
				using MemoryStream ms = new(data);
				BinaryReader reader = new(ms);
				Vec3i voxelPos = new(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32());
				bool isBreak = reader.ReadBoolean();
				int faceIndex = reader.ReadInt16();
				if (faceIndex < 0 || faceIndex >= BlockFacing.ALLFACES.Length) return;
				BlockFacing facing = BlockFacing.ALLFACES[faceIndex];
				byte materialIndex = reader.ReadByte();
				if (BlockIds == null || BlockIds.Length == 0) return;
				// Out-of-range material indexes are pulled into range, e.g. 5 with three materials
				// becomes 2.
				nowmaterialIndex = (byte)Math.Clamp(materialIndex, 0, BlockIds.Length - 1);

				UpdateVoxel(player, player.InventoryManager.ActiveHotbarSlot, voxelPos, facing, isBreak);
			}
			else
			{
				base.OnReceivedClientPacket(player, packetid, data);
			}
		}

		/// <summary>
		/// Only acts on the client in detailing mode; the server receives the edit through packet
		/// 1010 instead.
		/// </summary>
		internal void OnBlockInteract(IPlayer byPlayer, BlockSelection blockSel, bool isBreak)
		{
			// Client-Seite: passenden Voxel berechnen
			if (Api.World.Side == EnumAppSide.Client && DetailingMode)
			{
				var sboxes = GetOrCreateVoxelSelectionBoxes(byPlayer);
				if (blockSel.SelectionBoxIndex >= sboxes.Length) return;

				var box = sboxes[blockSel.SelectionBoxIndex];
				// The voxel is the box's minimum corner on the 16-step grid, e.g. X1 0.25 gives
				// voxel X 4.
				var voxelPos = new Vec3i((int)(16 * box.X1), (int)(16 * box.Y1), (int)(16 * box.Z1));

				UpdateVoxel(byPlayer, byPlayer.InventoryManager.ActiveHotbarSlot, voxelPos, blockSel.Face, isBreak);
			}
		}

		/// <summary>
		/// Shared by client and server. A failed claim check only marks the block dirty so the
		/// player gets the unchanged state back; a chisel mode that applies nothing returns with no
		/// side effects.
		/// </summary>
		internal void UpdateVoxel(IPlayer byPlayer, ItemSlot itemslot, Vec3i voxelPos, BlockFacing facing, bool isBreak)
		{
			if (!Api.World.Claims.TryAccess(byPlayer, Pos, EnumBlockAccessFlags.Use))
			{
				MarkDirty(true, byPlayer);
				return;
			}

			var origBlock = Block;
			var prevLA = RoofData.LightAbsorption;
			if (!GetChiselModeData(byPlayer).Apply(this, byPlayer, voxelPos, facing, isBreak, nowmaterialIndex))
			{
				return;
			}
			RoofData.MarkLightAbsorptionChanged(prevLA);

			if (Api.Side == EnumAppSide.Client)
			{
				MarkMeshDirty();
				BlockEntityMicroBlock.UpdateNeighbors(this);
			}

			RegenSelectionBoxes(Api.World, byPlayer);
			MarkDirty(true, byPlayer);

			// Only the client sends the edit on, so the server applies it once and does not echo
			// it.
			if (Api.Side == EnumAppSide.Client)
			{
				SendUseOverPacket(voxelPos, facing, isBreak);
			}

			double x = Pos.X + (double)voxelPos.X / 16f;
			double y = Pos.InternalY + (double)voxelPos.Y / 16f;
			double z = Pos.Z + (double)voxelPos.Z / 16f;
			// Sound plays at the edited voxel; Rand.Next(2) is 0 or 1, so 1 picks knap1 and 0
			// picks knap2.
			Api.World.PlaySoundAt(new AssetLocation("game:sounds/player/knap" + ((Api.World.Rand.Next(2) > 0) ? 1 : 2)), x, y, z, byPlayer, randomizePitch: true, 12f);

			// Outside creative the tool takes one damage point on roughly one edit in three.
			if (byPlayer.WorldData.CurrentGameMode != EnumGameMode.Creative && Api.World.Rand.Next(3) == 0)
			{
				itemslot.Itemstack?.Collectible.DamageItem(Api.World, byPlayer.Entity, itemslot, 1, true);
			}


			// Removing the last voxel downgrades the entity, passing the block from before the
			// edit as the fallback.
			if (VoxelCuboids.Count == 0)
			{
				MarkDirty(true);
				DowngradeToBasic(Api.World, Pos, origBlock);
				return;
			}
		}

		// Override GetSelectionBoxes to return the appropriate selection boxes
		public override Cuboidf[] GetSelectionBoxes(IBlockAccessor world, BlockPos pos, IPlayer forPlayer = null)
		{
			// In detailing mode on the client each voxel is selectable; otherwise roof boxes plus
			// the base chisel boxes give a quicker coarse selection.
			if (VoxelCuboids.Count > 0)
			{
				// Chisel Mode active so return selection boxes for chisel
				if (Api?.Side == EnumAppSide.Client && DetailingMode)
				{
					if (forPlayer == null)
					{
						forPlayer = (Api.World as IClientWorldAccessor).Player;
					}

					int chisleSize = GetChiselSize(forPlayer);
					// A change in chisel size throws away the cached voxel boxes; prevSize 0 means
					// no size has been seen yet, so the first call keeps the cache.
					if (prevSize > 0 && prevSize != chisleSize)
					{
						selectionBoxesVoxels = null;
					}

					prevSize = chisleSize;

					return GetOrCreateVoxelSelectionBoxes(forPlayer);
				}
				// Detailing Mode inactive so show fast selection similar to microblocks
				return RoofData.SelectionBoxes.Append(base.GetSelectionBoxes(world, pos, forPlayer));
			}
			else if (VSRoofingModSystem.Config.SimpleSelectionBoxesWhileBuilding && RoofData.MaterialsReadOnly.Count == 0 && RoofData.BuildingMode)
			{
				// With the config option on, a roof still being built with no materials shows one
				// full-block box.
				return new Cuboidf[] { Cuboidf.Default() };
			}

			// Without voxels only the roof's own boxes are used.
			return RoofData.SelectionBoxes;
		}

		/// <summary>
		/// Builds the voxel boxes lazily; setting selectionBoxesVoxels to null anywhere forces a
		/// rebuild on the next call.
		/// </summary>
		private Cuboidf[] GetOrCreateVoxelSelectionBoxes(IPlayer byPlayer)
		{
			if (selectionBoxesVoxels == null)
			{
				GenerateSelectionVoxelBoxes(byPlayer);
			}
			return selectionBoxesVoxels!;
		}

		/// <summary>
		/// The base mappings are stored only when materials exist, while roof data mappings are
		/// always stored.
		/// </summary>
		public override void OnStoreCollectibleMappings(Dictionary<int, AssetLocation> blockIdMapping, Dictionary<int, AssetLocation> itemIdMapping)
		{
			if (BlockIds != null)
			{
				base.OnStoreCollectibleMappings(blockIdMapping, itemIdMapping);
			}
			RoofData.StoreCollectibleMappings(blockIdMapping, itemIdMapping);
		}
		/// <summary>
		/// Loading mirrors storing: chisel materials are remapped only when present, roof data
		/// always.
		/// </summary>
		public override void OnLoadCollectibleMappings(IWorldAccessor worldForNewMappings, Dictionary<int, AssetLocation> oldBlockIdMapping, Dictionary<int, AssetLocation> oldItemIdMapping, int schematicSeed, bool resolveImports)
		{
			// Current chisel data
			if (BlockIds != null)
			{
				base.OnLoadCollectibleMappings(worldForNewMappings, oldBlockIdMapping, oldItemIdMapping, schematicSeed, resolveImports);
			}
			// RoofData
			RoofData.LoadCollectibleMappings(worldForNewMappings, oldBlockIdMapping, oldItemIdMapping);
		}
		#endregion

		#region Alias
		/// <summary>
		/// Explicit interface member exposing the entity's Block through IAutoRoofEntity.
		/// </summary>
		Block IAutoRoofEntity.Block => Block;
		#endregion
	}
}
