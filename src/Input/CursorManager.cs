/*
 * Manages up to 16 on-screen cursors driven either by Wiimote IR pointing or by joystick and
 * keyboard, and projects each cursor onto the world mesh to get a ground position. Init creates
 * every cursor hidden, with its colour and video driver. Reset enables a cursor for each available
 * Wiimote and caches the collision manager, active camera and world triangle selector that
 * GetCursorPosition3D needs, so the world must already be built. Update dispatches on the input
 * source and moves cursors; Render draws the available ones. Other components read cursor state
 * through GetCursorData.
 */
namespace Garmelia.FinderKeeperServer.Input {
    class CursorManager : Interfaces.IGameComponent, Interfaces.IRenderable {
        
        public const int MaxNumOfCursors = 16;
        
        InputManager.InputSourceType inputDataSource;
        public InputManager.InputSourceType InputDataSource
        {
            get { return inputDataSource; }
            set { inputDataSource = value; }
        }
        
        WiiCursor[] cursors;        
        IrrlichtNETCP.Texture[] listOfCursorSprites;

        IrrlichtNETCP.VideoDriver videoDriver;
        IrrlichtNETCP.SceneManager sceneManager;
        
        BasicInput joystickInput;

        IrrlichtNETCP.TriangleSelector worldSelector;
        IrrlichtNETCP.SceneCollisionManager collisionManager; 
        IrrlichtNETCP.CameraSceneNode activeCamera;
                   
        
        public int Init()
        {
            joystickInput = Game.BasicInput;
            // Init defaults to joystick input. Switching to WiimoteIR must happen before Reset for
            // any cursor to be enabled.
            InputDataSource = InputManager.InputSourceType.JoystickKeyboard;

            videoDriver = Game.VideoDriver;
            
            listOfCursorSprites = new IrrlichtNETCP.Texture[1];
            listOfCursorSprites[0] = videoDriver.GetTexture("media/cursors/realCursor.png");

            sceneManager = Game.SceneManager;
            
            // One colour per cursor slot, indexed by cursor number.
            IrrlichtNETCP.Color[] cursorColors = new IrrlichtNETCP.Color[MaxNumOfCursors] {
                new IrrlichtNETCP.Color(255, 109, 147, 224), 
                new IrrlichtNETCP.Color(255, 244, 131, 183), 
                new IrrlichtNETCP.Color(255, 70, 188, 123), 
                new IrrlichtNETCP.Color(255, 187, 140, 128), 
                new IrrlichtNETCP.Color(255, 23, 197, 238), 
                new IrrlichtNETCP.Color(255, 255, 245, 55), 
                new IrrlichtNETCP.Color(255, 255, 95, 61), 
                new IrrlichtNETCP.Color(255, 127, 88, 189), 
                // unused
                new IrrlichtNETCP.Color(0, 0, 0, 0), //8
                new IrrlichtNETCP.Color(0, 0, 0, 0), //9
                new IrrlichtNETCP.Color(0, 0, 0, 0), //10
                new IrrlichtNETCP.Color(0, 0, 0, 0), //11
                new IrrlichtNETCP.Color(0, 0, 0, 0), //12
                // joystick color
                new IrrlichtNETCP.Color(255, 100, 100, 200), //13
                new IrrlichtNETCP.Color(255, 200, 100, 100), //14
                new IrrlichtNETCP.Color(255, 31, 101, 205)   //15
            };

            // make cursors
            cursors = new WiiCursor[MaxNumOfCursors];
            for (int i = 0; i < MaxNumOfCursors; i++) {
                cursors[i] = new WiiCursor();
                cursors[i].Available = false;
                cursors[i].VideoDriver = videoDriver;
                cursors[i].Color = cursorColors[i];
            }
            
            return 0;
        }
        
        public int Deinit()
        {
            for (int i = 0; i < MaxNumOfCursors; i++) 
            {
                cursors[i].Sprite = null;
                cursors[i].VideoDriver = null;
                cursors[i].SceneNode3D = null;
                cursors[i] = null;
            }

            cursors = null;

            for (int i = 0; i < listOfCursorSprites.Length; i++) 
            {
                listOfCursorSprites[i] = null;
            }
            
            listOfCursorSprites = null;

            return 0;
        }
        
        public int Update()
        { 
            // Other input sources, such as accelerometer or D-pad, leave the cursors unchanged.
            switch (inputDataSource) 
            {
                case InputManager.InputSourceType.WiimoteIR:
                    ProcessInputWiimote();
                    break;
                case InputManager.InputSourceType.JoystickKeyboard:
                    ProcessInputJoystick();
                    break;
            }
        
        
            return 0;
        }
        
