/*
 * Loads the ground mesh into the scene and exposes its playable X/Z bounds and a triangle selector
 * used for picking. Init only captures the driver and scene manager. Each Reset removes any
 * earlier world node, loads the mesh, adds it unlit, copies fixed bounds into the public
 * properties and attaches an octree selector. Update and Render do nothing.
 */
namespace Garmelia.FinderKeeperServer {
    class WorldManager {
        /// <summary>
        /// Fixed limits, copied into MinX and the other bounds on Reset. Until a Reset succeeds,
        /// the bounds read 0, which CharacterManager would use for random placement.
        /// </summary>
        float MinPositionX = -800;
        float MaxPositionX = 800;
        float MinPositionZ = -600;
        float MaxPositionZ = 800;

        float minX;
        public float MinX
        {
          get { return minX; }
        }
    
        float maxX;
        public float MaxX
        {
          get { return maxX; }
        }
        
        float minZ;
        public float MinZ
        {
          get { return minZ; }
        }
    
        float maxZ;
        public float MaxZ
        {
          get { return maxZ; }
        }
        
        
        protected IrrlichtNETCP.VideoDriver videoDriver;
        protected IrrlichtNETCP.SceneManager sceneManager;
        protected IrrlichtNETCP.AnimatedMeshSceneNode sceneNode;
        public IrrlichtNETCP.AnimatedMeshSceneNode SceneNode
        {
            get { return sceneNode; }
        }
        protected IrrlichtNETCP.AnimatedMesh worldMesh;

        private IrrlichtNETCP.TriangleSelector selector;

        public int Init()
        {
            videoDriver = Game.VideoDriver;
            sceneManager = Game.SceneManager;
            sceneNode = null;
            worldMesh = null;
            return 0;
        }
        
        public int Deinit()
        {
            videoDriver = null;
            sceneManager = null;
            return 0;
        }

        public int Reset()
        {
            if (sceneNode != null) {
                sceneNode.RemoveAll();
                sceneNode.Remove();
                sceneNode = null;
            }        

            // Always true after the removal above, so every Reset rebuilds the world.
            if (sceneNode == null) {

                worldMesh = sceneManager.GetMesh("media/emptyLand.x");
                // Returns -1 when the mesh cannot be loaded, leaving no world node and keeping the
                // old bounds.
                if (worldMesh == null) return -1;

                sceneNode = sceneManager.AddAnimatedMeshSceneNode(worldMesh);
                if (sceneNode == null) { worldMesh = null; return -1; }
                
                sceneNode.SetMaterialFlag(IrrlichtNETCP.MaterialFlag.Lighting, false);
                
                minX = MinPositionX;
                minZ = MinPositionZ;
                maxX = MaxPositionX;
                maxZ = MaxPositionZ;
                
                // Builds an octree over the mesh's first frame, with at most 64 polygons per node.
                // CursorManager reads this selector from SceneNode for ray picking.
                selector = sceneManager.CreateOctTreeTriangleSelector(worldMesh.GetMesh(0), sceneNode, 64);
                sceneNode.TriangleSelector = selector;
        
                selector.Dispose ();
            }
            
            return 0;
        }
        
                
        public int Update()
        {
            return 0;
        }
        
                
        public int Render()
        {
            return 0;
        }
    }
}
