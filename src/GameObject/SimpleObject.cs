/*
 * A static game object shown as a 64×64 camera-facing billboard textured from an AnimationSet.
 * Init loads the sprite set, creates the billboard and sets the collision circle. Reset returns
 * the object to standing, facing south, and applies the current frame's texture. Update advances
 * the active animation and re-applies its texture each frame. The Position and Available overrides
 * keep the billboard node in step with the base state.
 */
namespace Garmelia.FinderKeeperServer.GameObject {    
    class SimpleObject : BaseObject {

        protected IrrlichtNETCP.BillboardSceneNode sceneNode;
        
        public override IrrlichtNETCP.Vector3D Position {
            get { return base.Position;  }
            // The base position is stored even before the billboard exists; the node is moved only
            // once it has been created.
            set { base.Position = value; if (sceneNode != null) sceneNode.Position = value; }
        }
        public override bool Available {
            get { return base.Available;  }
            // The billboard must already exist, so Available can only be set after Init has
            // created the node. Hiding the node also hides the object in the scene.
            set { 
                  base.Available = value;   
                  sceneNode.Visible = value; sceneNode.UpdateAbsolutePosition();
            }
        }

        protected IrrlichtNETCP.AnimatedMeshSceneNode shadowNode;
        protected IrrlichtNETCP.AnimatedMesh shadowMesh;
        
        protected WorldManager world;

        // animations
        protected AnimationSet[] animations;
        protected int currentAnimationSet;
        protected int numOfAnimationsSets;

        public override int Init()
        {
            videoDriver = Game.VideoDriver;
            sceneManager = Game.SceneManager;
            world = Game.WorldManager;
            
            if (InitSprites() != 0) return -1;
            
            sceneNode = sceneManager.AddBillboardSceneNode(sceneManager.RootSceneNode,              
                new IrrlichtNETCP.Dimension2Df(64, 64), -1);
            if (sceneNode == null) return -1;
                
            sceneNode.SetMaterialFlag(IrrlichtNETCP.MaterialFlag.Lighting, false);
            sceneNode.SetMaterialType(IrrlichtNETCP.MaterialType.TransparentAlphaChannelRef);
            // Starts at the world origin, 65 units up.
            Position = new IrrlichtNETCP.Vector3D(0, 65, 0);
            
            Available = true;
            
            // The circle sits 127 units toward negative Z from the position (the Vector2D Y maps
            // to Z in IsCollide), with radius 50.
            boundingCircleRelativePosition = new IrrlichtNETCP.Vector2D(0, -127);
            boundingCircleRadius = 50;

            return 0;
        }        

        public override int Deinit()
        {
            for (int i = 0; i < numOfAnimationsSets; i++) {
                animations[i].DeInit();
            }
            animations = null;

            sceneNode = null;

            sceneManager = null;
            videoDriver = null;
            return 0;
        }
        
        public override int Reset()
        {
            currentAction = ActionStatus.Stand;
            MovingDirection = Direction.South;

            for (int i = 0; i < numOfAnimationsSets; i++) {
                animations[i].Reset();
                animations[i].Direction = MovingDirection;
            }	

            sceneNode.SetMaterialTexture(0, animations[currentAnimationSet].GetTexture());
            // Sets the reference value of the alpha-reference material chosen in Init to 0.01, so
            // only almost fully transparent texels are cut away.
            sceneNode.GetMaterial(0).MaterialTypeParam = 0.01f;

            return 0;
        }
        
        public override int Update()
        {
            // Unavailable objects do not advance their animation.
            if (!isAvailable) return 0;

            animations[currentAnimationSet].Update();
            sceneNode.SetMaterialTexture(0, animations[currentAnimationSet].GetTexture());
            return 0;
        }
        
        public override int Render()
        {
            return 0;
        }
        
        public override void SetAction(ActionStatus newStatusAction)
        {
            // Stand selects set 0 and Run selects set 1; any other action keeps the current set.
            currentAction = newStatusAction;

            switch (newStatusAction) 
            {
            case ActionStatus.Stand:
                currentAnimationSet = 0;
                break;
                
            case ActionStatus.Run:
                currentAnimationSet = 1;
                break;
            }
        }
        
        private int InitSprites()
        {
            // One animation set with a single frame. All eight direction paths point at the same
            // image, so the sprite looks the same in every direction.
            numOfAnimationsSets = 1;
            
            int numFrames = 1;
            
            string[] filepaths = new string[8];
            for (int i = 0; i < filepaths.Length; i++) filepaths[i] = "media/fruit01.png";

            animations = new AnimationSet[numOfAnimationsSets];
            animations[0] = new AnimationSet();
            animations[0].Init();
            
            animations[0].LoadSprites(numFrames, filepaths);
            animations[0].FrameDelay = 10;
            // Paused and not looping, so the single frame stays fixed.
            animations[0].Pause = true;
            animations[0].LoopMode = false;
            animations[0].Reset();
            
            return 0;
        }

        
    }
}
