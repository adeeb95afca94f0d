// Namespaces that files name in using lines and take nothing from: the refund files'
// gondolacablecar.backend.support and the large cabin's station interaction's Gondola.RadioGui.
namespace gondolacablecar.backend.support { }
namespace Gondola.RadioGui { }
