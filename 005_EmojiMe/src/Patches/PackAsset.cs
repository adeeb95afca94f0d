/*
 * Wraps raw bytes in the game's IAsset interface so patched lookups can return pack images. Name
 * is the location's path. Only text decoding works, as UTF-8; JSON and bitmap conversion throw
 * NotSupportedException.
 */
using System;
using System.Text;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace EmojiMe.Patches;

internal class PackAsset : IAsset {
	public string Name { get; }
	public AssetLocation Location { get; }
	public byte[] Data { get; set; }
	public bool IsPatched { get; set; }
	public IAssetOrigin Origin { get; set; } = null!;

	public PackAsset(AssetLocation location, byte[] data) {
		Location = location;
		Data = data;
		Name = location.Path;
	}

	public T ToObject<T>(JsonSerializerSettings? settings = null) => throw new NotSupportedException();
	public string ToText() => Encoding.UTF8.GetString(Data);
	public BitmapRef ToBitmap(ICoreClientAPI capi) => throw new NotSupportedException();
	public bool IsLoaded() => Data != null;
}
