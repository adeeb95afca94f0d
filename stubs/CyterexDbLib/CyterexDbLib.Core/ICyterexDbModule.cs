// Stand-in of the maker's type CyterexDbLib.Core.ICyterexDbModule: one table module of the server database library.
namespace CyterexDbLib.Core
{
    public interface ICyterexDbModule
    {
        string Name { get; }
    }
}
