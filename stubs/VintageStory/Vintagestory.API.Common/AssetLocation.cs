// Stand-in of the game's type Vintagestory.API.Common.AssetLocation: a domain:path asset name.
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
    [ProtoBuf.ProtoContract]
    public class AssetLocation : IEquatable<AssetLocation>, IComparable<AssetLocation>
    {
        public AssetLocation CopyWithPathPrefixAndAppendixOnce(string prefix, string appendix) => new AssetLocation(Domain, (Path.StartsWith(prefix) ? Path : prefix + Path) is var p && p.EndsWith(appendix) ? p : p + appendix);
        public const string DefaultDomain = "game";
        [ProtoBuf.ProtoMember(1)] public string Domain { get; set; } = DefaultDomain;
        [ProtoBuf.ProtoMember(2)] public string Path { get; set; }
        public AssetLocation() { }
        public AssetLocation(string domainAndPath)
        {
            int i = domainAndPath?.IndexOf(':') ?? -1;
            if (i > 0) { Domain = domainAndPath.Substring(0, i).ToLowerInvariant(); Path = domainAndPath.Substring(i + 1); }
            else Path = domainAndPath;
        }
        public AssetLocation(string domain, string path) { Domain = string.IsNullOrEmpty(domain) ? DefaultDomain : domain.ToLowerInvariant(); Path = path; }
        /// <summary>The location of a "domain:path" text; null for a blank or malformed one.</summary>
        public static AssetLocation CreateOrNull(string domainAndPath, string defaultDomain = DefaultDomain)
        {
            if (string.IsNullOrWhiteSpace(domainAndPath) || domainAndPath.Count(c => c == ':') > 1 || domainAndPath.StartsWith(":") || domainAndPath.EndsWith(":")) return null;
            return Create(domainAndPath, defaultDomain);
        }
        public static AssetLocation Create(string domainAndPath, string defaultDomain = DefaultDomain)
            => domainAndPath != null && domainAndPath.Contains(':') ? new AssetLocation(domainAndPath) : new AssetLocation(defaultDomain, domainAndPath);
        public static AssetLocation CreateOrNull(string domainAndPath) => string.IsNullOrWhiteSpace(domainAndPath) ? null : new AssetLocation(domainAndPath);
        /// <summary>The location, or null when the text names none (empty path).</summary>
        public string FirstCodePart() => Path?.Split('-')[0];
        public string FirstPathPart() => Path?.Split('/')[0];
        public string CodePartsAfterSecond() { var p = Path.Split('-'); return p.Length > 2 ? string.Join("-", p.Skip(2)) : ""; }
        public bool Valid => !string.IsNullOrEmpty(Path);
        public bool IsWildCard => Path != null && (Path.Contains('*') || Path.StartsWith("@"));
        public bool WildCardMatch(AssetLocation other)
        {
            if (other == null) return false;
            if (Domain != other.Domain) return false;
            if (!IsWildCard) return Path == other.Path;
            // An '@' path is matched here as escaped literal text, so it matches only the same
            // text including the '@'. The game reads what follows '@' as a regular expression. '*'
            // still matches any run of characters, so 'rock-*' matches 'rock-granite'.
            return System.Text.RegularExpressions.Regex.IsMatch(other.Path, "^" + System.Text.RegularExpressions.Regex.Escape(Path).Replace("\\*", ".*") + "$");
        }
        public bool WildCardMatch(string pattern) => new AssetLocation(pattern).WildCardMatch(this);
        public bool Match(AssetLocation other) => Vintagestory.API.Util.WildcardUtil.Match(this, other);
        public AssetLocation Clone() => new AssetLocation(Domain, Path);
        public AssetLocation CopyWithPath(string path) => new AssetLocation(Domain, path);
        public AssetLocation WithPathPrefix(string prefix) { Path = prefix + Path; return this; }
        public AssetLocation WithPathPrefixOnce(string prefix) { if (!Path.StartsWith(prefix)) Path = prefix + Path; return this; }
        public AssetLocation WithPathAppendix(string appendix) { Path += appendix; return this; }
        public AssetLocation WithPathAppendixOnce(string appendix) { if (!Path.EndsWith(appendix)) Path += appendix; return this; }
        public AssetLocation WithDomain(string domain) => new AssetLocation(domain, Path);
        public bool BeginsWith(string domain, string partialPath) => Domain == domain && Path.StartsWith(partialPath);
        public bool PathStartsWith(string partialPath) => Path.StartsWith(partialPath);
        public bool EndsWith(string end) => Path.EndsWith(end);
        public static AssetLocation[] toLocations(string[] names) => names.Select(n => new AssetLocation(n)).ToArray();
        public string ShortString() => ToShortString();
        public string ToShortString() => Domain == DefaultDomain ? Path : Domain + ":" + Path;
        public bool Equals(AssetLocation o) => o is not null && o.Domain == Domain && o.Path == Path;
        public override bool Equals(object obj) => obj is AssetLocation a && Equals(a);
        public bool Equals(string other) => other != null && Equals(new AssetLocation(other));
        public override int GetHashCode() => HashCode.Combine(Domain, Path);
        public int CompareTo(AssetLocation o) => string.Compare(ToString(), o?.ToString(), StringComparison.Ordinal);
        public static bool operator ==(AssetLocation a, AssetLocation b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(AssetLocation a, AssetLocation b) => !(a == b);
        public static implicit operator string(AssetLocation loc) => loc?.ToString();
        public static implicit operator AssetLocation(string s) => s == null ? null : new AssetLocation(s);
        public override string ToString() => Domain + ":" + Path;
    }
}
