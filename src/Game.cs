/*
 * Runs the server. It creates the Irrlicht window and the input sources, then drives a fixed-rate
 * loop in which Update advances a small state machine and Render draws the scene and the screen
 * overlay. Subsystems that other classes need live in static fields behind static getters, so any
 * class can reach the driver, the scene manager or the managers through Game. The game components
 * are built lazily inside the Init state, and every round passes through the Reset state before
 * Play. Init, Loop and Deinit are meant to be called in that order.
 */
using System;
using Garmelia.FinderKeeperServer.Input;
using GameObject = Garmelia.FinderKeeperServer.GameObject;

using IrrlichtNETCP;
using MDXInput = Microsoft.DirectX.DirectInput;
using System.Runtime.InteropServices;

namespace Garmelia.FinderKeeperServer
{
    class Game
    {
        /// <summary>
        /// NumOfFramePerSecond sets how many Play updates make up one countdown step. FrameDelay is
        /// the minimum frame length in milliseconds, roughly 1000 / 60.
        /// </summary>
        public const int NumOfFramePerSecond = 60;
        public const int FrameDelay = 16;
        /// <summary>
        /// Countdown start value, restored on each Reset. It falls by one per counted second, and
        /// the game ends once it has reached zero.
        /// </summary>
        const int TimerCountDownDefault = 40;


        /// <summary>
        /// Init and Reset are transient states that move on by themselves within a frame or two.
        /// Play, Paused, MainMenu and GameOver wait for input.
        /// </summary>
        enum GameStatusType : byte
        {
            Init,
            Reset,

            Play,

            Paused,
            MainMenu,
            GameOver
        }
        Screen screenManager;
        Camera camera;
        /// <summary>
        /// These fields are static so the static properties below can hand them out. They stay null
        /// until Init fills them (device, driver, scene, inputs) or InitGameComponents does (world,
        /// objects, characters, cursors, recorder).
        /// </summary>
        static BasicInput basicInput = null;
        static CursorManager cursorManager; 
        static IrrlichtDevice irrDevice = null;
        static SceneManager sceneManager = null;
        static VideoDriver videoDriver = null;
        static InputManager wiimoteManager = null;
        static WorldManager worldManager = null;
        static SystemRecorder systemRecorder = null;
        static GameObject.CharacterManager characterManager = null;
        static GameObject.ObjectManager objectManager = null;

        bool isExitGame; // jika diperlukan untuk berhenti   
        /// <summary>
        /// False after Init. The first Init-state update sets it, and the second one builds the
        /// components, so the init screen is shown for at least one frame before they are created.
        /// </summary>
        bool hasInitGameComponents;
        InputManager.InputSourceType currentInputDataSource;
        GameStatusType currentGameStatus;
        int numOfPlayerPerGameCharacter;

        /// <summary>
        /// Seconds left in the round, static so the Timer property can expose it. timerFrame counts
        /// frames down within the current second.
        /// </summary>
        static int timerCountDown;
        int timerFrame; 

        /// <summary>
        /// Native handle of the game window, found by its caption. It is given to BasicInput for
        /// the keyboard's cooperative level.
        /// </summary>
        IntPtr windowHandle;

        #region DLLImport
        /// <summary>
        /// FindWindow with a null class name matches a top-level window by its caption alone.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "FindWindow")]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
        #endregion

        #region Properties
            public static IrrlichtDevice IrrlichtDevice
            {
                get
                {
                    return irrDevice;
                }
            }

            public static SceneManager SceneManager
            {
                get
                {
                    return sceneManager;
                }
            }


            public static VideoDriver VideoDriver
            {
                get
                {
                    return videoDriver;
                }
            }


            public static BasicInput BasicInput
            {
                get
                {
                    return basicInput;
                }
            }


            public static InputManager WiimoteManager
            {
                get
                {
                    return wiimoteManager;
                }
            }


            public static WorldManager WorldManager
            {
                get
                {
                    return worldManager;
                }
            }

            public static GameObject.ObjectManager ObjectManager
            {
                get
                {
                    return objectManager;
                }
            }

            public static CursorManager CursorManager
            {
                get
                {
                    return cursorManager;
                }
            }

            public static GameObject.CharacterManager CharacterManager
            {
                get
                {
                    return characterManager;
                }
            }