        public int Reset()
        {
            for (int i = 0; i < cursors.Length; i++) {
                cursors[i].Available = false;
            }

            InputManager wiiinput = Game.WiimoteManager;
            
            // Cursors are switched on only in WiimoteIR mode. In any other mode, Reset leaves
            // every cursor unavailable.
            if (inputDataSource == InputManager.InputSourceType.WiimoteIR) {
                for (int i = 0; i < cursors.Length; i++) {
                    if (wiiinput.GetWiimoteData(i).isAvailable) {
                        cursors[i].Available = true;
                        cursors[i].Sprite = listOfCursorSprites[0];
                        cursors[i].ButtonPressed = false;
                        // spread the cursors in a grid
                        int x = (i % 2) * 200;
                        int y = (i / 2) * 200;
                        cursors[i].Position = new IrrlichtNETCP.Position2D(x, y);
                        cursors[i].Position3D = new IrrlichtNETCP.Vector3D(x,1,y);
                    }
                }
            
            }
            
            // Cached here rather than in Init because the world node and the active camera are
            // available only after the scene is set up.
            collisionManager = sceneManager.CollisionManager;
            activeCamera = sceneManager.ActiveCamera;
            worldSelector = Game.WorldManager.SceneNode.TriangleSelector;

            return 0;
        }  

        public int Render()
        {
            WiiCursor c;
            
            for (int i = 0; i < MaxNumOfCursors; i++) {
                c = cursors[i];
                if (c.Available) {
                    c.Render();
                }
            }

            return 0;
        }
        
        void ProcessInputWiimote()
        {
            WiiCursor c;
            for (int i = 0; i < MaxNumOfCursors; i++) {
                c = cursors[i];
                
                if (!c.Available) continue;

                InputManager.WiimoteData wiiData = Game.WiimoteManager.GetWiimoteData(i);
                // Position is updated only when both IR points are seen. Otherwise the cursor
                // keeps its last position, but the button state below is still refreshed.
                if (wiiData.isIr1Active && wiiData.isIr2Active) {
                    int x = (wiiData.IR1X + wiiData.IR2X) / 2;
                    
                    // Scales the midpoint from the range 200..800 onto 0..1024 and mirrors it
                    // horizontally. A midpoint of 500 gives (300*1024)/600 = 512, then 1024-512 =
                    // 512. A midpoint of 200 maps to 1024 and 800 maps to 0. Integer division
                    // truncates the result.
                    x = ((x - 200) * 1024) / 600;
                    x = 1024 - x;
    
                    // Vertical position is taken as the raw midpoint, without scaling.
                    int y = (wiiData.IR1Y + wiiData.IR2Y) / 2;
                    
                    IrrlichtNETCP.Position2D newPosition = new IrrlichtNETCP.Position2D(x, y);
                    
                    c.Position = newPosition;
                    
                    IrrlichtNETCP.Vector3D newPosition3D;
                    bool testPosition3D = GetCursorPosition3D(newPosition, out newPosition3D);
                    // Available3D is false when the ray misses the world. Position3D then keeps
                    // its last hit.
                    c.Available3D = testPosition3D;
                    if (testPosition3D) {
                        c.Position3D = newPosition3D;
                    }
                    

                }
                c.ButtonPressed = wiiData.buttonA; 
            }

        }
        
        void ProcessInputJoystick()
        {
            // Left wins over right and up over down when both are held. All available cursors move
            // together, by 10 pixels per axis each frame, and the result is not clamped to the
            // screen.
            int deltaX = 0, deltaY = 0;
            if (joystickInput.DirectionLeft) {
                deltaX = -1;
            }
            else if (joystickInput.DirectionRight) {
                deltaX = 1;
            }
            
            if (joystickInput.DirectionUp) {
                deltaY = -1;
            }
            else if (joystickInput.DirectionDown) {
                deltaY = 1;
            }            
            
            int speed = 10;
            
            WiiCursor cursor;
            for (int i = 0; i < MaxNumOfCursors; i++) {
                cursor = cursors[i];
                
                if (!cursor.Available) continue;

                IrrlichtNETCP.Position2D newPosition;
                newPosition = cursor.Position;
                newPosition.X += deltaX * speed;
                newPosition.Y += deltaY * speed;
                
                cursor.Position = newPosition;
                
                IrrlichtNETCP.Vector3D newPosition3D;
                bool testPosition3D = GetCursorPosition3D(newPosition, out newPosition3D);
                cursor.Available3D = testPosition3D;
                if (testPosition3D) {
                    cursor.Position3D = newPosition3D;
                }
                cursor.ButtonPressed = joystickInput.ButtonSelectPressed;
                
                
            }
        }
        
        /// <summary>
        /// Casts a ray from the screen point through the active camera and intersects it with the
        /// world's triangles. On a hit, Y is forced to 1 so the point lies at a fixed height
        /// whatever the terrain height.
        /// </summary>
        private bool GetCursorPosition3D(IrrlichtNETCP.Position2D position2D, out IrrlichtNETCP.Vector3D position3D)
        {
            IrrlichtNETCP.Triangle3D triangle;
                    
            IrrlichtNETCP.Line3D ray = collisionManager.GetRayFromScreenCoordinates(position2D,  activeCamera);
            bool testPosition3D = collisionManager.GetCollisionPoint(ray, worldSelector, out position3D, out triangle);
            if (testPosition3D) {
                position3D.Y = 1;
            }
            
            return testPosition3D;
            
        }
        
        /// <summary>
        /// No bounds check; valid ids are 0 to 15.
        /// </summary>
        public WiiCursor GetCursorData(int cursorID)
        {
            return cursors[cursorID];
        }
        
    }

}
