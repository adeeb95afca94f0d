// A namespace of this mod that AutoRoofData.2.cs names in a using and whose types are not in this
// repository: declared here, so that using line stands.
namespace VSRoofing.Lifecycle { }
