/*
 * A single render call for drawable parts, returning an int status.
 */
namespace Garmelia.FinderKeeperServer.Interfaces
{
    interface IRenderable
    {
        int Render();
    }
}
