/*
 * Owns a fixed pool of 16 SimpleChar characters, all created in Init and switched on or off by
 * each Reset according to the input source and how many players share a character. Reset places
 * active characters at random inside the world bounds and gives each one an arrow texture per
 * controlling player. Update advances active characters and periodically sends their position and
 * speed to the SystemRecorder, while Render draws them. TestCollision and CanMoveHere let a
 * character check a move against the others. Init must run before Reset, and Reset before Update,
 * since Reset fetches the logger that Update uses.
 */
using System;
using Garmelia.FinderKeeperServer.Interfaces;

namespace Garmelia.FinderKeeperServer.GameObject {
    class CharacterManager : IGameComponent, IRenderable {

        public const int MaxNumOfCharacters = 16;
        
        protected SimpleChar[] listOfChars;
        
        protected ObjectManager objectManager;
        
        protected Input.InputManager.InputSourceType inputDataSource;
        public Input.InputManager.InputSourceType InputDataSource
        {
            get { return inputDataSource; }
            set { inputDataSource = value; }
        }
        
        int numOfPlayersPerGameCharacter;
        public int NumOfPlayersPerCharacter
        {
            get { return numOfPlayersPerGameCharacter; }
            set { numOfPlayersPerGameCharacter = value; }
        }
        
        IrrlichtNETCP.Texture[] arrowtextures;
        
        SystemRecorder systemLogger;
        int timerLog;

        public int Init()
        {
            objectManager = Game.ObjectManager;
            
            // Init defaults to Wiimote IR input. Setting InputDataSource after Init but before
            // Reset changes which characters Reset activates.
            InputDataSource = Input.InputManager.InputSourceType.WiimoteIR;
            
            string[] imageFiles = { "arrow01.png", "arrow02.png", "arrow03.png", "arrow04.png", 
                                    "arrow05.png", "arrow06.png", "arrow07.png", "arrow08.png" };

            // Eight arrow textures; Reset picks one by controller index modulo 8, so the colours
            // repeat after eight controllers.
            arrowtextures = new IrrlichtNETCP.Texture[8];
            IrrlichtNETCP.VideoDriver videoDriver = Game.VideoDriver;
            for (int i = 0; i < arrowtextures.Length; i++) {
                arrowtextures[i] = videoDriver.GetTexture("media/arrows/" + imageFiles[i]);
            }

            // Every character is created and initialised up front, then hidden. Reset alone
            // decides which ones become available.
            listOfChars = new SimpleChar[MaxNumOfCharacters];
            for (int i = 0; i < MaxNumOfCharacters; i++) {
                SimpleChar c = new SimpleChar();                
                c.ID = i;
                c.Init();
                c.Available = false;
                listOfChars[i] = c;
            }
            
            return 0;
        }
        
        public int Deinit()
        {
            for (int i = 0, n = MaxNumOfCharacters; i < n; i++) {
                listOfChars[i].Deinit();
                listOfChars[i] = null;
            }
            listOfChars = null;

            return 0;
        }
        
        public int  Reset()
        {
            systemLogger = Game.SystemLogger;
            timerLog = 30;
            Input.InputManager wiiinput = Game.WiimoteManager;
            System.Random rand = new Random();
            SimpleChar c;
            // The bounds are cast to int for Random.Next, whose upper bound is exclusive, so a
            // character never lands exactly on MaxX or MaxZ.
            int minX = (int)Game.WorldManager.MinX, minZ = (int)Game.WorldManager.MinZ;
            int maxX = (int)Game.WorldManager.MaxX, maxZ = (int)Game.WorldManager.MaxZ;

            for (int i = 0; i < MaxNumOfCharacters; i++) {
                c = listOfChars[i];
                c.Reset();

                // With joystick or keyboard input, the first four characters are always active,
                // whatever controllers are present.
                if (inputDataSource == Input.InputManager.InputSourceType.JoystickKeyboard) {
                    c.Available = (i < 4);
                }
                else if (numOfPlayersPerGameCharacter == 1) {    // wiimote
                    c.Available = wiiinput.GetWiimoteData(i).isAvailable;
                }
                else {
                  // When several players share a character, character i is driven by controllers
                  // i*n onward, and its availability follows the first of them. With n = 2,
                  // character 3 uses controller 6, and character 8 would need controller 16, which
                  // is at or past the limit, so it stays off.
                  int j = i * numOfPlayersPerGameCharacter;
                  if (j >= MaxNumOfCharacters) 
                  {
                    c.Available = false;
                  }
                  else {
                    c.Available = wiiinput.GetWiimoteData(j).isAvailable;
                  }
                }

                if (c.Available) {
                    // Only X and Z are randomised; the existing height is kept.
                    IrrlichtNETCP.Vector3D pos = listOfChars[i].Position;
                    pos.X = rand.Next(minX, maxX);
                    pos.Z = rand.Next(minZ, maxZ);
                    c.Position = pos;
                    c.InputDataSource = inputDataSource;
                    c.CharacterManager = this;
                    c.NumOfControllingPlayers = numOfPlayersPerGameCharacter;
                    // First controller index of this character's group, the same value used for
                    // the availability check above.
                    c.InputID = i * numOfPlayersPerGameCharacter;
                    
                    for (int j = 0; j < numOfPlayersPerGameCharacter; j++) {
                        // One arrow per controlling player. With n = 2, character 5 gets arrows
                        // (10 % 8) = 2 and (11 % 8) = 3.
                        c.AddIndicatorArrow(arrowtextures[(i * numOfPlayersPerGameCharacter + j) % 8]);
                    }
                }
            }
            
            return 0;
        }
        