            public static SystemRecorder SystemLogger
            {
                get
                {
                    return systemRecorder;
                }
            }
            

            /// <summary>
            /// Remaining countdown seconds, readable by any class.
            /// </summary>
            public static int Timer
            {
                get
                {
                    return timerCountDown;
                }
            }
            
        #endregion
       
            #region Public Methods
            /// <summary>
            /// Creates a 1024x768, 32-bit Direct3D 9 window and the subsystems that exist for the
            /// whole run. It returns -1 only when the device is missing. A failing Screen.Init is
            /// logged but does not stop start-up, and the game components are built later in the
            /// Init state.
            /// </summary>
            public int Init()
            {
                irrDevice = new IrrlichtDevice(DriverType.Direct3D9, new Dimension2D(1024, 768), 32,
                    false, false, true, false, IntPtr.Zero);
                
                if (irrDevice == null)
                {
                    Console.Out.WriteLine("Failed to create Irrlicht device");
                    return -1;
                }

                // Relative file paths opened after this point, such as sprite textures, resolve
                // from three directories above the current one.
                irrDevice.FileSystem.WorkingDirectory = "../../../";
                irrDevice.WindowCaption = "Wiimote tester - Irrlicht.NET";

                // The caption must be set first, because FindWindow searches for this exact text.
                // Both strings have to stay identical, or the handle is zero.
                windowHandle = FindWindow(null, "Wiimote tester - Irrlicht.NET");
             
                // BasicInput needs the window handle before its Init, which acquires the keyboard
                // for that window.
                basicInput = new BasicInput();
                basicInput.SetWindowHandle(windowHandle);
                basicInput.Init();

                videoDriver = irrDevice.VideoDriver;
                sceneManager = irrDevice.SceneManager;              
                
                wiimoteManager = new InputManager();
                wiimoteManager.Init();
                
                screenManager = new Screen();
                if (screenManager.Init() < 0)
                {
                    Console.WriteLine("ERROR in screenmanager");
                }
                screenManager.PrintDebugData = false;

                // Shows the init screen, so the next updates run the Init case.
                ChangeGameStatus(GameStatusType.Init);
                
                hasInitGameComponents = false;
                
                return 0;
            }

            /// <summary>
            /// Runs until the device reports that the window has closed or a menu sets isExitGame.
            /// While the window is inactive, no update or render happens.
            /// </summary>
            public int Loop()
            {
                while (irrDevice.Run() && !isExitGame)
                {
                    if (irrDevice.WindowActive)
                    {
                        int timeBeforeTick = System.Environment.TickCount;
                        Update();
                      
                        Render();
                        
                        // Pads each active frame to FrameDelay. If Update and Render take 5 ms,
                        // the loop sleeps 11 ms; a frame that already took 16 ms or more gets no
                        // sleep.
                        int elapsedTime = System.Environment.TickCount - timeBeforeTick;
                        if (elapsedTime < FrameDelay)
                        {
                            System.Threading.Thread.Sleep(FrameDelay - elapsedTime);
                        }
                    }
                }
                
                return 0;
            }

            /// <summary>
            /// Shuts components down roughly in reverse order of creation and closes the device
            /// last, after everything that uses its driver and scene manager is released. Each
            /// lazily built component is null-checked, since it exists only once the Init state has
            /// run.
            /// </summary>
            public int Deinit()
            {
                Console.WriteLine("closing the server");
                if (systemRecorder != null)
                {
                    systemRecorder.Deinit();
                    systemRecorder = null;
                }

                if (cursorManager != null)
                {
                    cursorManager.Deinit();
                    cursorManager = null;
                }
                
                if (characterManager != null)
                {
                    characterManager.Deinit();
                    characterManager = null;
                }

                if (objectManager != null)
                {
                    objectManager.Deinit();
                    objectManager = null;
                }

                if (camera != null)
                {
                    camera.Deinit();
                    camera = null;
                }
                
                if (worldManager != null)
                {
                    worldManager.Deinit();
                    worldManager = null;
                }
                
                if (screenManager != null)
                {
                    screenManager.Deinit();
                    sceneManager = null;
                }
                
                if (wiimoteManager != null)
                {
                    wiimoteManager.Deinit();
                    wiimoteManager = null;
                }

                if (basicInput != null)
                {
                    basicInput.Deinit();
                    basicInput = null;
                }

                sceneManager = null;
                videoDriver = null;


                irrDevice.Close();
                irrDevice = null;

                return 0;
            }

