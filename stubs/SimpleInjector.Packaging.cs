// Stand-in for SimpleInjector.Packaging's IPackage (that package is not served here): a
// package registers its services on the host's container.
namespace SimpleInjector.Packaging
{
    public interface IPackage
    {
        void RegisterServices(Container container);
    }
}
