/*
 * Lifecycle calls for game components, each returning an int status.
 */
namespace Garmelia.FinderKeeperServer.Interfaces
{
    public interface IGameComponent
    {
        int Init();
        int Deinit();
        int Update();
        int Reset();
    }
}
