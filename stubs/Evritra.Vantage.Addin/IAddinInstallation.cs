// Stand-in for the host service's add-in contract: the service that loads add-ins is not part of
// this project, so only the two members the installer implements are given here.
namespace Evritra.Vantage.Addin
{
    public interface IAddinInstallation
    {
        void Install(string previousVersion);

        void Uninstall();
    }
}
