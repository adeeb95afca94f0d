// Stand-in of the maker's type ArcanumLib.Definitions.IValidatableDefinition: a loaded definition that says whether it is usable.
namespace ArcanumLib.Definitions
{
    public interface IValidatableDefinition
    {
        bool IsValid();
    }
}