            /// <summary>
            /// Starts a new round: restarts the wiimote receiver, resets every component and
            /// refills the countdown to 40 and the frame counter to 60. It dereferences every
            /// component, so it may only run after InitGameComponents, which the Reset state
            /// ensures.
            /// </summary>
            public int Reset()
            {
                wiimoteManager.Reset();
                worldManager.Reset();
                objectManager.Reset();
                characterManager.Reset();
                camera.Reset();
                cursorManager.Reset();
                systemRecorder.Reset();

                isExitGame = false;
                timerCountDown = TimerCountDownDefault;
                timerFrame = NumOfFramePerSecond;

                return 0;
            }

            public int Update()
            {
                
                // Both input sources are polled in every state, before the state logic, so menus
                // and Play see this frame's keys.
                wiimoteManager.Update();

                basicInput.Update();
                      

                switch (currentGameStatus)
                {
                    // Play advances all components once, then the countdown.
                    case GameStatusType.Play:
                        worldManager.Update();
                        objectManager.Update();
                        cursorManager.Update();
                        characterManager.Update();
                        camera.Update();
                        screenManager.Update();
                        systemRecorder.Update();

                        // timerFrame runs from 60 down to -1, so one countdown step takes 61 Play
                        // frames. Starting from 40, the 41st step finds zero and ends the game,
                        // after about 41 × 61 = 2501 frames (near 42 seconds at 60 fps). Paused
                        // frames do not count.
                        timerFrame--;
                        if (timerFrame < 0)
                        {
                            timerFrame = NumOfFramePerSecond;
                            if (timerCountDown <= 0)
                            {
                                ChangeGameStatus(GameStatusType.GameOver);
                            }
                            else
                            {
                                timerCountDown--;
                            }

                        }

                        // Reacting to the release edge means one press gives one pause, however
                        // long Escape is held.
                        if (basicInput.ButtonBackJustReleased)
                        {
                            ChangeGameStatus(GameStatusType.Paused);
                        }
                        break;

                    case GameStatusType.GameOver:
                        screenManager.Update();
                        // Releasing Escape on the game-over screen goes to the main menu.
                        if (basicInput.ButtonBackJustReleased)
                        {
                            ChangeGameStatus(GameStatusType.MainMenu);
                        }
                        break;

                    case GameStatusType.Paused:
                        screenManager.Update();
                        // Menu choices are read from the screen. Exit only sets the flag, and Loop
                        // stops before the next frame.
                        if (screenManager.IsSelectExitGame)
                        {
                            isExitGame = true;
                        }
                        else if (screenManager.IsSelectUnpauseGame)
                        {
                            ChangeGameStatus(GameStatusType.Play);
                        }
                        else if (screenManager.IsSelectResetGame)
                        {
                            // The new input source and player count are applied now, so they are
                            // in place when the Reset state calls Reset on the next update.
                            ChangeGameStatus(GameStatusType.Reset);
                            ChangeInputDataSource(screenManager.InputModeSelection);
                            numOfPlayerPerGameCharacter = screenManager.NumOfPlayersPerGameCharacter;
                            characterManager.NumOfPlayersPerCharacter = numOfPlayerPerGameCharacter;
                        }
                        break;

                    // Same choices as Paused, but here only exit or a reset leaves the menu.
                    case GameStatusType.MainMenu:
                        screenManager.Update();
                        if (screenManager.IsSelectExitGame)
                        {
                            isExitGame = true;
                        }
                        else if (screenManager.IsSelectUnpauseGame)
                        {
                        }
                        else if (screenManager.IsSelectResetGame)
                        {
                            ChangeGameStatus(GameStatusType.Reset);
                            ChangeInputDataSource(screenManager.InputModeSelection);
                            numOfPlayerPerGameCharacter = screenManager.NumOfPlayersPerGameCharacter;
                            characterManager.NumOfPlayersPerCharacter = numOfPlayerPerGameCharacter;
                        }
                        break;

                    // The first pass only sets the flag. The second builds the components and
                    // moves to Reset, the third resets, so Play logic first runs on the fourth
                    // update.
                    case GameStatusType.Init:
                        screenManager.Update();
                        if (hasInitGameComponents)
                        {
                            InitGameComponents();
                            ChangeGameStatus(GameStatusType.Reset);
                        }
                        else
                        {
                            hasInitGameComponents = true;
                        }
                        break;

                    // Reset runs in its own update after the reset screen was shown, and Play
                    // follows on the next update.
                    case GameStatusType.Reset:
                        screenManager.Update();
                        Reset();
                        ChangeGameStatus(GameStatusType.Play);
                        break;
                }
                
                return 0;
            }

