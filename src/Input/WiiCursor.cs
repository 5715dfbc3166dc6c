/*
 * Holds the state of one pointer cursor, both as a 2D sprite on screen and as an optional 3D mesh
 * node, and draws the sprite. The availability and 3D-position setters push their values onto the
 * mesh node only when one is attached. So SceneNode3D must be assigned before those setters run
 * for their changes to reach the scene. VideoDriver and Sprite must be set before Render is
 * called.
 */
using IrrlichtNETCP;

namespace Garmelia.FinderKeeperServer.Input
{
    class WiiCursor
    {
        private Texture cursorSprite;
        private Position2D positionScreen;
        private bool available;
        private Color cursorColor;
        private AnimatedMeshSceneNode cursorMeshNode;
        private Vector3D position3D;
        private bool available3D;
        private VideoDriver videoDriver;
        private bool buttonPressed;

        public bool Available
        {
            get
            {
                return available;
            }
            // Available and Available3D write the same Visible flag on the node, so whichever
            // setter runs last decides visibility. For example, Available = true followed by
            // Available3D = false leaves the mesh hidden.
            set
            {
                available = value;
                if (cursorMeshNode != null)
                {
                    cursorMeshNode.Visible = value;
                    // Recomputes the node's absolute transform right away instead of waiting for
                    // the next scene update.
                    cursorMeshNode.UpdateAbsolutePosition();
                }
            }
        }
        public bool ButtonPressed
        {
            get
            {
                return buttonPressed;
            }
            set
            {
                buttonPressed = value;
            }
        }
        public bool Available3D
        {
            get
            {
                return available3D;
            }
            set
            {
                available3D = value;
                if (cursorMeshNode != null)
                {
                    cursorMeshNode.Visible = value;
                    cursorMeshNode.UpdateAbsolutePosition();
                }
            }
        }
        public Texture Sprite
        {
            get
            {
                return cursorSprite;
            }
            set
            {
                cursorSprite = value;
            }
        }
        public AnimatedMeshSceneNode SceneNode3D
        {
            get
            {
                return cursorMeshNode;
            }
            set
            {
                cursorMeshNode = value;
            }
        }
        public Position2D Position
        {
            get
            {
                return positionScreen;
            }
            set
            {
                positionScreen = value;
            }
        }
        public Vector3D Position3D
        {
            get
            {
                return position3D;
            }
            // The value is stored even when no node is attached. A node assigned later through
            // SceneNode3D is not moved to it until this setter runs again.
            set
            {
                position3D = value;
                if (cursorMeshNode != null)
                {
                    cursorMeshNode.Position = value;
                }
            }
        }
        public VideoDriver VideoDriver
        {
            get
            {
                return videoDriver;
            }
            set
            {
                videoDriver = value;
            }
        }
        public Color Color
        {
            get
            {
                return cursorColor;
            }
            set
            {
                cursorColor = value;
            }
        }
        public WiiCursor()
        {
            cursorColor = new Color();
        }

        public void Render()
        {
            // The final true turns on the texture's alpha channel, and the sprite is drawn with
            // its top-left corner at Position.
            videoDriver.Draw2DImage(cursorSprite, positionScreen, cursorColor, true);
        }
    }
}