        public int Update()
        {
            bool tickSystemLogger = false;
            // The counter starts at 30 and fires once it drops below zero, so positions are logged
            // on every 31st Update call.
            timerLog--;
            if (timerLog < 0) {
                timerLog = 30;
                tickSystemLogger = true;
            }
               
            for (int i = 0; i < MaxNumOfCharacters; i++) {
                SimpleChar c = listOfChars[i];
                if (c.Available) {
                    c.Update();
                    
                    if (tickSystemLogger) {
                        SystemRecorder.LogData logData = new SystemRecorder.LogData();
                        logData.eventType = SystemRecorder.LogType.Position;
                        logData.charId = i;
                        logData.charPosX = c.Position.X;
                        // The world Z coordinate and Z speed go into the log's Y fields.
                        logData.charPosY = c.Position.Z;
                        logData.charSpeedX = c.RunningSpeedTotalX;
                        logData.charSpeedY = c.RunningSpeedTotalZ;
                        
                        systemLogger.AddLog(logData);
                    }
                }
            }
            
            return 0;
        }
        
        public int Render()
        {
            BaseObject c;
            for (int i = 0; i < MaxNumOfCharacters; i++) {
                c = listOfChars[i];
                if (c.Available) {
                    c.Render();
                }
            }
            return 0;
        }
        
    
        /// <summary>
        /// Returns the first available character, other than testObject itself, whose circle
        /// overlaps testObject's, or null if none does. The loop stops as soon as a collision is
        /// found.
        /// </summary>
        public BaseObject TestCollision(BaseObject testObject)
        {            
            BaseObject baseChar = null;
            bool collide = false;
            for (int i = 0, n = listOfChars.Length; !collide && i < n; i++) {
                baseChar = listOfChars[i];
                if (!baseChar.Available || baseChar == testObject ) continue;
                
                collide = testObject.IsCollide(baseChar);
            }

            // Needed because baseChar still holds the last character examined even when nothing
            // collided.
            if (!collide) baseChar = null;
            return baseChar;
        }
            
        /// <summary>
        /// Temporarily moves testObject to the candidate position, tests it against the other
        /// characters, and then restores the old position, so the object ends up where it was
        /// whatever the result.
        /// </summary>
        public bool CanMoveHere(IrrlichtNETCP.Vector3D newPosition, BaseObject testObject)
        {
            IrrlichtNETCP.Vector3D backup = testObject.Position;
            testObject.Position = newPosition;
            
            bool canMoveHere = true;            
            BaseObject baseChar = TestCollision(testObject);

            if (baseChar != null) {
                canMoveHere = false;                
            }
            
            testObject.Position = backup;
            
            return canMoveHere;
        }
        
        /// <summary>
        /// An out-of-range index, or a pool already cleared by Deinit, yields null instead of
        /// throwing.
        /// </summary>
        public SimpleChar GetCharacter(int index)  
        {
          SimpleChar temp = null;
          try {
            temp = listOfChars[index];
          } catch {
          }
          
          return temp;
        }
    }
}
