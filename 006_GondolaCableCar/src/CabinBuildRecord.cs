/*
 * Packs a fully built cabin assembly site into a protobuf record that can be stored as bytes in an
 * item's attribute tree, and unpacks it back into a site. FromSite takes a snapshot of a finished
 * site. Valid checks every stage receipt against the profile for the record's model and plan
 * revision. MaterialSite rebuilds a site from those receipts. The codec validates on every read
 * and write, caps the payload at 128 KiB, and copies raw bytes between attribute trees only after
 * they decode to a valid record that matches the expected item code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace GondolaCableCar;

[ProtoContract]
internal sealed class CabinBuildRecord
{
    [ProtoMember(1)]internal int Schema{get;set;}=1;
    [ProtoMember(2)]internal string Model{get;set;}=string.Empty;
    [ProtoMember(3)]internal string BuildId{get;set;}=string.Empty;
    [ProtoMember(4)]internal List<ConstructionStageReceipt> Stages{get;set;}=new();
    [ProtoMember(5)]internal int PlanRevision{get;set;}=1;
    internal static CabinBuildRecord FromSite(ConstructionSiteState site)
    {
        // The site must pass the registry check, have no refund pending, be in the Building phase,
        // and use a known profile. NextStage must also be null, meaning no stage is left to build.
        if(!ConstructionSiteRegistry.ValidSite(site)||site.Refund!=null||site.Phase!=ConstructionCompletionPhase.Building ||
            !CabinConstructionProfiles.ByCode.TryGetValue(site.ProfileCode,out var profile)||site.NextStage()!=null)
            throw new InvalidDataException("Cabin assembly is not ready for pickup.");
        // Receipts are deep-cloned through protobuf-net so that later edits to the site's list do
        // not reach the record.
        var record=new CabinBuildRecord{
            Model=profile.Model,
            BuildId=site.SiteId,
            Stages=site.Built.Select(r=>ProtoBuf.Serializer.DeepClone(r)).ToList(),
            PlanRevision=site.PlanRevision};
        if(!record.Valid())throw new InvalidDataException("Cabin assembly material record is invalid.");
        return record;
    }
    internal bool Valid()
    {
        if(Schema!=1||!Guid.TryParseExact(BuildId,"N",out _)||Model==null||Stages==null)return false;
        var profile=CabinConstructionProfiles.ForModel(Model,PlanRevision);
        // Receipts pair with the profile's stages one to one by index, so a stage count that
        // differs from the profile resolved for this plan revision rejects the record.
        if(profile==null||Stages.Count!=profile.Construction.Stages.Count)return false;
        for(int index=0;index<Stages.Count;index++){var receipt=Stages[index];var stage=profile.Construction.Stages[index];
            // A receipt fails if it is prepaid, or holds a roller or wheel code. WheelStack must
            // be a non-null empty array. The stack and code lists must match in length, and there
            // may be no more stacks than the stage's total ingredient quantity. The main
            // material's required variant must also be present.
            if(receipt==null||receipt.StageCode!=stage.Code||receipt.Prepaid||receipt.Roller!=null||receipt.WheelStack is not{Length:0}||
                !string.IsNullOrEmpty(receipt.WheelCode)||receipt.MaterialStacks==null||receipt.MaterialCodes==null||
                receipt.MaterialStacks.Count!=receipt.MaterialCodes.Count||receipt.MaterialStacks.Count>
                stage.Ingredients.Sum(g=>g.Quantity)||receipt.MaterialVariant==null||receipt.MaterialVariant.Length>128||
                (ConstructionMaterials.NeedsVariant(stage.MainMaterial)&&string.IsNullOrWhiteSpace(receipt.MaterialVariant)))return false;
            // Creative receipts carry no materials, so any stored stack makes the record invalid.
            if(receipt.Creative){
                if(receipt.MaterialStacks.Count!=0)return false;
                continue;
            }
            // required holds the quantity each ingredient still needs. Each stack is subtracted
            // from the first ingredient that still needs at least its size and matches it.
            var required=stage.Ingredients.Select(g=>g.Quantity).ToArray();
            for(int stack=0;stack<receipt.MaterialStacks.Count;stack++){
                var data=receipt.MaterialStacks[stack];var code=receipt.MaterialCodes[stack];
                if(data==null||data.Length==0||data.Length>65_536||string.IsNullOrWhiteSpace(code)||code.Length>256)return false;
                // Decoding or building failures of the listed exception kinds yield false instead
                // of escaping.
                try{
                    var restored=new ItemStack(data);
                    if(restored.StackSize<=0||!Enum.IsDefined(restored.Class))return false;
                    // The stack is rebuilt around a bare Item or Block carrying only the recorded
                    // code, so matching sees that code, the restored size and a copy of the
                    // attributes.
                    CollectibleObject owner=restored.Class==EnumItemClass.Item?new Item{Code=new AssetLocation(code)}:
                        new Block{Code=new AssetLocation(code)};
                    var bounded=new ItemStack(owner,restored.StackSize){Attributes=restored.Attributes.Clone()};
                    int match=-1;
                    // Example: two ingredients needing 4 and 2, and two stacks of 2 that both
                    // match the first. The first ingredient goes from 4 to 2 to 0, the second
                    // still needs 2, and the check below fails.
                    for(int need=0;need<required.Length;need++)
                        if(required[need]>=bounded.StackSize&&ConstructionMaterials.Matches(
                            bounded,stage.Ingredients[need],receipt.MaterialVariant)){match=need;break;}
                    if(match<0)return false;
                    required[match]-=bounded.StackSize;
                }catch(Exception error)when(error is ArgumentException or IOException or InvalidOperationException
                    or OverflowException)
                {               return false;
                }
            }
            // Every ingredient must be used up exactly. Any remaining quantity means the receipts
            // fall short.
            if(required.Any(n=>n!=0))return false;
        }
        return true;
    }
    internal ConstructionSiteState MaterialSite()
    {
        // Passing Valid means ForModel found a profile, so profile is non-null below.
        if(!Valid())throw new InvalidDataException("Invalid cabin materials.");
        var profile=CabinConstructionProfiles.ForModel(Model,PlanRevision);
        var site=ConstructionSiteState.Create(profile.Construction,BuildId);
        site.Built=Stages.Select(r=>ProtoBuf.Serializer.DeepClone(r)).ToList();
        return site;
    }
}

internal static class CabinBuildCodec
{
    internal const string Attribute="gondolaCabinConstruction";
    /// <summary>
    /// 131,072 bytes, checked against the stored array on read and the serialized length on write.
    /// </summary>
    internal const int MaximumBytes=128*1_024;
    internal static CabinBuildRecord Read(ITreeAttribute attributes,string expectedItemCode=null)
    {
        // A missing attribute means nothing is stored and gives null. Present but empty, oversized
        // or undecodable data throws instead.
        if(!attributes.HasAttribute(Attribute))return null;
        var bytes=attributes.GetBytes(Attribute);
        if(bytes==null||bytes.Length==0||bytes.Length>MaximumBytes)
            throw new InvalidDataException("Invalid cabin construction payload.");
        try{
            using var stream=new MemoryStream(bytes,false);
            var record=ProtoBuf.Serializer.Deserialize<CabinBuildRecord>(stream);
            // When an item code is given, exactly one profile must use the record's model, and its
            // ItemCode must equal that code. Single throws otherwise, and the catch wraps that
            // error.
            if(record==null||!record.Valid()||(expectedItemCode!=null&&CabinConstructionProfiles.All.Single(
                p=>p.Model==record.Model).ItemCode!=expectedItemCode))
                throw new InvalidDataException("Cabin material record does not match its model.");
            return record;
        }catch(Exception error)when(error is not InvalidDataException)
        {
            // Any non-InvalidDataException is wrapped with the original as inner exception.
            // Reading never alters the attribute.
            throw new InvalidDataException("Unreadable cabin construction record; saved contents were retained.",error);
        }
    }
    internal static void Write(ITreeAttribute attributes,CabinBuildRecord record)
    {
        if(!record.Valid())throw new InvalidDataException("Cannot save invalid cabin construction materials.");
        using var stream=new MemoryStream();
        ProtoBuf.Serializer.Serialize(stream,record);
        if(stream.Length>MaximumBytes)throw new InvalidDataException("Cabin material record exceeds its storage limit.");
        attributes.SetBytes(Attribute,stream.ToArray());
    }
    /// <summary>
    /// Copies the stored bytes themselves, not a re-serialization, once Read accepts them. An
    /// absent attribute leaves the destination untouched, and invalid data throws.
    /// </summary>
    internal static void Copy(ITreeAttribute source,ITreeAttribute destination,string expectedItemCode=null)
    {
        if(Read(source,expectedItemCode)==null)return;
        destination.SetBytes(Attribute,(byte[])source.GetBytes(Attribute).Clone());
    }
    internal static byte[] Capture(ITreeAttribute source,string expectedItemCode)
    {
        // Returns a cloned array, so later writes to the source's array do not change the captured
        // bytes.
        return Read(source,expectedItemCode)==null?null:(byte[])source.GetBytes(Attribute).Clone();
    }
    internal static void Apply(byte[] bytes,ITreeAttribute destination,string expectedItemCode)
    {
        if(bytes==null)return;
        // Wraps the bytes in a temporary tree so they go through Copy's validation before reaching
        // the destination.
        var attributes=new TreeAttribute();attributes.SetBytes(Attribute,bytes);
        Copy(attributes,destination,expectedItemCode);
    }
    internal static ItemStack RecoveredItem(Item item,ITreeAttribute entityAttributes)
    {
        var recovered=new ItemStack(item);
        // The item's code path is the expected code, so a record for another model makes this
        // throw.
        Copy(entityAttributes,recovered.Attributes,item.Code.Path);
        return recovered;
    }
    internal static bool Same(ITreeAttribute first,ITreeAttribute second)
    {
        bool f=first.HasAttribute(Attribute),s=second.HasAttribute(Attribute);
        // If either side lacks the attribute, the result is true only when both lack it. Otherwise
        // the arrays are compared byte by byte, and a null array counts as unequal.
        if(!f||!s)return f==s;
        var a=first.GetBytes(Attribute);var b=second.GetBytes(Attribute);
        return a!=null&&b!=null&&a.AsSpan().SequenceEqual(b);
    }
}