            public int Render()
            {
                // Clears colour and depth, draws the 3D scene, then draws the screen overlay on
                // top of it.
                videoDriver.BeginScene(true, true, new Color(0, 255, 255, 255));
                sceneManager.DrawAll();

                // teks ditampilkan
                screenManager.Render();
                // The cursor is skipped on the pause screen, and also until InitGameComponents has
                // created it.
                if (currentGameStatus != GameStatusType.Paused &&
                    cursorManager != null)
                {
                    cursorManager.Render();
                }

                videoDriver.EndScene();

                return 0;
            }
          
            #endregion

            #region Private Methods

                /// <summary>
                /// Keeps the game's copy and both consumers in step. It dereferences the cursor and
                /// character managers, so it needs InitGameComponents to have run.
                /// </summary>
                private void ChangeInputDataSource(InputManager.InputSourceType newInputSource)
                {
                    currentInputDataSource = newInputSource;
                    cursorManager.InputDataSource = newInputSource;
                    characterManager.InputDataSource = newInputSource;
                }

                /// <summary>
                /// Paused and MainMenu first push the current input source and player count into
                /// the screen. The menu then opens with the active settings, and a reset without
                /// changes keeps them. GameOver shows no new screen.
                /// </summary>
                private void ChangeGameStatus(GameStatusType newgameStatus)
                {
                    currentGameStatus = newgameStatus;
                    switch (currentGameStatus)
                    {
                        case GameStatusType.Init:
                            screenManager.ShowInitScreen();
                            break;

                        case GameStatusType.Play:
                            screenManager.ShowPlayScreen();
                            break;

                        case GameStatusType.Paused:
                            screenManager.InputModeSelection = currentInputDataSource;
                            screenManager.NumOfPlayersPerGameCharacter = numOfPlayerPerGameCharacter;
                            screenManager.ShowPauseScreen();
                            break;

                        case GameStatusType.MainMenu:
                            screenManager.InputModeSelection = currentInputDataSource;
                            screenManager.NumOfPlayersPerGameCharacter = numOfPlayerPerGameCharacter;
                            screenManager.ShowPauseScreen();
                            break;

                        case GameStatusType.Reset:
                            screenManager.ShowResetScreen();
                            break;

                        case GameStatusType.GameOver:
                            break;
                    }
                }

                /// <summary>
                /// Creates the per-round components and initialises them in this order. Camera.Init
                /// reads Game.SceneManager, which Init has already set. A failing Init is only
                /// logged. Defaults are keyboard input and one player per character.
                /// </summary>
                private void InitGameComponents()
                {
                    camera = new Camera();
                    worldManager = new WorldManager();
                    objectManager = new GameObject.ObjectManager();
                    characterManager = new GameObject.CharacterManager();
                    cursorManager = new CursorManager();
                    systemRecorder = new SystemRecorder();
                    

                    if (worldManager.Init() < 0)
                    {
                        Console.WriteLine("Error in world manager");
                    }

                    if (camera.Init() < 0)
                    {
                        Console.WriteLine("ERROR in camera");
                    }

                    if (objectManager.Init() < 0)
                    {
                        Console.WriteLine("ERROR in Object manager");
                    }

                    if (characterManager.Init() < 0)
                    {
                        Console.WriteLine("ERROR in characters");
                    }

                    if (cursorManager.Init() < 0)
                    {
                        Console.WriteLine("ERROR in cursors manager");
                    }
                    if (systemRecorder.Init() < 0)
                    {
                        Console.WriteLine("ERROR in log manager"); 
                    }
                    
                    ChangeInputDataSource(InputManager.InputSourceType.JoystickKeyboard);
                    numOfPlayerPerGameCharacter = 1;
                    characterManager.NumOfPlayersPerCharacter = numOfPlayerPerGameCharacter;
                    

                }

            #endregion      
    }
}
