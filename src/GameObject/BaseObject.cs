/*
 * Abstract base for game objects that holds an action state, a facing direction, a 3D position, an
 * availability flag and a collision circle. Subclasses implement the Init, Deinit, Reset, Update
 * and Render lifecycle. IsCollide tests overlap between two such circles on the X/Z ground plane.
 */
using System;

namespace Garmelia.FinderKeeperServer.GameObject {
    
    abstract class BaseObject {
    
        public enum ActionStatus : byte {
            None,
            Stand,
            Run,
            Jump,
            Fall,
            GetHit,
            Die,
            StartJump,
            Paused
        }

        public enum Direction : byte {
            None,
            South ,
            SouthEast 	,
            East 		,
            NorthEast 	,
            North 		,
            NorthWest 	,
            West 		,
            SouthWest 
        }
        
        protected ActionStatus currentAction;
        
        protected Direction currentMovingDirection;
        public virtual Direction MovingDirection {
            get { return currentMovingDirection; }
            set { currentMovingDirection = value; }
        }
        
        protected IrrlichtNETCP.VideoDriver videoDriver;
        protected IrrlichtNETCP.SceneManager sceneManager;
        
        protected IrrlichtNETCP.Vector3D currentPosition;
        public ActionStatus Action {
            get { return currentAction; }
        }

        /// <summary>
        /// Driver and scene manager start null, so a subclass must set them in its Init before it
        /// uses them.
        /// </summary>
        public BaseObject()
        {
            currentAction = ActionStatus.None;
            videoDriver = null;
            sceneManager = null;
        }
        
        public abstract int Init();
        public abstract int Deinit();
        
        public abstract int Reset();
        public abstract int Update();
        public abstract int Render();
        
        public virtual void SetAction(ActionStatus newStatusAction)
        {
            currentAction = newStatusAction;
        }

        /// <summary>
        /// Radius and offset of the collision circle, measured from Position. IsCollide reads both
        /// of these on each of the two objects, so every object taking part needs them set first.
        /// </summary>
        protected float boundingCircleRadius;
        protected IrrlichtNETCP.Vector2D boundingCircleRelativePosition;

        protected bool isAvailable;
        public virtual bool Available {
            get { return isAvailable; }
            set { isAvailable = value; }
        }

        public virtual IrrlichtNETCP.Vector3D Position {
            get { return currentPosition; }
            set { currentPosition = value; }
        }
        
        public virtual bool IsCollide(BaseObject testObject)
        {
            // The circle offset's Y component is added to the position's Z, because collision is
            // tested on the X/Z ground plane and height is ignored.
            float objectX = testObject.Position.X + testObject.boundingCircleRelativePosition.X;
            float objectY = testObject.Position.Z + testObject.boundingCircleRelativePosition.Y;
            
            float meX = Position.X + boundingCircleRelativePosition.X;
            float meY = Position.Z + boundingCircleRelativePosition.Y;
            
            float deltaX = objectX - meX;
            float deltaY = objectY - meY;
            
            float radiusSum = testObject.boundingCircleRadius + boundingCircleRadius;
            float circleDistanceSquared = deltaX * deltaX + deltaY * deltaY;
            
            // Squared distances are compared, so no square root is needed. The test is strict: two
            // radius-50 circles with centres exactly 100 apart give 10000 < 10000, which is false,
            // so touching circles do not collide.
            return circleDistanceSquared < radiusSum * radiusSum;
        }
        

    }
}
