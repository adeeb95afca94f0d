// A namespace of this mod that AutoRoofData.AttributesAndReconfigure.cs names in a using and whose types are not in this
// repository: declared here, so that using line stands.
namespace VSRoofing.Lifecycle { }
