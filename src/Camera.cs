/*
 * Creates the scene's camera through the game's scene manager, sets its far distance to 5000 and
 * its field of view to π/3 (60 degrees), and on Reset places it above and behind the origin,
 * looking at it.
 */
using System;
using IrrlichtNETCP;

namespace Garmelia.FinderKeeperServer
{
    class Camera
    {
        private SceneManager sceneManager;
        private CameraSceneNode cameraNode;

        /// <summary>
        /// Reads Game.SceneManager, so it must run after Game.Init. Returns -1 when no camera node
        /// is created.
        /// </summary>
        public int Init()
        {
            sceneManager = Game.SceneManager;
            cameraNode = sceneManager.AddCameraSceneNode(null);
            if (cameraNode == null)
            {
                return -1;
            }

            cameraNode.FarValue = 5000;
            cameraNode.FOV = (float)(Math.PI / 3.0);

            return 0;
        }

        public int Deinit()
        {
            cameraNode = null;
            return 0;
        }

        public int Reset()
        {
            cameraNode.Position = new Vector3D(0, 1000, -1000);
            cameraNode.Target = new Vector3D(0, 0, 0);

            return 0;
        }

        public int Update()
        {

            return 0;
        }
    }
}
